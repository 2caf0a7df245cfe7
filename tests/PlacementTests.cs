/*
 * Checks sponge placement from equipping to placing and removing zones, as the player sees it
 * through the controller's mode, the preview and the item counts. Tests start with a DriedSponge
 * stack of 5 and place by aiming and clicking over water at y 30. A placed zone's position,
 * rotation and network record are read back to check snapping and removal. Counts are checked
 * after each click, since every placement or removal swaps one sponge for the other.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Sponge.Tests
{
    public class PlacementTests : WorldTest
    {
        [Fact]
        public void UsingASpongeEquipsItAndStartsPlacementAndUsingItAgainEndsIt()
        {
            Play("use DriedSponge");
            ItemDrop.ItemData dried = World.Item("DriedSponge");
            Assert.True(dried.m_equipped);
            // Equipping must not use up any of the stack of 5.
            Assert.Equal(5, dried.m_stack);
            Assert.Equal("Dry", Mode);
            Assert.True(Preview.activeSelf);
            Play("use DriedSponge");
            Assert.False(dried.m_equipped);
            Assert.False(World.Controller.Active);
            Assert.False(Preview.activeSelf);
            World.Give("WetSponge", 1);
            // The player stub keeps only one item in hand, so equipping the wet sponge unequips
            // the dried one and switches the mode to Refill.
            Play("use DriedSponge", "use WetSponge");
            Assert.False(dried.m_equipped);
            Assert.Equal("Refill", Mode);
        }

        [Fact]
        public void PlacementAdoptsAnotherStackWhenTheTrackedOneLeavesAndEndsWhenNoneIsLeft()
        {
            Play("use DriedSponge");
            Inventory inventory = World.Player.GetInventory();
            // The clone goes straight into the list, so it forms a second stack beside the tracked
            // one.
            ItemDrop.ItemData tracked = World.Item("DriedSponge"), moved = tracked.Clone();
            inventory.GetAllItems().Add(moved);
            // Removing all 5 empties the tracked stack, which leaves the inventory; a frame later
            // the controller must track the clone.
            inventory.RemoveItem(tracked, 5);
            Play("frames 1");
            Assert.Same(moved, Traverse.Create(World.Controller).Field("_sourceItem").GetValue());
            Assert.Equal("Dry", Mode);
            // With no dried stack left at all, placement must end.
            inventory.RemoveItem(moved, 5);
            Play("frames 1");
            Assert.False(World.Controller.Active);
        }

        [Fact]
        public void AClickOverWaterPlacesACubeTopOnTheSurfaceAndSwapsOneDriedForOneWet()
        {
            Play("use DriedSponge", "aim 3 30 0");
            Assert.True(Valid);
            // Aiming at height 30 puts the preview centre at 29.5, half of a unit cube below the
            // surface, so the top is flush with the water.
            AssertNear(new Vector3(3f, 29.5f, 0f), Preview.transform.position, 0.05f);
            Play("click");
            // The zone's top, its y plus 0.5, must equal the sea level.
            Assert.Equal(SpongeExample.World.SeaLevel, Assert.Single(Zones).transform.position.y + 0.5f, 3);
            // One click swaps one sponge: dried 5 to 4 and wet 0 to 1.
            Assert.Equal(4, World.Count("DriedSponge"));
            Assert.Equal(1, World.Count("WetSponge"));
            Play("aim 5 30 2", "scroll 1", "click");
            // During placement one scroll turns the cube by 22.5 degrees instead of zooming.
            Assert.Equal(22.5f, Zones[1].transform.eulerAngles.y, 2);
            Assert.Equal(3, World.Count("DriedSponge"));
            Play("key Escape");
            Assert.False(World.Controller.Active);
        }

        [Fact]
        public void OnTheShoreOrOutOfBuildRangeTheCubeIsInvalidAndNothingIsPlaced()
        {
            Play("use DriedSponge", "aim -5 31 0", "click");
            Assert.False(Valid);
            Play("aim 12 30 0");
            Assert.True(Valid);
            // An aim at x 12 is pulled back to x 7 and stays valid.
            Assert.Equal(7f, Preview.transform.position.x, 2);
            // From -1 45 0 the same water is out of reach, so the click places nothing.
            Play("goto -1 45 0", "aim 2 30 0", "click");
            Assert.False(Valid);
            Assert.Empty(Zones);
            Assert.Equal(5, World.Count("DriedSponge"));
            // Raising the placement distance to 20 lets the same aim place a zone.
            Play("set PlacementDistance 20", "click");
            Assert.Single(Zones);
        }

        [Fact]
        public void WithAFullInventoryTheSwapIsUndoneAndNoCubeStays()
        {
            // These 31 gifts, together with the dried stack, are meant to leave no free slot in
            // the 8 by 4 inventory for the wet sponge.
            for (int i = 0; i < 31; i++) World.Give("RawMeat", 1);
            Play("use DriedSponge", "aim 3 30 0", "click");
            Assert.Empty(Zones);
            // The wet sponge could not be added, so the dried one is given back and the zone
            // removed.
            Assert.Equal(5, World.Count("DriedSponge"));
            Assert.Equal(0, World.Count("WetSponge"));
        }

        [Fact]
        public void SnapKeysCycleTheModesWithACentreMessage()
        {
            Play("use DriedSponge");
            // Placement starts in Auto, so five presses of E pass through every mode and return to
            // Auto.
            foreach (string mode in new[] { "Top Center", "Bottom Center", "Side Center", "Free", "Auto" })
            {
                Play("key E");
                Assert.Equal("Snapping: " + mode, MessageHud.instance.m_lastMessage);
            }
            // Q steps backwards, from Auto to Free.
            Play("key Q");
            Assert.Equal("Snapping: Free", MessageHud.instance.m_lastMessage);
        }

        [Fact]
        public void CubesSnapFlushToTheAimedZoneOrANearbyEdge()
        {
            Play("use DriedSponge", "aim 3 30 0", "click");
            Vector3 zone = Zones[0].transform.position;
            // In Auto, an aim near the zone's centre snaps on top of it, and an aim 1.3 to the
            // right snaps flush with its right side.
            Play("aim 2.6 30 0");
            AssertNear(zone + Vector3.up, Preview.transform.position);
            Play("aim 4.3 30 0");
            AssertNear(zone + Vector3.right, Preview.transform.position);
            Play("key E", "aim 3 30 0");
            AssertNear(zone + Vector3.up, Preview.transform.position);
            Play("key E");
            AssertNear(zone - Vector3.up, Preview.transform.position);
            // Side Center takes the side nearest the aim, here the left one at 2.6.
            Play("key E", "aim 2.6 30 0");
            AssertNear(zone - Vector3.right, Preview.transform.position);
            // Free mode keeps the aimed point unsnapped: 4.3 across at height 30.
            Play("key E", "aim 4.3 30 0");
            Assert.Equal(30f, Preview.transform.position.y, 1);
            Assert.Equal(4.3f, Preview.transform.position.x, 1);
            Play("key E", "set Snapping false");
            Assert.Equal(4.3f, Preview.transform.position.x, 1);
            // Holding LeftControl keeps the aimed height of 30; on release the cube drops to 29.5
            // with its top on the water.
            Play("hold LeftControl", "aim 5 30 2");
            Assert.Equal(30f, Preview.transform.position.y, 1);
            Play("release LeftControl", "aim 5 30 2");
            Assert.Equal(29.5f, Preview.transform.position.y, 1);
        }

        [Fact]
        public void AWetSpongeOnAZoneRemovesItForEveryoneAndGivesADriedSponge()
        {
            Play("use DriedSponge", "aim 3 30 0", "click", "use WetSponge", "aim 5 30 2");
            ZDO zdo = Zones[0].GetComponent<ZNetView>().GetZDO();
            // A wet sponge over open water is invalid and its click removes nothing.
            Assert.False(Valid);
            Play("click");
            Assert.Single(Zones);
            Play("aim 3 29.8 0");
            Assert.True(Valid);
            Play("click");
            Assert.Empty(Zones);
            // The zone must be gone for every peer, so its network record must leave the shared
            // instances as well.
            Assert.False(ZNetScene.instance.m_instances.ContainsKey(zdo));
            // Taking the zone back swaps the wet sponge for a dried one: 5 dried and 0 wet.
            Assert.Equal(5, World.Count("DriedSponge"));
            Assert.Equal(0, World.Count("WetSponge"));
        }
    }
}
