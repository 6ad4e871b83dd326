/*
 * Checks that crafting counts and takes ingredients from nearby storage as well as the backpack.
 * It covers which sources take part, the order they are drained in, whether they get marked
 * modified, and how workstation output and input grids fit in.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ProxiStack.Tests
{
    public class CraftingTests
    {
        /// <summary>
        /// A registered item class that the recipes below produce, so results can be counted in the
        /// bag.
        /// </summary>
        private static readonly ItemValue Plank = ItemClass.Register(new ItemClass("plank", 100));

        private static ItemStack Water(int count) => new ItemStack(Host.Water.Clone(), count);

        private static Recipe PlankRecipe(ItemStack ingredient) => new Recipe { itemToCreate = Plank, ingredients = { ingredient } };

        /// <summary>
        /// The clock moves on one second before each craft entry is built.
        /// </summary>
        private static ItemActionEntryCraft Entry(Game game, Recipe recipe, XUiC_RecipeCraftCount control = null)
        {
            Time.Advance(1f);
            return new ItemActionEntryCraft { xui = game.Xui, recipe = recipe, craftCountControl = control };
        }

        /// <summary>
        /// Puts the entity 0.5 + dx blocks along x at height 60, with a 4-slot bag. Its id of 500 +
        /// dx keeps entities placed at different offsets distinct.
        /// </summary>
        private static T Place<T>(Game game, T entity, int dx) where T : Entity
        {
            entity.entityId = 500 + dx;
            entity.position = new Vector3(100.5f + dx, 60f, 100.5f);
            entity.bag = new Bag(4);
            game.World.AddEntity(entity);
            return entity;
        }

        /// <summary>
        /// The output stacks fill the workstation's output grid from slot 0. playerPlaced decides
        /// whether the station counts as a source (see WhichSourcesCount).
        /// </summary>
        private static TileEntityWorkstation Workstation(Game game, int dx, bool playerPlaced, params ItemStack[] output)
        {
            TileEntityWorkstation ws = new TileEntityWorkstation(new Vector3i(100 + dx, 60, 100)) { IsPlayerPlaced = playerPlaced };
            output.CopyTo(ws.output, 0);
            game.World.AddTileEntity(ws);
            return ws;
        }

        private static TileEntityCollector DewCollector(Game game, int dx, ItemStack water)
        {
            TileEntityCollector dew = new TileEntityCollector(new Vector3i(100 + dx, 60, 100));
            dew.itemsInternal[0] = water;
            game.World.AddTileEntity(dew);
            return dew;
        }

        [Fact]
        public void CraftTakesTheBackpacksIngredientsAndTheShortfallFromAChest()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(4));
            TileEntityComposite chest = game.Chest(3, 1, 3, Game.Wood(20));
            ItemActionEntryCraft entry = Entry(game, PlankRecipe(Game.Wood(10)));

            // 10 wood are needed: the backpack gives all 4, and the chest gives the other 6,
            // leaving it 14 of 20.
            entry.OnActivated();

            Assert.Equal(14, Game.Items(chest)[0].count);
            Assert.Equal(new[] { 4, 6 }, entry.removedItems.Select(s => s.count));
            Assert.Equal(1, game.Player.bag.GetItemCount(Plank));
            Assert.Equal(0, game.Player.bag.GetItemCount(Host.Wood));
            Assert.Equal(1, chest.Modified);
        }

        [Fact]
        public void CountsAndChecksIncludeNearbyStockOnlyWhileCraftingIsOn()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(5));
            game.Chest(-2, 0, 4, Game.Wood(20));
            XUiM_PlayerInventory inv = game.Xui.PlayerInventory;
            Recipe recipe = PlankRecipe(Game.Wood(12));

            // 5 in the backpack plus 20 in the chest give 25, whether the lookup is by item or by
            // type.
            Assert.Equal(25, inv.GetItemCount(Host.Wood));
            Assert.Equal(25, inv.GetItemCount(Host.Wood.type));
            // The second argument multiplies the counts: 12 × 2 = 24 fits in 25, while 13 × 2 = 26
            // does not.
            Assert.True(inv.HasItems(new[] { Game.Wood(12) }, 2));
            Assert.False(inv.HasItems(new[] { Game.Wood(13) }, 2));
            Assert.True(inv.HasItem(Game.Wood(25)));
            Assert.False(inv.HasItem(Game.Wood(26)));
            Assert.True(inv.HasItem(Host.Water) == false && inv.HasItem(Host.Wood));

            XUiC_RecipeList list = new XUiC_RecipeList { recipes = { recipe } };
            List<ItemStack> carried = inv.GetAllItemStacks();
            // The carried list holds only the backpack's 5 wood, yet the recipe for 12 is still
            // craftable, so the list must add nearby stock itself.
            list.BuildRecipeInfosList(carried);
            Assert.Equal(new[] { recipe }, list.craftable);
            Assert.Equal(5, Assert.Single(carried).count);
            // 25 / 12 gives at most 2 crafts.
            Assert.Equal(2, new XUiC_RecipeCraftCount { xui = game.Xui, recipe = recipe }.calcMaxCraftable());
            Assert.True(Entry(game, recipe).hasItems());

            // Once crafting is switched off, counts fall back to the backpack's 5, and a craft
            // takes nothing and makes no plank.
            Host.Settings("<EnableForCrafting>false</EnableForCrafting>");
            Time.Advance(1f);
            Assert.Equal(5, inv.GetItemCount(Host.Wood));
            Assert.False(inv.HasItems(new[] { Game.Wood(12) }, 1));
            Assert.False(inv.HasItem(Game.Wood(6)));
            ItemActionEntryCraft entry = Entry(game, recipe);
            entry.OnActivated();
            Assert.Equal(0, game.Player.bag.GetItemCount(Plank));
            Assert.Equal(5, inv.GetItemCount(Host.Wood.type));
        }

        [Fact]
        public void SourcesAreDrainedInPriorityOrderAndMarkedModified()
        {
            Game game = new Game();
            EntityVehicle vehicle = Place(game, new EntityVehicle(), 1);
            vehicle.bag.SetSlot(0, Water(1));
            TileEntityComposite chest = game.Chest(2, 0, 0, Water(1));
            TileEntityWorkstation ws = Workstation(game, 3, true, Water(1));
            TileEntityCollector dew = DewCollector(game, 4, Water(1));
            EntityDrone drone = Place(game, new EntityDrone(), 5);
            drone.bag.SetSlot(0, Water(1));

            // The sources come back in the default priority order rather than by distance, even
            // though the vehicle is nearest at one block.
            Assert.Equal(new[] { StorageType.Drone, StorageType.DewCollector, StorageType.Workstation, StorageType.Container, StorageType.Vehicle },
                ContainerHelper.GetNearbySources(new Vector3i(game.Player.position), new Vector3i(25, 25, 25), true).Select(s => s.Type));

            // 4 water are needed, one from each source in priority order. That drains the drone,
            // dew collector, workstation and chest, and the vehicle, last in order, is never
            // touched.
            Entry(game, PlankRecipe(Water(4))).OnActivated();
            Assert.Equal(1, game.Player.bag.GetItemCount(Plank));
            Assert.Equal(1, vehicle.bag.GetItemCount(Host.Water));
            Assert.Equal(0, vehicle.bag.ItemGrid.Touches);
            Assert.Equal(1, drone.bag.ItemGrid.Touches);
            Assert.Equal(new[] { 1, 1, 1 }, new[] { dew.Modified, ws.Modified, chest.Modified });

            // With the first four now empty, a one-water recipe reaches the vehicle.
            Entry(game, PlankRecipe(Water(1))).OnActivated();
            Assert.Equal(1, vehicle.bag.ItemGrid.Touches);

            Host.Settings("<StoragePriority>Vehicle, Container</StoragePriority>");
            // The two named types come first, and the rest follow in default order.
            Assert.Equal(new[] { StorageType.Vehicle, StorageType.Container, StorageType.Drone, StorageType.DewCollector, StorageType.Workstation },
                ContainerHelper.GetNearbySources(new Vector3i(game.Player.position), new Vector3i(25, 25, 25), true).Select(s => s.Type));
        }

        [Fact]
        public void WhichSourcesCount()
        {
            Game game = new Game();
            TileEntityComposite locked = game.Chest(1, 0, 0, Game.Wood(1));
            locked.features.Add(new TEFeatureLockable { locked = true });
            Workstation(game, 2, false, Game.Wood(2));
            Workstation(game, 3, true, Game.Wood(4));
            DewCollector(game, 4, Game.Wood(8));
            Place(game, new EntityVehicle(), 5).bag.SetSlot(0, Game.Wood(16));
            Place(game, new EntityDrone(), 6).bag.SetSlot(0, Game.Wood(32));
            game.Chest(7, 0, 0, Game.Wood(64)).PlayerPlaced = false;
            game.Chest(26, 0, 0, Game.Wood(128));
            game.Chest(0, -26, 0, Game.Wood(128));
            XUiM_PlayerInventory inv = game.Xui.PlayerInventory;

            // Counted: locked chest 1 + player-placed workstation 4 + dew collector 8 + vehicle 16
            // + drone 32 = 61. Not counted: the workstation not placed by a player (2), the chest
            // not placed by a player (64), and the two chests 26 blocks away along x and down y,
            // past the 25 range.
            Assert.Equal(61, inv.GetItemCount(Host.Wood));
            Host.Settings("<AllowLockedContainers>false</AllowLockedContainers>");
            // Leaving out locked containers removes the locked chest's 1.
            Assert.Equal(60, inv.GetItemCount(Host.Wood));
            Host.Settings("<PullFromWorkstationOutputs>false</PullFromWorkstationOutputs><PullFromDewCollectors>false</PullFromDewCollectors>"
                + "<PullFromVehicles>false</PullFromVehicles><PullFromDrones>false</PullFromDrones>");
            // The 1 left is the locked chest alone, so the earlier AllowLockedContainers setting
            // no longer holds after this new Settings call.
            Assert.Equal(1, inv.GetItemCount(Host.Wood));
        }

        [Fact]
        public void WorkstationCraftRefreshesItsOutputGridAndItsInputDrawsOnNearbyStorage()
        {
            Game game = new Game();
            TileEntityWorkstation ws = Workstation(game, 2, true, Water(10));
            ws.input[0] = Game.Wood(2);
            TileEntityComposite chest = game.Chest(-2, 0, 0, Game.Wood(10));
            XUiC_WorkstationWindowGroup window = new XUiC_WorkstationWindowGroup(game.Xui, ws);
            window.OnOpen();

            // 4 of the station's 10 water are taken, and the window's shown output grid updates to
            // 6 along with the station.
            Entry(game, PlankRecipe(Water(4)), window.craftCount).OnActivated();
            Assert.Equal(6, ws.output[0].count);
            Assert.Equal(6, window.outputWindow.shown[0].count);

            // With UseStationInput the recipe drains the station's 2 input wood first, then takes
            // the other 3 of the 5 from the chest, leaving 7 of 10.
            Recipe fromInput = PlankRecipe(Game.Wood(5));
            fromInput.UseStationInput = true;
            ItemActionEntryCraft entry = Entry(game, fromInput, window.craftCount);
            entry.OnActivated();
            Assert.True(ws.input[0].IsEmpty());
            Assert.Equal(7, Game.Items(chest)[0].count);
            Assert.Equal(new[] { 2, 3 }, entry.removedItems.Select(s => s.count));
        }
    }
}
