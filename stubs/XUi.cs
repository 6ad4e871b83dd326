// Stand-in for the host game's UI API (XUi): controllers in a tree found by id, the backpack window
// with its grid, slots and standard controls, and what a stash moves. No UI engine: the host's part
// presses controls and opens windows by calling these members.
using System.Collections.Generic;
using System.IO;
using System.Xml;
using UnityEngine;

/// <summary>
/// Stands in for the host's XUi controllers as a plain tree: ids are found by depth-first search,
/// the backpack window builds one slot per bag slot plus the standard controls, and controls from
/// mods' windows.xml files are appended when the window is made. Nothing draws or routes input, so
/// clicks happen only when Press is called, and bindings reach views only through RefreshBindings.
/// The stash routine tops up stacks the storage already holds, and it fills empty slots only under
/// FillAndCreate.
/// </summary>
public delegate void XUiEvent_OnPressEventHandler(XUiController _sender, int _mouseButton);

public class XUiView
{
    public string id;
    public bool IsVisible = true;
    /// <summary>The binding named by visible="{...}", if any.</summary>
    public string visibleBinding;
}

public class XUiV_Sprite : XUiView
{
    public Color32 Color;
}

public class XUiWindowGroup
{
    public bool isShowing;
    public XUiController Controller;
}

public class XUiController
{
    public XUiView ViewComponent;
    public XUiController Parent;
    public readonly List<XUiController> Children = new List<XUiController>();
    public XUi xui;
    public XUiWindowGroup WindowGroup;
    public bool IsDirty;

    public event XUiEvent_OnPressEventHandler OnPress;

    public XUiController(string _id = null, XUiView _view = null)
    {
        ViewComponent = _view ?? new XUiView();
        ViewComponent.id = _id;
    }

    public T AddChild<T>(T _child) where T : XUiController
    {
        _child.Parent = this;
        Children.Add(_child);
        _child.attach(xui, WindowGroup);
        return _child;
    }

    private void attach(XUi _xui, XUiWindowGroup _windowGroup)
    {
        xui = _xui;
        WindowGroup = _windowGroup;
        foreach (XUiController child in Children)
            child.attach(_xui, _windowGroup);
    }

    public XUiController GetChildById(string _id)
    {
        foreach (XUiController child in Children)
        {
            if (child.ViewComponent?.id == _id)
                return child;
            XUiController found = child.GetChildById(_id);
            if (found != null)
                return found;
        }
        return null;
    }

    public T GetChildByType<T>() where T : XUiController
    {
        List<T> found = GetChildrenByType<T>();
        return found.Count > 0 ? found[0] : null;
    }

    public List<T> GetChildrenByType<T>() where T : XUiController => FindByType<T>(Children);

    /// <summary>The given controllers and their descendants that are of type T.</summary>
    public static List<T> FindByType<T>(List<XUiController> _controllers) where T : XUiController
    {
        List<T> found = new List<T>();
        foreach (XUiController c in _controllers)
        {
            if (c is T t)
                found.Add(t);
            found.AddRange(c.GetChildrenByType<T>());
        }
        return found;
    }

    /// <summary>A click on this control.</summary>
    public void Press(int _mouseButton = 0) => OnPress?.Invoke(this, _mouseButton);

    public virtual void Init()
    {
        foreach (XUiController child in Children)
            child.Init();
    }

    public virtual void OnOpen()
    {
        foreach (XUiController child in Children)
            child.OnOpen();
    }

    public virtual bool GetBindingValueInternal(ref string value, string bindingName) => false;

    /// <summary>Sets each descendant view's visibility from this controller's binding.</summary>
    public void RefreshBindings()
    {
        foreach (XUiController c in GetChildrenByType<XUiController>())
        {
            string value = null;
            if (c.ViewComponent?.visibleBinding != null && GetBindingValueInternal(ref value, c.ViewComponent.visibleBinding))
                c.ViewComponent.IsVisible = bool.TryParse(value, out bool visible) && visible;
        }
    }

    public void SetAllChildrenDirty()
    {
        IsDirty = true;
        foreach (XUiController child in Children)
            child.SetAllChildrenDirty();
    }
}

public class XUi
{
    /// <summary>Mod folders whose Config/XUi/windows.xml is applied to the windows made.</summary>
    public static readonly List<string> ModFolders = new List<string>();

    public readonly List<XUiController> windows = new List<XUiController>();
    public XUiM_PlayerInventory PlayerInventory;
    public XUiC_WorkstationOutputGrid CurrentWorkstationOutputGrid;
    /// <summary>An open loot window's container, or an open vehicle storage's bag.</summary>
    public TEFeatureStorage openLootContainer;
    public Bag openVehicleStorage;
    public int MenuClicks;

    public void PlayMenuClickSound() => MenuClicks++;

    public T AddWindow<T>(T _window) where T : XUiController
    {
        _window.xui = this;
        _window.WindowGroup = new XUiWindowGroup { Controller = _window };
        windows.Add(_window);
        return _window;
    }

    public List<T> GetChildrenByType<T>() where T : XUiController => XUiController.FindByType<T>(windows);

