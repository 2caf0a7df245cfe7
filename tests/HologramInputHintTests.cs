/*
 * Checks the placement hologram's colours, opacity and borders, the refill-area markers and zone
 * outlines, and how the mod shares keys and the hint bar with the game while a sponge is in hand.
 * Colours are written as 0xRRGGBBAA and turned into Unity colours by Hex, so they can be compared
 * with the hologram's EdgeColor and FillColor. Each test plays a sequence of commands and asserts
 * the state after it, so the order of the commands matters.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sponge.Tests
{
    public class HologramInputHintTests : WorldTest
    {
        /// <summary>
        /// Splits 0xRRGGBBAA into bytes scaled to 0 to 1: 0x1AFF33FF gives r = 26/255, about 0.102,
        /// g = 1, b = 51/255 = 0.2 and a = 1.
        /// </summary>
        private static Color Hex(uint rgba) { return new Color((rgba >> 24) / 255f, (rgba >> 16 & 0xFF) / 255f, (rgba >> 8 & 0xFF) / 255f, (rgba & 0xFF) / 255f); }
        /// <summary>
        /// Counts the scene's renderers named SpongeRefillArea_Blue, which the tests use as the
        /// refill markers.
        /// </summary>
        private static int Markers { get { return Object.FindObjectsOfType<MeshRenderer>().Count(r => r.name == "SpongeRefillArea_Blue"); } }
        private GameObject BuildHints { get { return Object.FindObjectsOfType<KeyHints>().Single().m_buildHints; } }

        [Fact]
        public void TheHologramTakesItsConfiguredColoursAndZonesHaveMarkersAndOutlinesWhilePlacing()
        {
            Play("use DriedSponge", "aim 3 30 0", "click", "aim 6 30 3");
            Assert.True(Valid);
            // A valid dry placement takes the dry colour, with an opaque edge and a fill alpha of
            // 0x2E.
            Assert.Equal(Hex(0x1AFF33FF), EdgeColor);
            Assert.Equal(Hex(0x1AFF332E), FillColor);
            Assert.Equal(1, Markers);
            // While placing with one zone standing, the outlines are expected to total 24 * 2 line
            // vertices.
            Assert.Equal(24 * 2, GL.Vertices.Count);
            Play("aim -5 31 0");
            Assert.Equal(Hex(0xFF1A1AFF), EdgeColor);
            // Over the shore the hologram turns red; the fill keeps the 0x2E alpha.
            Assert.Equal(new Color(1f, 26 / 255f, 26 / 255f, 0x2E / 255f), FillColor);
            World.Give("WetSponge", 1);
            Play("use WetSponge", "aim 3 29.8 0");
            Assert.Equal(Hex(0x268CFFFF), EdgeColor);
            Assert.Equal(Hex(0x268CFF2E), FillColor);
            // Using the wet sponge a second time ends placement, so the markers and outlines must
            // be gone.
            Play("use WetSponge");
            Assert.Equal(0, Markers);
            Assert.Empty(GL.Vertices);
        }

        [Fact]
        public void AnInvalidHexFallsBackWithOneWarningAndOpacityAndBordersApplyLive()
        {
            // A five-character hex can't be parsed; it must warn exactly once over five frames and
            // not once per frame.
            string log = Capture(() => Play("use DriedSponge", "aim 3 30 0", "set DryPreviewColor #12", "frames 5"));
            Assert.Single(Regex.Matches(log, "Invalid hologram color for DryPreviewColor"));
            // The fallback edge is (0.1, 1, 0.2, 1), which differs slightly from Hex(0x1AFF33FF)
            // because 26/255 is not 0.1.
            Assert.Equal(new Color(0.1f, 1f, 0.2f, 1f), EdgeColor);
            Play("set DryPreviewColor #FF000080");
            Assert.Equal(Hex(0xFF000080), EdgeColor);
            Play("set DryHologramOpacity 0.5");
            // Opacity multiplies the colour's own alpha: 0.5 × 0x80/255 is about 0.251 for the
            // edge, and 0.5 × 0x2E/255 about 0.090 for the fill.
            Assert.Equal(0.5f * 0x80 / 255f, EdgeColor.a, 4);
            Assert.Equal(0.5f * 0x2E / 255f, FillColor.a, 4);
            // Turning borders off disables every Edge renderer and all outline vertices but leaves
            // the fill shown.
            Play("set DryHologramBorders false");
            Renderer[] renderers = Preview.GetComponentsInChildren<Renderer>(true);
            Assert.All(renderers.Where(r => r.name == "Edge"), r => Assert.False(r.enabled));
            Assert.True(renderers.Single(r => r.name == "Fill").enabled);
            Assert.Empty(GL.Vertices);
        }

        [Fact]
        public void QAutoRunsTheWheelZoomsAndAClickAttacksOnlyOutsidePlacementAndNoZoomWhilePaused()
        {
            // Reads the private auto-run flag of the player stub through Harmony's Traverse.
            bool AutoRun() => Traverse.Create(World.Player).Field("m_autoRun").GetValue<bool>();
            GameCamera camera = World.Camera.GetComponent<GameCamera>();
            Play("key Q", "scroll 1", "click");
            Assert.True(AutoRun());
            // One scroll outside placement takes the camera distance from 4 to 3.
            Assert.Equal(3f, camera.m_distance, 3);
            Assert.NotNull(World.Player.m_currentAttack);
            World.Player.m_currentAttack = null;
            Play("use DriedSponge");
            // Starting placement must have cleared the auto-run that Q had turned on.
            Assert.False(AutoRun());
            // While placing, Q, the wheel and a click belong to the mod: no auto-run, no zoom and
            // no attack.
            Play("key Q", "scroll 1", "aim -5 31 0", "click");
            Assert.False(AutoRun());
            Assert.Equal(3f, camera.m_distance, 3);
            Assert.Null(World.Player.m_currentAttack);
            // Using the sponge again ends placement, yet the wheel still must not zoom while
            // paused.
            Play("use DriedSponge", "pause", "scroll 1");
            Assert.Equal(3f, camera.m_distance, 3);
            Play("resume", "key Q");
            Assert.True(AutoRun());
        }

        [Fact]
        public void WhileASpongeIsEquippedTheHintBarShowsTheHammersBuildHintsAndTheSpongeKeepsItsTable()
        {
            Play("frames 1");
            Assert.False(BuildHints.activeSelf);
            Play("use DriedSponge");
            // The hint bar shows the build hints with a sponge in hand even though the sponge has
            // no build pieces.
            Assert.True(BuildHints.activeSelf);
            Assert.Null(World.Item("DriedSponge").m_shared.m_buildPieces);
            Object.FindObjectsOfType<KeyHints>().Single().m_buildHints = null;
            // With the hints object gone the hint update throws; the sponge must still have no
            // build pieces afterwards, so nothing set to show the hints stays on the item.
            Assert.Throws<NullReferenceException>(() => Play("frames 1"));
            Assert.Null(World.Item("DriedSponge").m_shared.m_buildPieces);
        }
    }
}
