/*
 * Checks what loading the mod sets up: the config file, input buttons and key hints, Harmony
 * patches, the controller and the sponge prefabs cloned from the hammer. The first test reads the
 * written config back, edits it on disk and loads again to show that values come from the file.
 * The second test changes a config value in the Load callback and expects the cloned prefabs to
 * carry it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Plugin = SpongeMod.Plugin;

namespace Sponge.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void LoadWritesAndReadsTheConfigRegistersButtonsAndHintsPatchesAndAttachesTheController()
        {
            string log = Capture(() => Load());
            // A clean load logs no error at all.
            Assert.DoesNotContain("[Error", log);
            string file = Path.Combine(ConfigPath, "cyverix.Sponge.cfg");
            string[] lines = File.ReadAllLines(file);
            // The config must hold 26 settings, counted as non-comment lines with " = ".
            Assert.Equal(26, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            // The section headers must appear in exactly this order.
            Assert.Equal(new[] { "[Harvesting]", "[Drying]", "[Absorption]", "[Items]", "[Visuals]", "[Placement]", "[Hologram Colors]" }, lines.Where(l => l.StartsWith("[")));
            Assert.Equal(KeyCode.Q, InputManager.Instance.Buttons["SpongeSnapPrevious"].Key);
            Assert.Equal(KeyCode.E, InputManager.Instance.Buttons["SpongeSnapNext"].Key);
            Assert.Equal(new[] { "Dry area", "Previous snap", "Next snap", "Rotate" }, KeyHintManager.Instance.KeyHints["DriedSponge"].ButtonConfigs.Select(b => b.Hint));
            Assert.Equal("Refill area", KeyHintManager.Instance.KeyHints["WetSponge"].ButtonConfigs[0].Hint);
            // Exactly 9 methods must carry patches owned by the mod's GUID.
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.ModGuid)));
            Assert.NotNull(World.Controller);

            // Changes the absorption size in the file so that the next Load must read 2.5 back
            // from it.
            File.WriteAllText(file, File.ReadAllText(file).Replace("AbsorptionSize = 1", "AbsorptionSize = 2.5"));
            Load();
            Assert.Equal(2.5f, Plugin.AbsorptionSize.Value);
        }

        [Fact]
        public void OnceThePrefabsAreLoadedBothSpongesAreClonedFromTheHammer()
        {
            // The weight is set before the prefabs are built, so both sponges must come out with
            // 2.5.
            Load(w => Plugin.SpongeWeight.Value = 2.5f);
            // Each row holds the prefab name, the name token and its English text.
            foreach (var sponge in new[] { new[] { "WetSponge", "$item_wet_sponge", "Wet Sponge" }, new[] { "DriedSponge", "$item_dried_sponge", "Dried Sponge" } })
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(sponge[0]);
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
                // The drop prefab must point at the sponge itself rather than at the hammer it was
                // cloned from.
                Assert.Same(prefab, item.m_dropPrefab);
                Assert.Equal(sponge[1], item.m_shared.m_name);
                Assert.Equal(sponge[1] + "_desc", item.m_shared.m_description);
                Assert.Equal(sponge[2], LocalizationManager.Instance.GetLocalization().Localize(sponge[1]));
                Assert.Equal(20, item.m_shared.m_maxStackSize);
                Assert.Equal(2.5f, item.m_shared.m_weight);
                Assert.Equal(ItemDrop.ItemData.ItemType.Tool, item.m_shared.m_itemType);
                // The clones drop the hammer's build pieces, while the hammer must keep its own.
                Assert.Null(item.m_shared.m_buildPieces);
                Assert.Equal(sponge[0] + "Icon", Assert.Single(item.m_shared.m_icons).texture.name);
                Assert.True(prefab.transform.Find("SpongeVisual").GetComponent<Renderer>().enabled);
                Transform attach = prefab.transform.Find("attach");
                // The hammer's model under attach stays but is hidden; the sponge's hand model is
                // shown instead.
                Assert.False(attach.GetChild(0).GetComponent<Renderer>().enabled);
                Assert.True(attach.Find("SpongeHandVisual").GetComponent<Renderer>().enabled);
            }
            Assert.NotNull(PrefabManager.Instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
            GameObject zone = ZNetScene.instance.m_prefabs.Single(p => p.name == "SpongeDryZone");
            // The zone prefab is registered with the network prefabs and has only these three
            // components and no children.
            Assert.Equal(new[] { "Transform", "ZNetView", "SpongeDryZone" }, zone.GetComponents<Component>().Select(c => c.GetType().Name));
            Assert.Equal(0, zone.transform.childCount);
        }
    }
}
