// Stand-in for the game's characters, items and inventory (global namespace, as in the game):
// plain versions of what the mod calls. Methods that the mod patches are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    public Attack m_currentAttack;
    protected readonly Inventory m_inventory = new Inventory(8, 4);
    protected ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    /// <summary>
    /// Only the right hand is kept and any item goes there; in the game the item's type picks the
    /// slot.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
    }

    /// <summary>Toggles the item in the right hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_currentAttack = new Attack();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private float m_maxPlaceDistance = 8f;
    private bool m_autoRun;

    /// <summary>Feeds this frame's input to the controls, as the game's player controller does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        SetControls(Input.GetMouseButtonDown(0), Input.GetKeyDown(KeyCode.Q));
    }

    /// <param name="autoRun">The auto-run key (Q) was pressed: toggles auto-run.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(bool attack, bool autoRun)
    {
        if (autoRun) m_autoRun = !m_autoRun;
        if (attack) StartAttack(null, false);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int width, int height) { m_slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    /// <summary>Merges into stacks of the same item, then takes free slots; false, and nothing added, when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        List<ItemDrop.ItemData> stacks = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < max).ToList();
        if (item.m_stack > stacks.Sum(i => max - i.m_stack) + (m_slots - m_inventory.Count) * max) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        for (ItemDrop.ItemData part = item; left > 0; part = item.Clone())
        {
            part.m_stack = Math.Min(left, max);
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public enum ItemType { None, Tool }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public ItemType m_itemType;
            public PieceTable m_buildPieces;
            public bool m_useDurability;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

[Serializable]
public class Attack
{
}

public class PieceTable : MonoBehaviour
{
}
