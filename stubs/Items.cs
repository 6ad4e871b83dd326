// Stand-in for the host game's API: item classes, values and stacks, item grids, the backpack (Bag),
// the toolbelt (Inventory) and the entities that carry them. Written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemClass
{
    /// <summary>Item types by index; type 0 is the empty item.</summary>
    public static readonly List<ItemClass> list = new List<ItemClass> { new ItemClass("air", 0) };

    public string Name;
    public int Stacknumber;
    public ItemAction[] Actions = new ItemAction[0];

    public ItemClass(string _name, int _stacknumber)
    {
        Name = _name;
        Stacknumber = _stacknumber;
    }

    /// <summary>Adds the class, or replaces the one of the same name, and returns its value.</summary>
    public static ItemValue Register(ItemClass _class)
    {
        int type = list.FindIndex(c => c.Name == _class.Name);
        if (type < 0)
        {
            list.Add(_class);
            type = list.Count - 1;
        }
        list[type] = _class;
        return new ItemValue(type);
    }

    public static ItemValue GetItem(string _itemName, bool _caseInsensitive = false)
    {
        StringComparison cmp = _caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        int type = list.FindIndex(c => string.Equals(c.Name, _itemName, cmp));
        return new ItemValue(type < 0 ? 0 : type);
    }
}

public class ItemValue
{
    public int type;
    /// <summary>For a gun, the rounds in its magazine.</summary>
    public int Meta;
    public byte SelectedAmmoTypeIndex;

    public ItemValue(int _type, bool _bCreateDefaultParts = false)
    {
        type = _type;
    }

    public static ItemValue None => new ItemValue(0);

    public ItemClass ItemClass => type >= 0 && type < ItemClass.list.Count ? ItemClass.list[type] : null;

    public bool IsEmpty() => type == 0;

    public ItemValue Clone() => (ItemValue)MemberwiseClone();

    public bool EqualsForMerging(ItemValue _other) => _other != null && _other.type == type;

    public override string ToString() => ItemClass?.Name ?? type.ToString();
}

public class ItemStack
{
    public ItemValue itemValue;
    public int count;

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue;
        count = _count;
    }

    public static ItemStack Empty => new ItemStack(ItemValue.None, 0);

    public bool IsEmpty() => count < 1 || itemValue == null || itemValue.IsEmpty();

    /// <summary>How many of _other fit onto this stack, within the item's stack size.</summary>
    public int StackTransferCount(ItemStack _other)
    {
        if (_other == null || _other.IsEmpty() || IsEmpty() || !itemValue.EqualsForMerging(_other.itemValue))
            return 0;
        int room = (itemValue.ItemClass?.Stacknumber ?? 0) - count;
        return Math.Max(0, Math.Min(room, _other.count));
    }

    public ItemStack Clone() => new ItemStack(itemValue?.Clone(), count);

    public override string ToString() => IsEmpty() ? "-" : $"{count} {itemValue}";
}

/// <summary>A fixed array of slots, with the counting and taking that the grids below share.</summary>
public class ItemStackGrid
{
    public ItemStack[] items;
    public bool PlayerOwned;
    public bool Touched;
    /// <summary>How often Touch ran.</summary>
    public int Touches;

    public ItemStackGrid(int _slots)
    {
        items = new ItemStack[_slots];
        for (int i = 0; i < _slots; i++)
            items[i] = ItemStack.Empty;
    }

    public void Touch() => Touches++;

    public static int CountOf(ItemStack[] _items, ItemValue _itemValue)
    {
        int total = 0;
        foreach (ItemStack s in _items)
            if (s != null && !s.IsEmpty() && s.itemValue.EqualsForMerging(_itemValue))
                total += s.count;
        return total;
    }

    /// <summary>Takes up to _count, slot by slot, lists what it took, and returns how many.</summary>
    public static int TakeFrom(ItemStack[] _items, ItemValue _itemValue, int _count, IList<ItemStack> _removedItems)
    {
        int taken = 0;
        for (int i = 0; i < _items.Length && taken < _count; i++)
        {
            ItemStack s = _items[i];
            if (s == null || s.IsEmpty() || !s.itemValue.EqualsForMerging(_itemValue))
                continue;
            int n = Math.Min(_count - taken, s.count);
            _removedItems?.Add(new ItemStack(s.itemValue.Clone(), n));
            s.count -= n;
            taken += n;
            if (s.count <= 0)
                _items[i] = ItemStack.Empty;
        }
        return taken;
    }

