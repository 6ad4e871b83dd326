/*
 * Tests that reloading a held pistol also counts and takes rounds from chests near the player,
 * alongside the backpack and the inventory. Hold puts a pistol clone with a set number of loaded
 * rounds into inventory slot 0. The tests then check CanReload, GetAmmoCount on both reload
 * animator states, and the HUD ammo total, with and without the EnableForReload switch.
 */
using UnityEngine;
using Xunit;

namespace ProxiStack.Tests
{
    public class ReloadTests
    {
        private static readonly ItemValue Ammo = ItemClass.Register(new ItemClass("ammo9mmBullet", 300));
        private static readonly ItemValue AmmoHP = ItemClass.Register(new ItemClass("ammo9mmBulletHP", 300));
        /// <summary>
        /// The order of MagazineItemNames gives the ammo type index: ammo9mmBullet is 0 and
        /// ammo9mmBulletHP is 1.
        /// </summary>
        private static readonly ItemActionRanged Gun = new ItemActionRanged { MagazineItemNames = new[] { "ammo9mmBullet", "ammo9mmBulletHP" }, BulletsPerMagazine = 30 };
        private static readonly ItemValue Pistol = ItemClass.Register(new ItemClass("gunPistol", 1) { Actions = new ItemAction[] { Gun } });

        /// <summary>The player holds the pistol with the given rounds loaded.</summary>
        private static ItemActionData Hold(EntityAlive entity, int loaded)
        {
            ItemValue pistol = Pistol.Clone();
            pistol.Meta = loaded;
            entity.inventory.SetItem(0, new ItemStack(pistol, 1));
            // The data refers to the same clone placed in the inventory, so a change the reload
            // makes to it, such as the selected ammo type, shows on the held item.
            return new ItemActionData { invData = new ItemInventoryData { holdingEntity = entity, itemValue = pistol } };
        }

        private static ItemStack Rounds(ItemValue ammo, int count) => new ItemStack(ammo.Clone(), count);

        [Fact]
        public void ReloadWithAmmoFromANearbyChest()
        {
            Game game = new Game();
            ItemActionData data = Hold(game.Player, 12);
            TileEntityComposite chest = game.Chest(2, 0, 1, Rounds(Ammo, 10));
            Assert.True(Gun.CanReload(data));

            game.Player.bag.SetSlot(0, Rounds(Ammo, 6));
            game.Player.inventory.SetItem(1, Rounds(Ammo, 5));
            // With 12 of 30 loaded, the reload asks for 18. The 6 in the bag, 5 in the inventory
            // and 10 in the chest make 21, so 18 are taken and 3 remain across the three.
            Assert.Equal(18, new AnimatorRangedReloadState().GetAmmoCount(game.Player, Ammo, 30));
            Assert.Equal(21 - 18, game.Player.bag.GetItemCount(Ammo) + game.Player.inventory.GetItemCount(Ammo) + Game.Items(chest)[0].count);
        }

        [Fact]
        public void CanReloadSwitchesAmmoTypeAndKeepsAFullMagazinesAnswer()
        {
            Game game = new Game();
            ItemActionData data = Hold(game.Player, 0);
            Assert.False(Gun.CanReload(data));

            // Only ammo9mmBulletHP is nearby, so CanReload succeeds by switching the selected type
            // to index 1.
            game.Chest(-1, 0, 1, Rounds(AmmoHP, 10));
            Assert.True(Gun.CanReload(data));
            Assert.Equal(1, data.invData.itemValue.SelectedAmmoTypeIndex);

            // A full magazine gets a no even with rounds in the bag.
            data = Hold(game.Player, 30);
            game.Player.bag.SetSlot(0, Rounds(Ammo, 10));
            Assert.False(Gun.CanReload(data));

            game.Player.bag.SetSlot(0, ItemStack.Empty);
            Host.Settings("<EnableForReload>false</EnableForReload>");
            Assert.False(Gun.CanReload(Hold(game.Player, 0)));
        }

        [Fact]
        public void GetAmmoCountTakesWhatThereIsAndLeavesOthersToTheGame()
        {
            Game game = new Game();
            game.Chest(1, 0, 1, Rounds(Ammo, 3));
            game.Player.bag.SetSlot(0, Rounds(Ammo, 2));
            Hold(game.Player, 12);
            // The reload needs 18, but only 2 carried and 3 nearby exist, so all 5 are returned.
            Assert.Equal(5, new Animator3PRangedReloadState().GetAmmoCount(game.Player, Ammo, 30));

            game.Player.bag.SetSlot(0, Rounds(Ammo, 2));
            Hold(game.Player, 30);
            Assert.Equal(0, new AnimatorRangedReloadState().GetAmmoCount(game.Player, Ammo, 30));
            Assert.Equal(2, game.Player.bag.GetItemCount(Ammo));

            // This entity is not the player. Standing at the player's position, it draws its 5 (30
            // minus 25) from its own bag, which drops from 40 to 35.
            EntityAlive other = new EntityAlive { entityId = 700, position = game.Player.position, bag = new Bag(2) };
            other.bag.SetSlot(0, Rounds(Ammo, 40));
            Hold(other, 25);
            Assert.Equal(5, new Animator3PRangedReloadState().GetAmmoCount(other, Ammo, 30));
            Assert.Equal(35, other.bag.GetItemCount(Ammo));
        }

        [Fact]
        public void HudShowsCarriedAndNearbyAmmo()
        {
            Game game = new Game();
            Hold(game.Player, 12);
            game.Player.bag.SetSlot(0, Rounds(Ammo, 7));
            game.Chest(1, 1, 1, Rounds(Ammo, 20));
            XUiC_HUDStatBar hud = new XUiC_HUDStatBar();

            hud.updateActiveItemAmmo();
            // 27 is the 7 carried plus the 20 in the chest; the 12 loaded rounds are not counted.
            Assert.Equal(27, hud.currentAmmoCount);

            Host.Settings("<EnableForReload>false</EnableForReload>");
            hud.updateActiveItemAmmo();
            Assert.Equal(7, hud.currentAmmoCount);
        }
    }
}