    /// <summary>Appends a control for each named element that a mod's windows.xml appends to the window.</summary>
    public void ApplyModWindows(XUiController _window, string _windowName)
    {
        foreach (string folder in ModFolders)
        {
            string file = Path.Combine(folder, "Config", "XUi", "windows.xml");
            if (!File.Exists(file))
                continue;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement append in doc.GetElementsByTagName("append"))
            {
                // Unlike the game's patch loader, which evaluates each append's XPath, this stub
                // only checks whether the window name appears quoted in the xpath text, and it
                // keeps nothing from the appended elements except their name and a visible
                // binding.
                if (!append.GetAttribute("xpath").Contains("'" + _windowName + "'"))
                    continue;
                foreach (XmlElement e in append.SelectNodes(".//*[@name]"))
                {
                    string visible = e.GetAttribute("visible");
                    XUiView view = new XUiView { visibleBinding = visible.StartsWith("{") ? visible.Trim('{', '}') : null };
                    _window.AddChild(new XUiController(e.GetAttribute("name"), view));
                }
            }
        }
    }
}

public class LocalPlayerUI
{
    public static LocalPlayerUI primaryUI;
    public XUi xui;
}

public class PackedBoolArray
{
    private readonly bool[] values;

    public PackedBoolArray(int _length)
    {
        values = new bool[_length];
    }

    public int Length => values.Length;

    public bool this[int _idx]
    {
        get => values[_idx];
        set => values[_idx] = value;
    }
}

/// <summary>One backpack slot, with its lock icon sprite.</summary>
public class XUiC_ItemStack : XUiController
{
    public static readonly Color32 DefaultBorderColor = new Color32(96, 96, 96, 255);
    public bool UserLockedSlot;
    public Color32 selectionBorderColor;

    public XUiC_ItemStack() : base("itemStack")
    {
        AddChild(new XUiController("iconSlotLock", new XUiV_Sprite()));
    }

    public void updateBorderColor() => selectionBorderColor = DefaultBorderColor;
}

public class XUiC_ItemStackGrid : XUiController
{
    public Bag bag;

    public XUiC_ItemStack[] GetItemStackControllers() => GetChildrenByType<XUiC_ItemStack>().ToArray();

    public ItemStack[] GetSlots() => bag.GetSlots();
}

public class XUiC_Backpack : XUiC_ItemStackGrid
{
    public XUiC_Backpack(Bag _bag)
    {
        bag = _bag;
        for (int i = 0; i < _bag.GetSlots().Length; i++)
            AddChild(new XUiC_ItemStack());
    }
}

public class XUiC_ContainerStandardControls : XUiController
{
    public PackedBoolArray LockedSlots = new PackedBoolArray(0);
    public bool MoveStartBottomRight;

    public XUiC_ContainerStandardControls()
    {
        AddChild(new XUiController("btnToggleLockMode"));
    }
}

/// <summary>The backpack window: the grid, the standard controls and what mods append to it.</summary>
public class XUiC_BackpackWindow : XUiController
{
    public XUiC_Backpack backpackGrid;

    public XUiC_BackpackWindow(XUi _xui, Bag _bag) : base("windowBackpack")
    {
        _xui.AddWindow(this);
        backpackGrid = AddChild(new XUiC_Backpack(_bag));
        AddChild(new XUiC_ContainerStandardControls());
        _xui.ApplyModWindows(this, "windowBackpack");
    }

    public override void Init() => base.Init();

    public override void OnOpen() => base.OnOpen();

    public override bool GetBindingValueInternal(ref string value, string bindingName) => base.GetBindingValueInternal(ref value, bindingName);

    /// <summary>True while a loot or vehicle-storage window is open.</summary>
    public bool TryGetMoveDestinationInventory(out ItemStack[] _dstInventory)
    {
        _dstInventory = xui.openLootContainer?.ItemGrid.items ?? xui.openVehicleStorage?.GetSlots();
        return _dstInventory != null;
    }

    public void UpdateLockedSlots(XUiC_ContainerStandardControls _controls)
    {
        XUiC_ItemStack[] slots = backpackGrid.GetItemStackControllers();
        PackedBoolArray locked = new PackedBoolArray(slots.Length);
        for (int i = 0; i < slots.Length; i++)
            locked[i] = slots[i].UserLockedSlot;
        if (_controls != null)
            _controls.LockedSlots = locked;
    }
}

public static class XUiM_LootContainer
{
    public enum EItemMoveKind
    {
        All,
        FillOnly,
        FillAndCreate,
    }

    /// <summary>
    /// Moves the grid's stacks that aren't locked into the storage, for items it already holds:
    /// FillOnly tops up its stacks, FillAndCreate also fills its empty slots.
    /// </summary>
    public static bool StashItems(XUiController _srcWindow, XUiC_ItemStackGrid _srcGrid, TEFeatureStorage _dstInventory, int _ignoredSlots, PackedBoolArray _lockedSlots, EItemMoveKind _moveKind, bool _startBottomRight)
    {
        ItemStack[] src = _srcGrid.GetSlots();
        ItemStack[] dst = _dstInventory.ItemGrid.items;
        bool moved = false;
        for (int k = _ignoredSlots; k < src.Length; k++)
        {
            int i = _startBottomRight ? src.Length - 1 - (k - _ignoredSlots) : k;
            ItemStack s = src[i];
            if ((i < _lockedSlots.Length && _lockedSlots[i]) || s.IsEmpty() || ItemStackGrid.CountOf(dst, s.itemValue) == 0)
                continue;
            int before = s.count;
            foreach (ItemStack d in dst)
            {
                int n = d.StackTransferCount(s);
                d.count += n;
                s.count -= n;
            }
            if (_moveKind == EItemMoveKind.FillAndCreate && s.count > 0)
                s.count = ItemStackGrid.Add(dst, s);
            if (s.count <= 0)
                src[i] = ItemStack.Empty;
            moved |= s.count != before;
        }
        return moved;
    }
}