    /// <summary>Tops up stacks of the same item, then fills empty slots; returns what did not fit.</summary>
    public static int Add(ItemStack[] _items, ItemStack _stack)
    {
        int left = _stack.count;
        int max = _stack.itemValue.ItemClass?.Stacknumber ?? 0;
        for (int pass = 0; pass < 2 && left > 0; pass++)
        {
            for (int i = 0; i < _items.Length && left > 0; i++)
            {
                ItemStack s = _items[i];
                bool empty = s == null || s.IsEmpty();
                if (pass == 0 ? empty || !s.itemValue.EqualsForMerging(_stack.itemValue) : !empty)
                    continue;
                if (empty)
                    _items[i] = s = new ItemStack(_stack.itemValue.Clone(), 0);
                int n = Math.Min(left, max - s.count);
                s.count += n;
                left -= n;
            }
        }
        return left;
    }
}

/// <summary>The backpack.</summary>
public class Bag
{
    public readonly ItemStackGrid ItemGrid;

    public Bag(int _slots)
    {
        ItemGrid = new ItemStackGrid(_slots);
    }

    public ItemStack[] GetSlots() => ItemGrid.items;

    public void SetSlot(int _idx, ItemStack _stack) => ItemGrid.items[_idx] = _stack;

    public int GetItemCount(ItemValue _itemValue, int _seed = -1, int _meta = -1, bool _ignoreModdedItems = true)
        => ItemStackGrid.CountOf(ItemGrid.items, _itemValue);

    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
        => ItemStackGrid.TakeFrom(ItemGrid.items, _itemValue, _count, _removedItems);

    public bool AddItem(ItemStack _stack) => ItemStackGrid.Add(ItemGrid.items, _stack) == 0;
}

/// <summary>The toolbelt; the held item is the selected slot's.</summary>
public class Inventory
{
    public readonly ItemStack[] slots;
    public int holdingItemIdx;

    public Inventory(int _slots)
    {
        slots = new ItemStackGrid(_slots).items;
    }

    public ItemValue holdingItemItemValue => slots[holdingItemIdx].itemValue;

    public void SetItem(int _idx, ItemStack _stack) => slots[_idx] = _stack;

    public int GetItemCount(ItemValue _itemValue, bool _bConsiderTexture = false, int _seed = -1, int _meta = -1, bool _ignoreModdedItems = true)
        => ItemStackGrid.CountOf(slots, _itemValue);

    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
        => ItemStackGrid.TakeFrom(slots, _itemValue, _count, _removedItems);
}

public class Entity
{
    public int entityId;
    public Vector3 position;
    public Bag bag;
}

public class EntityAlive : Entity
{
    public Inventory inventory = new Inventory(10);

    /// <summary>What the backpack and the toolbelt hold of the item.</summary>
    public int CarriedCount(ItemValue _item) => bag.GetItemCount(_item) + inventory.GetItemCount(_item);

    /// <summary>Takes up to _count from the backpack, then the toolbelt; returns how many.</summary>
    public int TakeCarried(ItemValue _item, int _count, IList<ItemStack> _removedItems = null)
    {
        int got = bag.DecItem(_item, _count, false, _removedItems);
        if (got < _count)
            got += inventory.DecItem(_item, _count - got, false, _removedItems);
        return got;
    }
}

public class EntityPlayer : EntityAlive
{
}

public class EntityPlayerLocal : EntityPlayer
{
}

public class EntityDrone : EntityAlive
{
}

public class EntityVehicle : Entity
{
    public ItemValue fuelItem;
    public ItemValue repairKitItem;
    public int fuel;
    public int health;
    public int maxHealth = 100;

    /// <summary>Takes up to _count fuel from the bag of the one refuelling.</summary>
    public int takeFuel(EntityAlive _entityFocusing, int _count)
    {
        int taken = _entityFocusing.bag.DecItem(fuelItem, _count);
        fuel += taken;
        return taken;
    }
}
