/*
 * Tests locking backpack slots with an Alt-click. The click toggles the lock on the slot and in
 * the controls' LockedSlots array, plays a menu click, and keeps a stash from moving that slot.
 * Other tests cover clicks with another modifier or with EnableForLock off, the locked-slot border
 * colour, and the lock icon colour and lock-mode button visibility taken from settings.
 */
using UnityEngine;
using Xunit;

namespace ProxiStack.Tests
{
    public class SlotLockTests
    {
        /// <summary>
        /// The modifier is held only around the press, so later input sees no key down.
        /// </summary>
        private static void Click(XUiC_ItemStack slot, KeyCode modifier)
        {
            Input.Hold(modifier);
            slot.Press();
            Input.Release(modifier);
        }

        [Fact]
        public void AltClickLocksASlotThatTheNextStashLeavesAlone()
        {
            Game game = new Game();
            game.Player.bag.SetSlot(0, Game.Wood(30));
            game.Player.bag.SetSlot(1, Game.Wood(20));
            TileEntityComposite chest = game.Chest(2, 0, 2, Game.Wood(100));
            XUiC_ItemStack[] slots = game.Backpack.backpackGrid.GetItemStackControllers();
            XUiC_ContainerStandardControls controls = game.Backpack.GetChildByType<XUiC_ContainerStandardControls>();
            int clicks = game.Xui.MenuClicks;

            Click(slots[1], KeyCode.LeftAlt);
            Assert.True(slots[1].UserLockedSlot);
            Assert.True(controls.LockedSlots[1]);
            Assert.False(controls.LockedSlots[0]);
            Assert.Equal(clicks + 1, game.Xui.MenuClicks);

            // The stash moves the unlocked 30 into the chest, taking it from 100 to 130, and
            // leaves the locked 20.
            game.Hotkey(KeyCode.X);
            Assert.True(game.Bag[0].IsEmpty());
            Assert.Equal(20, game.Bag[1].count);
            Assert.Equal(130, Game.Items(chest)[0].count);

            // A second Alt-click on the same slot clears both lock marks.
            Click(slots[1], KeyCode.LeftAlt);
            Assert.False(slots[1].UserLockedSlot);
            Assert.False(controls.LockedSlots[1]);
        }

        [Fact]
        public void AClickWithoutTheModifierOrWithLockOffChangesNothing()
        {
            Game game = new Game();
            XUiC_ItemStack slot = game.Backpack.backpackGrid.GetItemStackControllers()[0];
            Click(slot, KeyCode.LeftShift);
            Assert.False(slot.UserLockedSlot);

            game = new Game("<EnableForLock>false</EnableForLock>");
            slot = game.Backpack.backpackGrid.GetItemStackControllers()[0];
            Click(slot, KeyCode.LeftAlt);
            Assert.False(slot.UserLockedSlot);
            // A fresh Game starts at 0 menu clicks, so 0 here shows the ignored click made no
            // sound.
            Assert.Equal(0, game.Xui.MenuClicks);
        }

        [Fact]
        public void LockedBorderTakesTheSettingOnlyWhenItsAlphaIsAboveZero()
        {
            Game game = new Game();
            XUiC_ItemStack[] slots = game.Backpack.backpackGrid.GetItemStackControllers();
            slots[0].UserLockedSlot = true;
            slots[0].updateBorderColor();
            // Without a LockedSlotsBorderColor setting, a locked slot keeps the default border.
            Assert.Equal(XUiC_ItemStack.DefaultBorderColor, slots[0].selectionBorderColor);

            // With the colour set, only the locked slot takes it; slot 1, which is unlocked, stays
            // default.
            Host.Settings("<LockedSlotsBorderColor>0 200 0 255</LockedSlotsBorderColor>");
            slots[0].updateBorderColor();
            slots[1].updateBorderColor();
            Assert.Equal(new Color32(0, 200, 0, 255), slots[0].selectionBorderColor);
            Assert.Equal(XUiC_ItemStack.DefaultBorderColor, slots[1].selectionBorderColor);
        }

        [Fact]
        public void OpeningTheBackpackColoursLockIconsAndSetsTheLockModeButton()
        {
            // The icon colour and button visibility are applied when the Game is built, and
            // applied again by OnOpen after Host.Settings() turns the button back on.
            Game game = new Game("<LockedSlotsIconColor>10 20 30 40</LockedSlotsIconColor><LockModeIconVisible>false</LockModeIconVisible>");
            foreach (XUiC_ItemStack slot in game.Backpack.backpackGrid.GetItemStackControllers())
                Assert.Equal(new Color32(10, 20, 30, 40), ((XUiV_Sprite)slot.GetChildById("iconSlotLock").ViewComponent).Color);
            Assert.False(game.Backpack.GetChildById("btnToggleLockMode").ViewComponent.IsVisible);

            Host.Settings();
            game.Backpack.OnOpen();
            Assert.True(game.Backpack.GetChildById("btnToggleLockMode").ViewComponent.IsVisible);
        }
    }
}
