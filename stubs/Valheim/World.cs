// Stand-in for the game's world types (global namespace, as in the game): pickables, drops,
// the cooking station, networked objects, water, the hud, the camera and the key hints. Plain
// versions of what the mod calls; methods that the mod patches are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LiquidType { Water }

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;

    /// <summary>Gives m_amount of m_itemPrefab to the picker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ItemDrop.ItemData item = m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = m_itemPrefab;
        item.m_stack = m_amount;
        return character.GetInventory().AddItem(item);
    }
}

public class Destructible : MonoBehaviour
{
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
    }
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
}

/// <summary>Shared state of one networked object; this peer is number 1.</summary>
public class ZDO
{
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private long m_owner = ZNetView.LocalPeer;

    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZNetView.LocalPeer; }
    public void Set(string name, float value) { m_floats[name] = value; }
    public float GetFloat(string name, float defaultValue) { return m_floats.TryGetValue(name, out float value) ? value : defaultValue; }
}

public class ZNetView : MonoBehaviour
{
    internal const long LocalPeer = 1;
    public bool m_persistent;
    public bool m_distant;
    public bool m_syncInitialScale;
    [NonSerialized] private ZDO m_zdo;

    private void Awake()
    {
        if (ZNetScene.instance == null) return;
        m_zdo = new ZDO();
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ClaimOwnership() { m_zdo.SetOwner(LocalPeer); }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>The network prefabs, the game's and the registered ones.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();
    /// <summary>The networked objects that exist for every peer.</summary>
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }

    /// <summary>Removes an owned networked object for every peer, and destroys it here.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsOwner()) m_instances.Remove(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        return m_waterSurface.transform.position.y;
    }
}

public class Floating : MonoBehaviour
{
    /// <summary>The surface of the water volume over the point, else -10000.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        foreach (WaterVolume volume in FindObjectsOfType<WaterVolume>())
        {
            Bounds bounds = volume.m_waterSurface.bounds;
            if (p.x >= bounds.min.x && p.x <= bounds.max.x && p.z >= bounds.min.z && p.z <= bounds.max.z)
                return volume.GetWaterSurface(p, waveFactor);
        }
        return -10000f;
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public string m_lastMessage;

    public enum MessageType { Center }

    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text) { m_lastMessage = text; }
}

public class GameCamera : MonoBehaviour
{
    public float m_distance = 4f;
    private float m_zoomSens = 10f;

    private void Update() { UpdateCamera(); }

    /// <summary>Zooms by the mouse wheel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera()
    {
        m_distance -= Input.GetAxis("Mouse ScrollWheel") * m_zoomSens;
    }
}

public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;

    private void Update() { UpdateHints(); }

    /// <summary>Shows the build hints while the item in hand has build pieces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        ItemDrop.ItemData item = Player.m_localPlayer != null ? Player.m_localPlayer.GetRightItem() : null;
        m_buildHints.SetActive(item != null && item.m_shared.m_buildPieces != null);
    }
}
