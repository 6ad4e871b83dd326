// Stand-in for the host game's API: tile entities (containers as composites with features,
// workstations, dew collectors). Written from the mod's calls.
using System.Collections.Generic;

public class TileEntity
{
    private readonly Vector3i worldPos;
    /// <summary>How often SetModified ran.</summary>
    public int Modified;
    /// <summary>True while someone has the tile entity open.</summary>
    public bool userAccessing;

    public TileEntity(Vector3i _worldPos)
    {
        worldPos = _worldPos;
    }

    public Vector3i ToWorldPos() => worldPos;

    public void SetModified() => Modified++;

    public bool IsUserAccessing() => userAccessing;
}

public class TEFeatureAbs
{
}

/// <summary>A container's slots, the destination of a stash.</summary>
public class TEFeatureStorage : TEFeatureAbs
{
    public readonly ItemStackGrid ItemGrid;

    public TEFeatureStorage(int _slots)
    {
        ItemGrid = new ItemStackGrid(_slots);
    }
}

public class TEFeatureLockable : TEFeatureAbs
{
    public bool locked;

    public bool IsLocked() => locked;
}

public class TileEntityComposite : TileEntity
{
    public bool PlayerPlaced;
    public readonly List<TEFeatureAbs> features = new List<TEFeatureAbs>();

    public TileEntityComposite(Vector3i _worldPos) : base(_worldPos)
    {
    }

    public T GetFeature<T>() where T : TEFeatureAbs
    {
        foreach (TEFeatureAbs f in features)
            if (f is T t)
                return t;
        return null;
    }
}

public class TileEntityWorkstation : TileEntity
{
    public bool IsPlayerPlaced;
    public ItemStack[] input = new ItemStackGrid(3).items;
    public ItemStack[] output = new ItemStackGrid(6).items;

    public TileEntityWorkstation(Vector3i _worldPos) : base(_worldPos)
    {
    }
}

/// <summary>A dew collector.</summary>
public class TileEntityCollector : TileEntity
{
    public ItemStack[] itemsInternal = new ItemStackGrid(3).items;

    public TileEntityCollector(Vector3i _worldPos) : base(_worldPos)
    {
    }
}
