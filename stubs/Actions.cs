// Stand-in for the host game's API: item actions (repair and upgrade, ranged reload, painting),
// effects, the HUD's ammo count, vehicle repair and challenge objectives. Written from the mod's
// calls; each checks and takes what the player carries, for real.
using System.Collections.Generic;

public class ItemAction
{
}

public class ItemInventoryData
{
    public EntityAlive holdingEntity;
    public ItemValue itemValue;
}

public class ItemActionData
{
    public ItemInventoryData invData;
}

public class Block
{
    /// <summary>Blocks by type.</summary>
    public static readonly List<Block> list = new List<Block>();
    public ItemStack RepairItem;
    public ItemStack UpgradeItem;
}

public struct BlockValue
{
    public int type;
    public int damage;

    public Block Block => Block.list[type];
}

public class ItemActionRepair : ItemAction
{
    private static bool take(EntityAlive _e, ItemStack _need)
        => _e.CarriedCount(_need.itemValue) >= _need.count && _e.TakeCarried(_need.itemValue, _need.count) >= _need.count;

    /// <summary>A damaged block needs its repair item, an intact one its upgrade item.</summary>
    private static ItemStack required(BlockValue _bv) => _bv.damage > 0 ? _bv.Block.RepairItem : _bv.Block.UpgradeItem;

    public bool CanRemoveRequiredResource(ItemInventoryData data, BlockValue blockValue)
    {
        ItemStack need = required(blockValue);
        return data.holdingEntity.CarriedCount(need.itemValue) >= need.count;
    }

    public bool RemoveRequiredResource(ItemInventoryData data, BlockValue blockValue) => take(data.holdingEntity, required(blockValue));

    public bool canRemoveRequiredItem(ItemInventoryData _data, ItemStack _itemStack) => _data.holdingEntity.CarriedCount(_itemStack.itemValue) >= _itemStack.count;

    public bool removeRequiredItem(ItemInventoryData _data, ItemStack _itemStack) => take(_data.holdingEntity, _itemStack);
}

public enum PassiveEffects
{
    MagazineSize,
}

public static class TagGroup
{
    public class Global
    {
    }
}

public struct FastTags<T>
{
}

/// <summary>No effects exist in the stand-in: every value is the one given.</summary>
public static class EffectManager
{
    public static float GetValue(PassiveEffects _passiveEffect, ItemValue _originalItemValue = null, float _originalValue = 0f, EntityAlive _entity = null, Recipe _recipe = null, FastTags<TagGroup.Global> tags = default, bool calcEquipment = true, bool calcHoldingItem = true, bool calcProgression = true, bool calcBuffs = true, bool calcChallenges = true, int craftingTier = 1, bool useMods = true, bool _useDurability = false)
        => _originalValue;
}

public class ItemActionRanged : ItemAction
{
    public string[] MagazineItemNames;
    public int BulletsPerMagazine;

    public bool isJammed(ItemValue _itemValue) => false;

    /// <summary>True when the magazine isn't full and the selected ammo is carried.</summary>
    public bool CanReload(ItemActionData _actionData)
    {
        ItemValue gun = _actionData.invData.itemValue;
        ItemValue ammo = ItemClass.GetItem(MagazineItemNames[gun.SelectedAmmoTypeIndex]);
        EntityAlive e = _actionData.invData.holdingEntity;
        return gun.Meta < BulletsPerMagazine && e.CarriedCount(ammo) > 0;
    }
}

public class AnimatorRangedReloadState
{
    /// <summary>Takes the magazine's deficit from the backpack, then the toolbelt; returns how many.</summary>
    public int GetAmmoCount(EntityAlive ea, ItemValue ammo, int modifiedMagazineSize)
    {
        int deficit = modifiedMagazineSize - ea.inventory.holdingItemItemValue.Meta;
        return deficit <= 0 ? 0 : ea.TakeCarried(ammo, deficit);
    }
}

public class Animator3PRangedReloadState : AnimatorRangedReloadState
{
    public new int GetAmmoCount(EntityAlive ea, ItemValue ammo, int modifiedMagazineSize) => base.GetAmmoCount(ea, ammo, modifiedMagazineSize);
}

public class BlockTextureData
{
    public static readonly BlockTextureData[] list = new BlockTextureData[256];
    public int PaintCost = 1;

    static BlockTextureData()
    {
        for (int i = 0; i < list.Length; i++)
            list[i] = new BlockTextureData();
    }
}

public class ItemActionTextureBlock : ItemAction
{
    public class ItemActionTextureBlockData : ItemActionData
    {
        /// <summary>The selected texture.</summary>
        public int idx;
    }

    public bool InfiniteAmmo;
    public ItemValue currentMagazineItem;

    public bool checkAmmo(ItemActionData _actionData) => InfiniteAmmo || _actionData.invData.holdingEntity.CarriedCount(currentMagazineItem) > 0;

    /// <summary>Takes the texture's paint cost from the backpack, then the toolbelt.</summary>
    public bool decreaseAmmo(ItemActionData _actionData)
    {
        if (InfiniteAmmo)
            return true;
        int cost = BlockTextureData.list[((ItemActionTextureBlockData)_actionData).idx].PaintCost;
        EntityAlive e = _actionData.invData.holdingEntity;
        if (e.CarriedCount(currentMagazineItem) < cost)
            return false;
        e.TakeCarried(currentMagazineItem, cost);
        return true;
    }
}

public class XUiC_HUDStatBar : XUiController
{
    public ItemValue activeAmmoItemValue = ItemValue.None;
    public int currentAmmoCount;

    /// <summary>The held weapon's selected ammo and how much of it the player carries.</summary>
    public void updateActiveItemAmmo()
    {
        EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
        ItemValue held = player.inventory.holdingItemItemValue;
        ItemActionRanged gun = held.ItemClass?.Actions.Length > 0 ? held.ItemClass.Actions[0] as ItemActionRanged : null;
        activeAmmoItemValue = gun != null ? ItemClass.GetItem(gun.MagazineItemNames[held.SelectedAmmoTypeIndex]) : ItemValue.None;
        currentAmmoCount = gun != null ? player.CarriedCount(activeAmmoItemValue) : 0;
    }
}

public static class XUiM_Vehicle
{
    /// <summary>Uses one of the vehicle's repair kits from the player's backpack.</summary>
    public static bool RepairVehicle(XUi _xui, EntityVehicle _vehicle)
    {
        Bag bag = _xui.PlayerInventory.localPlayer.bag;
        if (bag.GetItemCount(_vehicle.repairKitItem) <= 0 || bag.DecItem(_vehicle.repairKitItem, 1) < 1)
            return false;
        _vehicle.health = _vehicle.maxHealth;
        return true;
    }
}

namespace Challenges
{
    public class BaseChallengeObjective
    {
        public int Current { get; set; }
        public int MaxCount;

        /// <summary>Runs after Current was set; the stand-in has no challenge window to tell.</summary>
        public void HandleUpdatingCurrent()
        {
        }
    }

    public class ChallengeBaseTrackedItemObjective : BaseChallengeObjective
    {
        public ItemValue expectedItem;

        /// <summary>Current becomes the local player's carried count of the expected item.</summary>
        public void ItemsChanged()
        {
            EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
            Current = player.CarriedCount(expectedItem);
            HandleUpdatingCurrent();
        }
    }
}
