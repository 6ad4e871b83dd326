// Stand-in for the host game's API: the player's inventory model, recipes, the crafting UI's
// controllers and workstation windows. Written from the mod's calls; counts and crafts for real.
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The local player's backpack and toolbelt, as the UI sees them.</summary>
public class XUiM_PlayerInventory
{
    public EntityPlayerLocal localPlayer;

    public XUiM_PlayerInventory(EntityPlayerLocal _localPlayer)
    {
        localPlayer = _localPlayer;
    }

    private int carried(ItemValue _itemValue) => localPlayer.CarriedCount(_itemValue);

    public int GetItemCount(ItemValue _itemValue) => carried(_itemValue);

    public int GetItemCount(int _itemId) => carried(new ItemValue(_itemId));

    public bool HasItems(IList<ItemStack> _itemStacks, int _multiplier = 1)
        => _itemStacks.All(s => s == null || s.IsEmpty() || carried(s.itemValue) >= s.count * _multiplier);

    public bool HasItem(ItemStack _itemStack) => carried(_itemStack.itemValue) >= _itemStack.count;

    public bool HasItem(ItemValue _item) => carried(_item) > 0;

    public List<ItemStack> GetAllItemStacks()
        => localPlayer.bag.GetSlots().Concat(localPlayer.inventory.slots).Where(s => s != null && !s.IsEmpty()).ToList();

    /// <summary>Takes each stack's count from the backpack, then the toolbelt.</summary>
    public void RemoveItems(IList<ItemStack> _itemStacks, int _multiplier = 1, IList<ItemStack> _removedItems = null)
    {
        foreach (ItemStack s in _itemStacks)
            localPlayer.TakeCarried(s.itemValue, s.count * _multiplier, _removedItems);
    }

    public bool AddItem(ItemStack _stack) => localPlayer.bag.AddItem(_stack);
}

public class Recipe
{
    public ItemValue itemToCreate;
    public int count = 1;
    public List<ItemStack> ingredients = new List<ItemStack>();
    /// <summary>At a workstation, the ingredients come from the station's input slots.</summary>
    public bool UseStationInput;

    /// <summary>How many crafts the given stacks cover.</summary>
    public int MaxCraftable(IList<ItemStack> _items)
    {
        int max = int.MaxValue;
        foreach (ItemStack ing in ingredients)
        {
            int have = _items.Where(s => s != null && !s.IsEmpty() && s.itemValue.EqualsForMerging(ing.itemValue)).Sum(s => s.count);
            max = Math.Min(max, have / ing.count);
        }
        return max;
    }
}

public class XUiC_RecipeList : XUiController
{
    public List<Recipe> recipes = new List<Recipe>();
    /// <summary>The recipes that the items given to BuildRecipeInfosList cover.</summary>
    public List<Recipe> craftable = new List<Recipe>();

    public void BuildRecipeInfosList(List<ItemStack> _items)
    {
        craftable = recipes.Where(r => r.MaxCraftable(_items) >= 1).ToList();
    }
}

public class XUiC_RecipeCraftCount : XUiController
{
    public Recipe recipe;

    public int calcMaxCraftable()
    {
        ItemStack[] stacks = xui.PlayerInventory.GetAllItemStacks().ToArray();
        return recipe.MaxCraftable(stacks);
    }
}

public class ItemActionEntryCraft
{
    public XUi xui;
    public Recipe recipe;
    public XUiC_RecipeCraftCount craftCountControl;
    /// <summary>What the last craft took.</summary>
    public List<ItemStack> removedItems = new List<ItemStack>();

    public bool hasItems()
    {
        List<ItemStack> stacks = xui.PlayerInventory.GetAllItemStacks();
        return recipe.MaxCraftable(stacks) >= 1;
    }

    /// <summary>Crafts one: takes the ingredients and adds the product to the backpack.</summary>
    public void OnActivated()
    {
        if (!hasItems())
            return;
        removedItems = new List<ItemStack>();
        XUiC_WorkstationInputGrid input = (craftCountControl?.WindowGroup?.Controller as XUiC_WorkstationWindowGroup)?.inputWindow;
        if (recipe.UseStationInput && input != null)
        {
            foreach (ItemStack ing in recipe.ingredients)
                input.DecItem(ing.itemValue, ing.count, removedItems);
        }
        else
        {
            xui.PlayerInventory.RemoveItems(recipe.ingredients, 1, removedItems);
        }
        xui.PlayerInventory.AddItem(new ItemStack(recipe.itemToCreate.Clone(), recipe.count));
    }
}

public class XUiC_CraftingWindowGroup : XUiController
{
}

public class XUiM_Workstation
{
    public TileEntityWorkstation TileEntity;

    public XUiM_Workstation(TileEntityWorkstation _tileEntity)
    {
        TileEntity = _tileEntity;
    }

    public ItemStack[] GetOutputStacks() => TileEntity.output;
}

/// <summary>Shows the output stacks as SetSlots last gave them.</summary>
public class XUiC_WorkstationOutputGrid : XUiController
{
    public XUiM_Workstation WorkstationData;
    public ItemStack[] shown = new ItemStack[0];

    public void SetSlots(ItemStack[] _stacks) => shown = _stacks.Select(s => s.Clone()).ToArray();
}

public class XUiC_WorkstationInputGrid : XUiController
{
    public XUiM_Workstation WorkstationData;

    public int DecItem(ItemValue _itemValue, int _count, IList<ItemStack> _removedItems)
        => ItemStackGrid.TakeFrom(WorkstationData.TileEntity.input, _itemValue, _count, _removedItems);
}

/// <summary>A workstation's window: its input and output grids and a craft count control.</summary>
public class XUiC_WorkstationWindowGroup : XUiC_CraftingWindowGroup
{
    public XUiM_Workstation WorkstationData;
    public XUiC_WorkstationOutputGrid outputWindow;
    public XUiC_WorkstationInputGrid inputWindow;
    public XUiC_RecipeCraftCount craftCount;

    public XUiC_WorkstationWindowGroup(XUi _xui, TileEntityWorkstation _workstation)
    {
        _xui.AddWindow(this);
        WorkstationData = new XUiM_Workstation(_workstation);
        outputWindow = AddChild(new XUiC_WorkstationOutputGrid { WorkstationData = WorkstationData });
        inputWindow = AddChild(new XUiC_WorkstationInputGrid { WorkstationData = WorkstationData });
        craftCount = AddChild(new XUiC_RecipeCraftCount());
    }

    /// <summary>Opening shows the window and its output slots.</summary>
    public override void OnOpen()
    {
        base.OnOpen();
        WindowGroup.isShowing = true;
        xui.CurrentWorkstationOutputGrid = outputWindow;
        outputWindow.SetSlots(WorkstationData.GetOutputStacks());
    }
}
