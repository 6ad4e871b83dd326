/*
 * Tests stash and restock, which move items between the backpack and player chests nearby,
 * triggered by hotkeys or backpack buttons. The tests check which items move, which chests
 * qualify, and that a quick second stash also fills empty chest slots. They also check that
 * nothing moves while a loot container is open or with EnableForStash and EnableForRestock off.
 * Chest.Modified and click counts show which chests were written and that feedback played.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProxiStack.Tests
{
    public class StashTests
    {
        private static ItemStack Water(int count) => new ItemStack(Host.Water.Clone(), count);

        [Fact]
        public void StashHotkeyMovesBackpackItemsIntoANearbyChestThatHoldsThem()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(30));
            game.Player.bag.SetSlot(1, Water(10));
            TileEntityComposite chest = game.Chest(3, 0, -2, Game.Wood(100));
            int clicks = Audio.Manager.ButtonClicks;

            // The wood joins the chest's wood, taking it from 100 to 130; the water stays because
            // the chest holds none.
            game.Hotkey(KeyCode.X);

            Assert.Equal(130, Game.Items(chest)[0].count);
            Assert.True(game.Bag[0].IsEmpty());
            Assert.Equal(10, game.Bag[1].count);
            Assert.Equal(1, chest.Modified);
            Assert.Equal(clicks + 1, Audio.Manager.ButtonClicks);
        }

        [Fact]
        public void RestockButtonTopsUpPartialBackpackStacks()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Water(30));
            TileEntityComposite chest = game.Chest(-4, 1, 5, Water(50), Game.Wood(20));
            TileEntityComposite other = game.Chest(4, 0, 0, Game.Wood(20));

            // Restock tops the 30 carried water up to 50 with 20 from the chest, which drops from
            // 50 to 30. The chest's wood is not pulled into empty backpack slots, and the other
            // chest is untouched.
            game.Backpack.GetChildById("btnMoveRestock").Press();

            Assert.Equal(50, game.Bag[0].count);
            Assert.Equal(30, Game.Items(chest)[0].count);
            Assert.All(game.Bag.Skip(1), s => Assert.True(s.IsEmpty()));
            Assert.Equal(1, chest.Modified);
            Assert.Equal(0, other.Modified);
        }

        [Fact]
        public void OnlyEligibleChestsInsideTheStashBoxAreUsed()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(5));
            // An offset of 15 on every axis is inside the box, while 16 on one axis is outside.
            TileEntityComposite edge = game.Chest(15, -15, 15, Game.Wood(1));
            TileEntityComposite outside = game.Chest(16, 0, 0, Game.Wood(1));
            TileEntityComposite foreign = game.Chest(1, 0, 0, Game.Wood(1));
            // A chest that is not player-placed is skipped unless its grid is player-owned, and
            // one a user is accessing is skipped too.
            foreign.PlayerPlaced = false;
            TileEntityComposite owned = game.Chest(2, 0, 0, Game.Wood(1));
            owned.PlayerPlaced = false;
            owned.GetFeature<TEFeatureStorage>().ItemGrid.PlayerOwned = true;
            TileEntityComposite inUse = game.Chest(0, 0, 1, Game.Wood(1));
            inUse.userAccessing = true;

            game.Backpack.GetChildById("btnMoveStash").Press();

            Assert.Equal(1, edge.Modified);
            Assert.Equal(1, owned.Modified);
            Assert.Equal(0, outside.Modified + foreign.Modified + inUse.Modified);
            Assert.Equal(1, Game.Items(outside)[0].count);
            Assert.Equal(1, Game.Items(foreign)[0].count);
            Assert.Equal(1, Game.Items(inUse)[0].count);
        }

        [Fact]
        public void ASecondStashWithinTwoSecondsAlsoFillsEmptySlots()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(30));
            TileEntityComposite chest = game.Chest(2, 0, 2, Game.Wood(490));

            // The first stash only tops up the matching stack from 490 to 500, leaving 20 carried
            // and the next chest slot empty.
            game.Hotkey(KeyCode.X);
            Assert.Equal(500, Game.Items(chest)[0].count);
            Assert.Equal(20, game.Bag[0].count);
            Assert.True(Game.Items(chest)[1].IsEmpty());

            // One second later, a second stash also puts the 20 into the empty slot.
            Time.Advance(1f);
            game.Hotkey(KeyCode.X);
            Assert.Equal(20, Game.Items(chest)[1].count);
            Assert.True(game.Bag[0].IsEmpty());
        }

        [Fact]
        public void NothingMovesWhileAMoveDestinationIsOpenOrTheSwitchIsOff()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Water(30));
            TileEntityComposite chest = game.Chest(2, 0, 2, Water(40));
            string value = null;

            // An open loot container blocks both hotkeys, sets the notlootingorvehiclestorage
            // binding to False and hides the stash button.
            game.Xui.openLootContainer = new TEFeatureStorage(4);
            game.Hotkey(KeyCode.X);
            game.Hotkey(KeyCode.Z);
            Assert.True(game.Backpack.GetBindingValueInternal(ref value, "notlootingorvehiclestorage"));
            Assert.Equal("False", value);
            game.Backpack.RefreshBindings();
            Assert.False(game.Backpack.GetChildById("btnMoveStash").ViewComponent.IsVisible);
            Assert.Equal(30, game.Bag[0].count);

            game.Xui.openLootContainer = null;
            game.Backpack.GetBindingValueInternal(ref value, "notlootingorvehiclestorage");
            Assert.Equal("True", value);

            Host.Settings("<EnableForStash>false</EnableForStash><EnableForRestock>false</EnableForRestock>");
            game.Hotkey(KeyCode.X);
            game.Hotkey(KeyCode.Z);
            Assert.Equal(30, game.Bag[0].count);
            Assert.Equal(40, Game.Items(chest)[0].count);
            Assert.Equal(0, chest.Modified);
        }
    }
}
