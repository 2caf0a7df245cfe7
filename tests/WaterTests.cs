/*
 * Tests that a sponge dry zone lowers the water it covers: liquid-level queries, the sea surface
 * and the rendered surface mesh. Each test drives the world through Play script lines, then
 * inspects Zones, the water mesh or the item drops left behind. The cases cover overlapping and
 * rotated zones, a mesh that cannot be read, dropped sponges turning into zones and wet sponges,
 * and whose size and yaw win when a zone has another owner.
 */
using System.Linq;
using SpongeMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sponge.Tests
{
    public class WaterTests : WorldTest
    {
        /// <summary>
        /// Every level assertion samples through this one helper, always with the same fixed
        /// argument 1 and LiquidType.Water.
        /// </summary>
        private static float Level(Vector3 point) { return Floating.GetLiquidLevel(point, 1f, LiquidType.Water); }

        [Fact]
        public void InsideAZoneFootprintTheWaterReadsTheZoneBottomAndOutsideTheSea()
        {
            // Aiming at height 30 creates Zones[0]. The readings below show its bottom at 29, one
            // unit under the aimed surface.
            Play("use DriedSponge", "aim 3 30 0", "click");
            Vector3 centre = Zones[0].transform.position;
            WaterVolume sea = Object.FindObjectsOfType<WaterVolume>().Single();
            // The three heights lie above, just below and well below the surface, so the zone
            // reading of 29 does not depend on the sampled y.
            foreach (float y in new[] { 35f, 29.5f, 20f })
            {
                Assert.Equal(29f, Level(new Vector3(centre.x + 0.4f, y, centre.z)), 3);
                Assert.Equal(29f, sea.GetWaterSurface(new Vector3(centre.x, y, centre.z - 0.4f)), 3);
            }
            // An offset of 0.6 is outside the footprint and reads the plain 30. The vanilla query
            // ignores zones even at the centre.
            Assert.Equal(30f, Level(centre + Vector3.right * 0.6f), 3);
            Assert.Equal(30f, WaterExclusionManager.GetVanillaLiquidLevel(centre), 3);
        }

        [Fact]
        public void OverlappingZonesGiveTheLowerBottomAndATurnedZoneCoversItsTurnedSquare()
        {
            // The second placement overlaps the first. The reading of 28 at the first zone's
            // centre is the lower of the two bottoms.
            Play("use DriedSponge", "aim 3 30 0", "click", "key E", "key E", "aim 3 29.8 0", "click");
            Assert.Equal(28f, Level(Zones[0].transform.position), 3);
            Play("key E", "key E", "key E", "aim 6 30 3", "scroll 1", "scroll 1", "click");
            Vector3 turned = Zones[2].transform.position;
            Assert.Equal(45f, Zones[2].transform.eulerAngles.y, 2);
            // For a half-size of 0.5 turned 45°, the point (0.6, 0) maps to about (0.42, 0.42),
            // which is inside. The point (0.45, 0.45) maps to about (0.64, 0), which is outside.
            Assert.Equal(29f, Level(turned + new Vector3(0.6f, 0f, 0f)), 3);
            Assert.Equal(30f, Level(turned + new Vector3(0.45f, 0f, 0.45f)), 3);
        }

        [Fact]
        public void TheSurfaceMeshIsRefinedAndPressedDownNearAZoneAndComesBackWithoutIt()
        {
            Mesh source = World.WaterSurface.sharedMesh;
            // The two frames let the surface mesh rebuild before it is read.
            Play("use DriedSponge", "aim 3 30 0", "click", "frames 2");
            SpongeDryZone zone = Zones[0];
            Mesh mesh = World.WaterSurface.sharedMesh;
            // Vertices are moved into world space so their heights compare directly with the water
            // heights 30 and 29.
            Vector3[] vertices = mesh.vertices.Select(v => World.WaterSurface.transform.TransformPoint(v)).ToArray();
            Assert.True(mesh.vertexCount > source.vertexCount);
            // Covered vertices sit at 29.02, 0.02 above the zone bottom of 29. Every other vertex
            // stays at 30.
            Assert.All(vertices, v => Assert.Equal(zone.ContainsFootprint(v) ? 29.02f : 30f, v.y, 3));
            Assert.Contains(vertices, v => zone.ContainsFootprint(v));
            int[] triangles = mesh.GetTriangles(0);
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                // Triangles whose centroid is inside the footprint must have horizontal edges no
                // longer than a third of a unit, plus a small tolerance.
                if (zone.ContainsFootprint((a + b + c) / 3f))
                    Assert.True(new[] { a - b, b - c, c - a }.Max(e => new Vector2(e.x, e.z).magnitude) <= 1f / 3f + 0.001f);
            }
            // The original shared mesh is left unmodified. The rebuilt one is a separate mesh.
            Assert.Equal(441, source.vertexCount);
            Assert.All(source.vertices, v => Assert.Equal(0f, v.y));

            // A wet sponge aimed at the zone removes it. The surface then returns to the
            // unmodified vertex count and flat heights.
            Play("use WetSponge", "aim 3 29.8 0", "click", "frames 2");
            Assert.Empty(Zones);
            Assert.Equal(441, World.WaterSurface.sharedMesh.vertexCount);
            Assert.All(World.WaterSurface.sharedMesh.vertices, v => Assert.Equal(0f, v.y));
        }

        [Fact]
        public void AnUnreadableSurfaceMeshIsWarnedAboutAndLeftAlone()
        {
            Mesh source = World.WaterSurface.sharedMesh;
            // Expects the warning and the very same mesh instance, unreplaced.
            source.isReadable = false;
            string log = Capture(() => Play("use DriedSponge", "aim 3 30 0", "click", "frames 2"));
            Assert.Contains("[Warning:Sponge] Water surface mesh 'water_surface' is not CPU-readable", log);
            Assert.Same(source, World.WaterSurface.sharedMesh);
        }

        [Fact]
        public void ADriedSpongeDroppedInWaterBecomesAZoneAndOneWetSpongeOnce()
        {
            Play("aim 3 30 0", "drop DriedSponge", "frames 20");
            // The zone centre sits half a unit below the surface at 30.
            Assert.Equal(30f, Zones.Single().transform.position.y + 0.5f, 3);
            ItemDrop wet = Object.FindObjectsOfType<ItemDrop>().Single();
            Assert.Equal("WetSponge", wet.m_itemData.m_dropPrefab.name);
            Assert.Equal(1, wet.m_itemData.m_stack);
            AssertNear(new Vector3(3f, 30f, 0f), wet.transform.position);
            // Neither the repeat drop nor the one at -5 31 0 adds a zone. Both stay dried sponges.
            Play("drop DriedSponge", "aim -5 31 0", "drop DriedSponge", "frames 20");
            Assert.Single(Zones);
            Assert.Equal(2, Object.FindObjectsOfType<ItemDrop>().Count(d => d.m_itemData.m_dropPrefab.name == "DriedSponge"));
        }

        [Fact]
        public void ADroppedStackOfDriedSpongesBecomesAWetStackOfTheSameSize()
        {
            // Three dropped together become one wet drop whose stack is also 3.
            Play("aim 3 30 0", "drop DriedSponge 3", "frames 20");
            Assert.Equal(3, Object.FindObjectsOfType<ItemDrop>().Single().m_itemData.m_stack);
        }

        [Fact]
        public void TheOwnerPushesItsConfiguredSizeAndOtherPeersKeepWhatTheirOwnerWrote()
        {
            Play("use DriedSponge", "aim 3 30 0", "click", "aim 6 30 3", "click");
            SpongeDryZone mine = Zones[0], theirs = Zones[1];
            ZDO zdo = theirs.GetComponent<ZNetView>().GetZDO();
            // Handing the zone to owner 2 and writing its own size and yaw makes these ZDO values
            // the ones other peers must keep.
            zdo.SetOwner(2);
            zdo.Set("sponge_size", 1.5f);
            zdo.Set("sponge_yaw", 45f);
            Play("set AbsorptionSize 2", "frames 50");
            Assert.Equal(2f, mine.Size);
            // At size 2 the bottom reads 28.5, and the lowest mesh vertex is again 0.02 above it.
            Assert.Equal(28.5f, Level(mine.transform.position), 3);
            Assert.Equal(28.52f, World.WaterSurface.sharedMesh.vertices.Min(v => World.WaterSurface.transform.TransformPoint(v).y), 3);
            Assert.Equal(1.5f, theirs.Size);
            Assert.Equal(45f, theirs.transform.eulerAngles.y, 2);
        }
    }
}
