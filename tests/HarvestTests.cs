/*
 * Checks what harvesting and drying sponges yields once the mod has loaded its prefabs, using the
 * Play and Load helpers of WorldTest and counting items with World.Count. Multipliers are set
 * through config commands before each pick or load, and the expected counts and times are the
 * products worked out in each test. Load callbacks change prefabs so that the mod's handling of
 * the altered data can be asserted afterwards.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sponge.Tests
{
    public class HarvestTests : WorldTest
    {
        [Fact]
        public void PickingAnRtDOceanSpongeGivesOneWetSponge()
        {
            // A multiplier of 3 must not apply to this sponge: one pick still yields exactly one
            // WetSponge.
            Play("set HarvestAmountMultiplier 3", "pick Sponge1_RtD");
            Assert.Equal(1, World.Count("WetSponge"));
            GameObject prefab = PrefabManager.Instance.GetPrefab("Sponge1_RtD");
            Assert.Null(prefab.GetComponent<Destructible>());
            // The prefab must have a single enabled box collider, a 1.5 by 1.5 by 1.5 trigger.
            Assert.Equal(Vector3.one * 1.5f, prefab.GetComponents<BoxCollider>().Single(c => c.enabled).size);
            Assert.True(prefab.GetComponents<BoxCollider>().Single(c => c.enabled).isTrigger);
        }

        [Fact]
        public void TheSeaSpongeGivesItsAmountTimesTheMultiplierAtLeastOneAndKeepsItsAmount()
        {
            // The SeaSponge's amount is 2, so a multiplier of 1.5 gives 2 × 1.5 = 3 wet sponges.
            Play("set HarvestAmountMultiplier 1.5", "pick SeaSponge");
            Assert.Equal(3, World.Count("WetSponge"));
            // With a multiplier of 0 the pick still gives at least one, bringing the count from 3
            // to 4.
            Play("set HarvestAmountMultiplier 0", "pick SeaSponge");
            Assert.Equal(4, World.Count("WetSponge"));
            Pickable spawned = Object.Instantiate(PrefabManager.Instance.GetPrefab("SeaSponge")).GetComponent<Pickable>();
            // Even when Interact throws on a null picker, the spawned sponge's amount must still
            // be 2 afterwards.
            Assert.Throws<NullReferenceException>(() => spawned.Interact(null, false, false));
            Assert.Equal(2, spawned.m_amount);
        }

        [Fact]
        public void ADropOnDestroyedSeaSpongeDropsWetSponges()
        {
            Load(w =>
            {
                GameObject sponge = PrefabManager.Instance.GetPrefab("SeaSponge");
                Object.DestroyImmediate(sponge.GetComponent<Pickable>());
                // The sponge is turned into a drop table with a RawMeat row and a row with no
                // item.
                var drops = sponge.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops;
                drops.Add(new DropTable.DropData { m_item = PrefabManager.Instance.GetPrefab("RawMeat") });
                drops.Add(new DropTable.DropData());
            });
            var rows = PrefabManager.Instance.GetPrefab("SeaSponge").GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops;
            // After loading, the RawMeat row must point at WetSponge while the empty row stays
            // null.
            Assert.Equal("WetSponge", rows[0].m_item.name);
            Assert.Null(rows[1].m_item);
        }

        [Fact]
        public void TheCookingStationDriesWetSpongesInTheMeatsTimeTimesTheMultiplier()
        {
            // Looked up fresh on each call because every Load rebuilds the cooking station's
            // conversions.
            CookingStation.ItemConversion Drying() => PrefabManager.Instance.GetPrefab("piece_cookingstation").GetComponent<CookingStation>()
                .m_conversion.SingleOrDefault(c => c.m_from.name == "WetSponge");
            Load(w => SpongeMod.Plugin.DryingTimeMultiplier.Value = 2f);
            Assert.Equal("DriedSponge", Drying().m_to.name);
            // A multiplier of 2 gives 50, which implies a meat time of 25 (2 × 25 = 50).
            Assert.Equal(50f, Drying().m_cookTime);
            Load(w => SpongeMod.Plugin.DryingTimeMultiplier.Value = 0f);
            // A multiplier of 0 is expected to give 0.25 rather than zero.
            Assert.Equal(0.25f, Drying().m_cookTime);
            // With no meat conversion left to copy, the load must log an error and add no sponge
            // drying.
            string log = Capture(() => Load(w => PrefabManager.Instance.GetPrefab("piece_cookingstation").GetComponent<CookingStation>().m_conversion.Clear()));
            Assert.Contains("[Error:Sponge] Could not find a vanilla meat conversion", log);
            Assert.Null(Drying());
        }
    }
}
