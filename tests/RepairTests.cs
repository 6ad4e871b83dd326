/*
 * Tests that block upgrade and repair, item repair and vehicle repair take materials from the
 * player first and then from nearby chests, each behind its own switch, while refuelling uses
 * carried fuel only. After each action the tests use reflection to check that every static flag in
 * Patches.ActionState is back to false.
 */
using Xunit;

namespace ProxiStack.Tests
{
    public class RepairTests
    {
        private static readonly ItemValue Kit = ItemClass.Register(new ItemClass("resourceRepairKit", 10));
        private static readonly ItemValue Gas = ItemClass.Register(new ItemClass("ammoGasCan", 5000));

        /// <summary>
        /// Each call appends a new block type to the static Block.list, costing 10 wood for both
        /// repair and upgrade. Damage 0 takes the upgrade path and nonzero damage takes the repair
        /// path, as the switch tests show.
        /// </summary>
        private static BlockValue Block(int damage)
        {
            global::Block.list.Add(new Block { RepairItem = Game.Wood(10), UpgradeItem = Game.Wood(10) });
            return new BlockValue { type = global::Block.list.Count - 1, damage = damage };
        }

        private static void AssertFlagsClear()
        {
            // GetValue(null) reads the fields as statics, and the field name is the failure
            // message, so a stuck flag is named.
            foreach (var flag in typeof(ProxiStackMod).Assembly.GetType("ProxiStack.Patches+ActionState").GetFields())
                Assert.False((bool)flag.GetValue(null), flag.Name);
        }

        [Fact]
        public void UpgradeTakesTheCarriedItemsThenTheChests()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(4));
            TileEntityComposite chest = game.Chest(1, 2, 3, Game.Wood(10));
            ItemActionRepair repair = new ItemActionRepair();
            ItemInventoryData data = new ItemInventoryData { holdingEntity = game.Player };
            BlockValue intact = Block(0);

            Assert.True(repair.CanRemoveRequiredResource(data, intact));
            // The upgrade costs 10: the 4 carried go first and 6 come from the chest, leaving it
            // at 4.
            Assert.True(repair.RemoveRequiredResource(data, intact));
            Assert.Equal(0, game.Player.bag.GetItemCount(Host.Wood));
            Assert.Equal(4, Game.Items(chest)[0].count);
            AssertFlagsClear();
        }

        [Fact]
        public void RepairAndUpgradeFollowTheirOwnSwitches()
        {
            Game game = new Game("<EnableForUpgrade>false</EnableForUpgrade>");
            game.Player.bag.SetSlot(0, Game.Wood(4));
            TileEntityComposite chest = game.Chest(1, 0, 0, Game.Wood(10));
            ItemActionRepair repair = new ItemActionRepair();
            ItemInventoryData data = new ItemInventoryData { holdingEntity = game.Player };

            Assert.False(repair.CanRemoveRequiredResource(data, Block(0)));
            Assert.False(repair.RemoveRequiredResource(data, Block(0)));
            Assert.Equal(10, Game.Items(chest)[0].count);
            Assert.Equal(4, game.Player.bag.GetItemCount(Host.Wood));
            AssertFlagsClear();

            // The damaged block goes through repair, which is still on, and takes the 4 carried
            // plus 6 from the chest.
            Assert.True(repair.CanRemoveRequiredResource(data, Block(300)));
            Assert.True(repair.RemoveRequiredResource(data, Block(300)));
            Assert.Equal(4, Game.Items(chest)[0].count);

            game.Player.bag.SetSlot(0, Game.Wood(4));
            Game.Items(chest)[0] = Game.Wood(10);
            // Each Host.Settings call applies only the text it gets, so upgrade is on again here.
            // The intact block passes using 4 carried and 10 nearby, while the damaged one,
            // limited to the 4 carried, fails.
            Host.Settings("<EnableForRepair>false</EnableForRepair>");
            Assert.False(repair.CanRemoveRequiredResource(data, Block(300)));
            Assert.True(repair.CanRemoveRequiredResource(data, Block(0)));
            AssertFlagsClear();
        }

        [Fact]
        public void ItemRepairDrawsOnNearbyStorageAndCountsStayTheGamesOwnOutside()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(1));
            TileEntityComposite chest = game.Chest(0, 0, -3, Game.Wood(3));
            ItemActionRepair repair = new ItemActionRepair();
            ItemInventoryData data = new ItemInventoryData { holdingEntity = game.Player };

            // Outside an action, the bag reports only its own 1, not the 4 reachable.
            Assert.Equal(1, game.Player.bag.GetItemCount(Host.Wood));
            // 1 carried plus 3 nearby make 4, so 4 can be taken and 5 cannot. Taking 3 then uses
            // the carried 1 and 2 from the chest.
            Assert.True(repair.canRemoveRequiredItem(data, Game.Wood(4)));
            Assert.False(repair.canRemoveRequiredItem(data, Game.Wood(5)));
            Assert.True(repair.removeRequiredItem(data, Game.Wood(3)));
            Assert.Equal(1, Game.Items(chest)[0].count);
            AssertFlagsClear();
            Assert.Equal(0, game.Player.bag.GetItemCount(Host.Wood));
        }

        [Fact]
        public void VehicleRepairUsesAKitFromAChestOnlyWithRepairOn()
        {
            Game game = new Game("<EnableForRepair>false</EnableForRepair>");
            TileEntityComposite chest = game.Chest(2, 0, 2, new ItemStack(Kit.Clone(), 2));
            EntityVehicle vehicle = new EntityVehicle { entityId = 600, repairKitItem = Kit, health = 10 };

            Assert.False(XUiM_Vehicle.RepairVehicle(game.Xui, vehicle));
            Assert.Equal(10, vehicle.health);

            // With no argument the repair switch is on again, so one kit comes from the chest (2
            // to 1) and health goes to its maximum.
            Host.Settings();
            Assert.True(XUiM_Vehicle.RepairVehicle(game.Xui, vehicle));
            Assert.Equal(vehicle.maxHealth, vehicle.health);
            Assert.Equal(1, Game.Items(chest)[0].count);
            AssertFlagsClear();
        }

        [Fact]
        public void RefuelNeverDrawsOnNearbyStorage()
        {
            Game game = new Game();
            TileEntityComposite chest = game.Chest(2, 0, 2, new ItemStack(Gas.Clone(), 50));
            EntityVehicle vehicle = new EntityVehicle { entityId = 601, fuelItem = Gas };

            // The 50 cans in the chest are ignored: with none carried no fuel is taken, and with 6
            // carried only 6 of the 10 asked come back.
            Assert.Equal(0, vehicle.takeFuel(game.Player, 10));
            game.Player.bag.SetSlot(0, new ItemStack(Gas.Clone(), 6));
            Assert.Equal(6, vehicle.takeFuel(game.Player, 10));
            Assert.Equal(50, Game.Items(chest)[0].count);
            AssertFlagsClear();
        }
    }
}
