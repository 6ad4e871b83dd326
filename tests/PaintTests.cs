/*
 * Tests that painting pays a texture's cost from the player's paint first and then from a chest
 * near the player. It takes nothing unless the combined total covers the cost. The
 * EnableForPainting switch, infinite ammo and game modes 2 and 8 each change that outcome.
 */
using Xunit;

namespace ProxiStack.Tests
{
    public class PaintTests
    {
        private static readonly ItemValue Paint = ItemClass.Register(new ItemClass("itemPaint", 1000));

        /// <summary>
        /// The cost is written into the shared static texture entry 7, which the returned data
        /// targets, so each call overwrites whatever cost an earlier test left there.
        /// </summary>
        private static ItemActionTextureBlock.ItemActionTextureBlockData Aim(Game game, int cost)
        {
            BlockTextureData.list[7].PaintCost = cost;
            return new ItemActionTextureBlock.ItemActionTextureBlockData { idx = 7, invData = new ItemInventoryData { holdingEntity = game.Player } };
        }

        private static ItemStack Cans(int count) => new ItemStack(Paint.Clone(), count);

        [Fact]
        public void PaintingUsesPaintFromThePlayerThenANearbyChest()
        {
            Game game = new Game();
            ItemActionTextureBlock brush = new ItemActionTextureBlock { currentMagazineItem = Paint };
            var data = Aim(game, 3);
            TileEntityComposite chest = game.Chest(3, 3, 3, Cans(5));
            Assert.True(brush.checkAmmo(data));

            // The cost is 3, with 1 can carried and 5 in the chest: the carried can goes first and
            // 2 come from the chest, leaving 0 and 3.
            game.Player.bag.SetSlot(2, Cans(1));
            Assert.True(brush.decreaseAmmo(data));
            Assert.Equal(0, game.Player.bag.GetItemCount(Paint));
            Assert.Equal(3, Game.Items(chest)[0].count);
        }

        [Fact]
        public void AShortTotalTakesNothing()
        {
            Game game = new Game();
            ItemActionTextureBlock brush = new ItemActionTextureBlock { currentMagazineItem = Paint };
            var data = Aim(game, 3);
            Assert.False(brush.checkAmmo(data));

            // 1 carried plus 1 nearby is 2, which is short of 3, so the call fails and both stacks
            // stay at 1.
            game.Player.bag.SetSlot(0, Cans(1));
            TileEntityComposite chest = game.Chest(-3, 0, 0, Cans(1));
            Assert.False(brush.decreaseAmmo(data));
            Assert.Equal(1, game.Player.bag.GetItemCount(Paint));
            Assert.Equal(1, Game.Items(chest)[0].count);

            // With the switch off, the 5 cans in the chest no longer count, so the single carried
            // can is short; once it is removed, the check fails too.
            Host.Settings("<EnableForPainting>false</EnableForPainting>");
            Game.Items(chest)[0] = Cans(5);
            Assert.False(brush.decreaseAmmo(data));
            game.Player.bag.SetSlot(0, ItemStack.Empty);
            Assert.False(brush.checkAmmo(data));
        }

        [Fact]
        public void InfiniteAmmoAndCreativeModesNeedNoPaint()
        {
            Game game = new Game();
            var data = Aim(game, 3);
            Assert.True(new ItemActionTextureBlock { currentMagazineItem = Paint, InfiniteAmmo = true }.decreaseAmmo(data));
            ItemActionTextureBlock brush = new ItemActionTextureBlock { currentMagazineItem = Paint };
            foreach (int mode in new[] { 2, 8 })
            {
                GameStats.SetInt(EnumGameStats.GameModeId, mode);
                Assert.True(brush.checkAmmo(data));
                Assert.True(brush.decreaseAmmo(data));
            }
            // GameStats is static, so the mode goes back to 0 for whatever runs next, and the
            // failing check shows the earlier passes came from the mode.
            GameStats.SetInt(EnumGameStats.GameModeId, 0);
            Assert.False(brush.checkAmmo(data));
        }
    }
}
