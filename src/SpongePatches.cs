/*
 * Harmony patches and one component that let sponge items act like a build tool and drain water.
 * Using a dried or wet sponge from the inventory equips it the way the hammer is equipped and
 * starts drying or refilling on SpongePlacementController. While that controller reports snapping
 * input active, autorun, camera zoom and attacks are suppressed, and every Player.Update syncs the
 * equipped sponge with it. A dropped dried sponge resting in water spawns a dry zone and turns
 * into a wet sponge. Two liquid-level postfixes lower water surfaces where WaterExclusionManager
 * reports a lowered level, and harvesting the vanilla sponge pickable scales its yield.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace SpongeMod
{
    [HarmonyPatch]
    internal static class SpongeNativeHintEligibilityPatch
    {
        /// <summary>
        /// Resolves KeyHints.UpdateHints by name at runtime, so the patch compiles without a hard
        /// reference to that type and yields null if it is absent.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            Type type = AccessTools.TypeByName("KeyHints");
            return type == null ? null : AccessTools.Method(type, "UpdateHints");
        }

        /// <summary>
        /// Harmony skips the whole patch when KeyHints cannot be found, so TargetMethod is never
        /// relied on to return null in that case.
        /// </summary>
        private static bool Prepare() { return AccessTools.TypeByName("KeyHints") != null; }

        /// <summary>
        /// Runs before other prefixes so the hint code sees the swapped build pieces. When the
        /// local player has a sponge equipped, the sponge's shared m_buildPieces is temporarily
        /// replaced with the hammer's, and __state holds what the Finalizer needs to undo it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(out object __state)
        {
            __state = null;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Only the first equipped item whose drop prefab is named WetSponge or DriedSponge is
            // considered.
            ItemDrop.ItemData sponge = player.GetInventory().GetAllItems().FirstOrDefault(x => x.m_equipped && x.m_dropPrefab != null && (x.m_dropPrefab.name == "WetSponge" || x.m_dropPrefab.name == "DriedSponge"));
            if (sponge == null) return;

            GameObject hammer = Plugin.FindFirstPrefab("Hammer");
            ItemDrop hammerDrop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            if (hammerDrop == null) return;

            // Looked up by reflection on the runtime type of m_shared; if the field is missing,
            // nothing is swapped and __state stays null.
            FieldInfo field = AccessTools.Field(sponge.m_shared.GetType(), "m_buildPieces");
            if (field == null) return;
            // The original value is captured before the overwrite on the next line so it can be
            // put back.
            __state = new RestoreState { Shared = sponge.m_shared, Field = field, Original = field.GetValue(sponge.m_shared) };
            field.SetValue(sponge.m_shared, hammerDrop.m_itemData.m_shared.m_buildPieces);
        }

        /// <summary>
        /// A finalizer runs whether or not UpdateHints throws, so the sponge's build pieces are
        /// restored either way. Returning __exception passes the original exception, or null,
        /// through unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, object __state)
        {
            if (__state is RestoreState state) state.Field.SetValue(state.Shared, state.Original);
            return __exception;
        }

        private sealed class RestoreState { internal object Shared; internal FieldInfo Field; internal object Original; }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class HumanoidUseItemPatch
    {
        // Returns true, letting vanilla UseItem run, for anything other than the local player
        // using a DriedSponge or WetSponge. Once a sponge is recognised, every path returns false
        // and vanilla UseItem is skipped.
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            if (__instance == null || __instance != Player.m_localPlayer || item == null || Plugin.Instance == null) return true;
            string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
            bool insert = prefabName == "DriedSponge";
            bool refill = prefabName == "WetSponge";
            if (!insert && !refill) return true;

            Player player = __instance as Player;
            if (player == null) return false;
            // Falls back to the player's own inventory when the caller passed none.
            Inventory source = inventory ?? player.GetInventory();
            if (source == null) return false;

            // Hammer-style activation: ask Humanoid to perform EquipItem directly.
            if (!source.ContainsItem(item))
                return false;

            SpongePlacementController controller = Plugin.Instance.GetComponent<SpongePlacementController>();
            if (controller == null) return false;

            // Use Humanoid's normal toggle behaviour instead of forcing an equip. A second
            // right click must do the same thing Hammer does: UnequipItem rather than EquipItem.
            if (item.m_equipped)
            {
                // Using an already equipped sponge toggles it off: the controller's session is
                // cancelled first, then the item is unequipped.
                controller.Cancel();
                player.UnequipItem(item, true);
                return false;
            }

            // The stack is forced to 1 only for the EquipItem call and restored in finally even if
            // EquipItem throws; a stack of 5 reads as 1 during the call and 5 afterwards.
            int originalStack = item.m_stack;
            bool equipped = false;
            try
            {
                item.m_stack = 1;
                equipped = player.EquipItem(item, true);
            }
            finally
            {
                item.m_stack = originalStack;
            }
            if (!equipped)
            {
                Plugin.Log?.LogWarning("Could not equip " + prefabName + " through Hammer-style EquipItem.");
                return false;
            }

            // A dried sponge starts a drying session and a wet one a refill session, both tied to
            // the inventory the item came from.
            if (insert) controller.BeginDry(source, item);
            else controller.BeginRefill(source, item);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class SpongeSnappingInputPatch
    {
        /// <summary>
        /// Direct ref accessor to Player's private m_autoRun, so it can be written without per-call
        /// reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> AutoRun =
            AccessTools.FieldRefAccess<Player, bool>("m_autoRun");

        private static bool IsSnappingActive(Player player)
        {
            if (player == null || player != Player.m_localPlayer || Plugin.Instance == null) return false;
            SpongePlacementController controller = Plugin.Instance.GetComponent<SpongePlacementController>();
            return controller != null && controller.SnappingInputActive;
        }


        /// <summary>
        /// The autoRun argument is forced off for the call, the stored flag is cleared before
        /// SetControls runs, and Postfix clears it again afterwards, so autorun stays off while
        /// snapping input is active.
        /// </summary>
        private static void Prefix(Player __instance, ref bool autoRun)
        {
            if (!IsSnappingActive(__instance)) return;
            autoRun = false;
            AutoRun(__instance) = false;
        }

        private static void Postfix(Player __instance)
        {
            if (!IsSnappingActive(__instance)) return;
            AutoRun(__instance) = false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class SpongeCameraZoomPatch
    {
        /// <summary>
        /// Resolved once; if the field does not exist it is null and both Prefix and Postfix do
        /// nothing.
        /// </summary>
        private static readonly FieldInfo ZoomSensitivity =
            AccessTools.Field(typeof(GameCamera), "m_zoomSens");

        private static bool ShouldBlockZoom()
        {
            // A time scale of 0 blocks zoom whether or not a sponge session exists.
            if (Time.timeScale == 0f) return true;
            if (Plugin.Instance == null) return false;

            SpongePlacementController controller =
                Plugin.Instance.GetComponent<SpongePlacementController>();
            return controller != null && controller.SnappingInputActive;
        }

        /// <summary>
        /// NaN marks that nothing was changed, so Postfix knows there is no sensitivity to restore.
        /// Otherwise the current sensitivity is saved and zeroed for the duration of UpdateCamera.
        /// </summary>
        private static void Prefix(GameCamera __instance, ref float __state)
        {
            __state = float.NaN;
            if (__instance == null || ZoomSensitivity == null || !ShouldBlockZoom()) return;

            __state = (float)ZoomSensitivity.GetValue(__instance);
            ZoomSensitivity.SetValue(__instance, 0f);
        }

        private static void Postfix(GameCamera __instance, float __state)
        {
            if (__instance == null || ZoomSensitivity == null || float.IsNaN(__state)) return;
            ZoomSensitivity.SetValue(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SpongeBlockAttackPatch
    {
        /// <summary>
        /// Returning false skips StartAttack for the local player while snapping input is active;
        /// other humanoids are never affected.
        /// </summary>
        private static bool Prefix(Humanoid __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Plugin.Instance == null) return true;
            SpongePlacementController controller = Plugin.Instance.GetComponent<SpongePlacementController>();
            return controller == null || !controller.SnappingInputActive;
        }
    }

    /// <summary>
    /// Attached to a dropped dried sponge; it checks at most every 0.25 seconds whether the drop
    /// sits in water and, if so, converts it once.
    /// </summary>
    internal sealed class DroppedDriedSpongeBehaviour : MonoBehaviour
    {
        private ItemDrop _itemDrop;
        private ZNetView _nview;
        private float _nextCheck;
        /// <summary>
        /// Set when conversion starts, so later Update calls stop before the object is destroyed.
        /// </summary>
        private bool _processing;

        private void Awake() { _itemDrop = GetComponent<ItemDrop>(); _nview = GetComponent<ZNetView>(); }

        private void Update()
        {
            if (_processing || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.25f;
            if (_itemDrop == null || _itemDrop.m_itemData == null || _itemDrop.m_itemData.m_stack <= 0) return;
            // With a valid network view, only the owner performs the conversion, so each drop is
            // converted by one peer.
            if (_nview != null && _nview.IsValid() && !_nview.IsOwner()) return;

            // Absorption size is clamped to at least 0.01 so a zero or negative config value still
            // gives a usable cube.
            float size = Mathf.Max(0.01f, Plugin.AbsorptionSize.Value);
            Vector3 position = transform.position;
            float liquidLevel = WaterExclusionManager.GetVanillaLiquidLevel(position);
            if (float.IsNaN(liquidLevel) || float.IsInfinity(liquidLevel)) return;
            // The drop must be no more than 0.03 above the liquid surface.
            if (position.y > liquidLevel + 0.03f) return;
            // The cube's centre sits half a size below the surface, so its top meets the water.
            // With size 2 and level 10 the centre is 9 and the cube spans 8 to 10.
            position.y = liquidLevel - size * 0.5f;
            if (!WaterExclusionManager.CubeContainsAvailableWater(position, size, 0f)) return;
            if (WaterExclusionManager.IntersectsExistingZone(position, size)) return;
            if (Plugin.DryZonePrefab == null || Plugin.WetSpongePrefab == null) return;

            _processing = true;
            GameObject zoneObject = UnityEngine.Object.Instantiate(Plugin.DryZonePrefab, position, Quaternion.identity);
            SpongeDryZone zone = zoneObject.GetComponent<SpongeDryZone>();
            if (zone != null) zone.Initialize(size);

            // The wet sponge spawns at the drop's own position and rotation, not at the cube
            // centre computed above.
            GameObject item = UnityEngine.Object.Instantiate(Plugin.WetSpongePrefab, transform.position, transform.rotation);
            item.SetActive(true);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // The spawned wet sponge keeps the dried drop's whole stack, so no sponge is lost.
                drop.m_itemData.m_stack = _itemDrop.m_itemData.m_stack;
                drop.m_itemData.m_dropPrefab = Plugin.WetSpongePrefab;
            }
            // Networked drops are removed through ZNetScene so the removal reaches other peers;
            // otherwise the object is destroyed locally.
            if (_nview != null && _nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class SpongeInHandRightClickPatch
    {
        /// <summary>
        /// Runs after every Player.Update for the local player only, letting the controller follow
        /// equip changes made outside UseItem.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || Plugin.Instance == null) return;
            SpongePlacementController controller = Plugin.Instance.GetComponent<SpongePlacementController>();
            if (controller == null) return;
            controller.SyncEquippedSponge(__instance);
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class PickableInteractPatch
    {
        /// <summary>
        /// Shared by Prefix and Finalizer of one Interact call; _changed is reset at each Prefix,
        /// so a stale amount is never restored.
        /// </summary>
        private static int _originalAmount;
        private static bool _changed;

        private static void Prefix(Pickable __instance)
        {
            _changed = false;
            // The "(Clone)" suffix is stripped so instance names match the prefab name.
            if (Plugin.VanillaSpongePrefabName == null || __instance == null ||
                __instance.gameObject.name.Replace("(Clone)", "") != Plugin.VanillaSpongePrefabName) return;

            _originalAmount = __instance.m_amount;
            // Negative multipliers act as 0 and the result is at least 1. Amount 3 with multiplier
            // 2 gives 6, and multiplier 0 gives 1.
            __instance.m_amount = Mathf.Max(1, Mathf.RoundToInt(_originalAmount * Mathf.Max(0f, Plugin.HarvestAmountMultiplier.Value)));
            _changed = true;
        }

        /// <summary>
        /// Restores the original amount even if Interact throws, so the multiplier is never
        /// compounded across calls.
        /// </summary>
        private static void Finalizer(Pickable __instance)
        {
            if (_changed && __instance != null) __instance.m_amount = _originalAmount;
        }
    }

    [HarmonyPatch(typeof(Floating), nameof(Floating.GetLiquidLevel), new[] { typeof(Vector3), typeof(float), typeof(LiquidType) })]
    internal static class FloatingGetLiquidLevelPatch
    {
        // Parameters are bound by index: __0 is the position and __2 the liquid type. Only water
        // is adjusted, and Min means the level can only be lowered, never raised.
        private static void Postfix(Vector3 __0, LiquidType __2, ref float __result)
        {
            // When BypassLiquidPatches is set, the vanilla value is returned unchanged.
            if (WaterExclusionManager.BypassLiquidPatches || __2 != LiquidType.Water) return;
            if (WaterExclusionManager.TryGetLoweredWaterSurface(__0, out float lowered))
                __result = Mathf.Min(__result, lowered);
        }
    }

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface), new[] { typeof(Vector3), typeof(float) })]
    internal static class WaterVolumeGetWaterSurfacePatch
    {
        // Same lowering as the Floating patch, applied to WaterVolume surface queries; Min keeps
        // the result at or below the vanilla surface.
        private static void Postfix(Vector3 point, ref float __result)
        {
            if (WaterExclusionManager.BypassLiquidPatches) return;
            if (WaterExclusionManager.TryGetLoweredWaterSurface(point, out float lowered))
                __result = Mathf.Min(__result, lowered);
        }
    }
}
