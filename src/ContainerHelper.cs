/*
 * Locates storages around a world position, then reads or removes their items for crafting. Each
 * scan walks the 16-block chunks that cover a box around the center and keeps tile entities whose
 * world position lies within the per-axis radius. It then applies eligibility, access and lock
 * filters. GetNearbySources also adds workstation outputs, dew collectors, vehicles and drones
 * according to the mod config, and orders the result by the configured storage priority. Counting,
 * crafting-item listing and removal all go through GetNearbySources, and the crafting-item list is
 * kept in a short-lived cache guarded by one lock.
 */
using System;
using System.Collections.Generic;

namespace ProxiStack
{
    public static class ContainerHelper
    {
        /// <summary>
        /// Guards every cache field below. GetNearbyCraftingItems checks, rebuilds and stores them
        /// inside one lock block, so the stored center, radius, flag, time and list always come
        /// from the same build.
        /// </summary>
        private static readonly object CraftingItemsCacheLock = new object();
        /// <summary>
        /// Item stacks from the last build. Callers only ever receive copies of this list, never
        /// the list itself.
        /// </summary>
        private static List<ItemStack> CraftingItemsCache = new List<ItemStack>();
        /// <summary>
        /// Center used for the last build. It starts at a sentinel and is replaced by the first
        /// build.
        /// </summary>
        private static Vector3i CraftingItemsCacheCenter = new Vector3i(int.MinValue, int.MinValue, int.MinValue);
        /// <summary>
        /// Sentinel radius. Any call with a non-negative radius differs from it, so
        /// IsCraftingItemsCacheValid fails and the first call always builds.
        /// </summary>
        private static Vector3i CraftingItemsCacheRadius = new Vector3i(-1, -1, -1);
        /// <summary>
        /// Maximum age of a cached list, in seconds, measured with Unity's realtimeSinceStartup.
        /// </summary>
        private const float CraftingItemsCacheSeconds = 0.25f;
        /// <summary>
        /// Lock flag used for the last build. A call with a different flag never reuses the cache.
        /// </summary>
        private static bool CraftingItemsCacheIncludeLocked;
        /// <summary>
        /// Value of realtimeSinceStartup when the cached list was built.
        /// </summary>
        private static float CraftingItemsCacheTime;

        /// <summary>
        /// Returns the storage grid's own items array, not a copy, so writes into it change the
        /// container. Returns null when the storage or its grid is missing.
        /// </summary>
        public static ItemStack[] GetStorageItems(TEFeatureStorage storage)
        {
            if (storage == null)
                return null;

            ItemStackGrid grid = storage.ItemGrid;
            return grid == null ? null : grid.items;
        }

        /// <summary>
        /// Returns a bag's item grid, or null for a null bag. StorageSource.SetModified uses it to
        /// touch vehicle and drone grids.
        /// </summary>
        public static ItemStackGrid GetBagGrid(Bag bag)
        {
            if (bag == null)
                return null;
            return bag.ItemGrid;
        }

        /// <summary>
        /// Null when the bag or its grid is missing. Otherwise this is the grid's own array, like
        /// GetStorageItems.
        /// </summary>
        public static ItemStack[] GetBagItems(Bag bag)
        {
            ItemStackGrid grid = GetBagGrid(bag);
            return grid == null ? null : grid.items;
        }

        /// <summary>
        /// Decides whether a storage may be pulled from. Player-placed containers always qualify,
        /// and other containers qualify only once their grid is player-owned or touched.
        /// </summary>
        public static bool IsEligibleContainer(TileEntityComposite composite, TEFeatureStorage storage)
        {
            if (composite == null || storage == null)
                return false;

            ItemStackGrid grid = storage.ItemGrid;
            // A storage without a grid or item array never qualifies, even when player-placed,
            // because this check comes first.
            if (grid == null || grid.items == null)
                return false;

            if (composite.PlayerPlaced)
                return true;

            return grid.PlayerOwned || grid.Touched;
        }

        /// <summary>
        /// Returns eligible containers within the box around center that no user currently has
        /// open. Lock state is not considered. Uses the same traversal as FindNearbyContainers and
        /// differs only in its warning text.
        /// </summary>
        public static List<ContainerResult> FindNearbyContainersStash(Vector3i center, Vector3i distance)
        {
            List<ContainerResult> results = new List<ContainerResult>();

            try
            {
                World world = GameManager.Instance.World;
                if (world == null || world.ChunkCache == null)
                    return results;

                // The chunk range covers every block from center minus distance to center plus
                // distance. The arithmetic shift rounds toward negative infinity, so for center.x
                // = -5 and distance.x = 10 the blocks -15..5 map to chunks -1..0.
                int minChunkX = (center.x - distance.x) >> 4;
                int maxChunkX = (center.x + distance.x) >> 4;
                int minChunkZ = (center.z - distance.z) >> 4;
                int maxChunkZ = (center.z + distance.z) >> 4;

                for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
                {
                    for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
                    {
                        // Chunks the cache yields as null are skipped, so storages in them are
                        // left out of the result.
                        Chunk chunk = world.ChunkCache.GetChunkSync(chunkX, chunkZ);
                        if (chunk == null)
                            continue;

                        List<TileEntity> tileEntities = chunk.tileEntities?.list;
                        if (tileEntities == null)
                            continue;

                        for (int i = 0; i < tileEntities.Count; i++)
                        {
                            TileEntity te = tileEntities[i];
                            if (te == null)
                                continue;

                            // Chunks are selected on x and z only, so the exact per-block test
                            // below is what applies the y limit and trims the chunk edges.
                            Vector3i pos = te.ToWorldPos();

                            int dx = Math.Abs(pos.x - center.x);
                            int dy = Math.Abs(pos.y - center.y);
                            int dz = Math.Abs(pos.z - center.z);

                            // Inclusive box test per axis: a radius of 5 accepts offsets from -5
                            // to 5.
                            if (dx <= distance.x && dy <= distance.y && dz <= distance.z)
                            {
                                TileEntityComposite composite = te as TileEntityComposite;
                                if (composite == null)
                                    continue;

                                TEFeatureStorage storage = composite.GetFeature<TEFeatureStorage>();
                                if (storage == null)
                                    continue;

                                if (!IsEligibleContainer(composite, storage))
                                    continue;

                                // A container that a user currently has open is left out.
                                if (te.IsUserAccessing())
                                    continue;

                                results.Add(new ContainerResult(composite, storage));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, the containers found so far are still returned.
                Log.Warning($"[ProxiStack] Error scanning containers QS: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Returns eligible containers within the box around center that no user currently has
        /// open, regardless of locks. On error it logs and returns what it had collected.
        /// </summary>
        public static List<ContainerResult> FindNearbyContainers(Vector3i center, Vector3i radius)
        {
            List<ContainerResult> results = new List<ContainerResult>();

            try
            {
                World world = GameManager.Instance.World;
                if (world == null || world.ChunkCache == null)
                    return results;

                int minChunkX = (center.x - radius.x) >> 4;
                int maxChunkX = (center.x + radius.x) >> 4;
                int minChunkZ = (center.z - radius.z) >> 4;
                int maxChunkZ = (center.z + radius.z) >> 4;

                for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
                {
                    for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
                    {
                        Chunk chunk = world.ChunkCache.GetChunkSync(chunkX, chunkZ);
                        if (chunk == null)
                            continue;

                        List<TileEntity> tileEntities = chunk.tileEntities?.list;
                        if (tileEntities == null)
                            continue;

                        for (int i = 0; i < tileEntities.Count; i++)
                        {
                            TileEntity te = tileEntities[i];
                            if (te == null)
                                continue;

                            Vector3i pos = te.ToWorldPos();

                            int dx = Math.Abs(pos.x - center.x);
                            int dy = Math.Abs(pos.y - center.y);
                            int dz = Math.Abs(pos.z - center.z);

                            if (dx <= radius.x && dy <= radius.y && dz <= radius.z)
                            {
                                TileEntityComposite composite = te as TileEntityComposite;
                                if (composite == null)
                                    continue;

                                TEFeatureStorage storage = composite.GetFeature<TEFeatureStorage>();
                                if (storage == null)
                                    continue;

                                if (!IsEligibleContainer(composite, storage))
                                    continue;

                                if (te.IsUserAccessing())
                                    continue;

                                results.Add(new ContainerResult(composite, storage));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Error scanning containers: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Returns flattened item stacks from nearby sources. It reuses the last result when that
        /// result is at most 0.25 s old, used the same radius and lock flag, and was centered
        /// within one block on every axis. For example, moving from (10,5,10) to (11,5,9) reuses
        /// the cache, while (12,5,10) rebuilds it.
        /// </summary>
        public static List<ItemStack> GetNearbyCraftingItems(Vector3i center, Vector3i radius, bool includeLockedContainers)
        {
            lock (CraftingItemsCacheLock)
            {
                if (IsCraftingItemsCacheValid(center, radius, includeLockedContainers))
                    return new List<ItemStack>(CraftingItemsCache);

                // The build runs while the lock is held, so concurrent callers wait for it and
                // then see the new entries.
                CraftingItemsCache = BuildNearbyCraftingItems(center, radius, includeLockedContainers);
                CraftingItemsCacheCenter = center;
                CraftingItemsCacheRadius = radius;
                CraftingItemsCacheIncludeLocked = includeLockedContainers;
                CraftingItemsCacheTime = UnityEngine.Time.realtimeSinceStartup;
                return new List<ItemStack>(CraftingItemsCache);
            }
        }

        /// <summary>
        /// Flattens the non-empty stacks of every source, source by source in priority order and
        /// slot by slot within a source. On an exception, the stacks gathered so far are returned.
        /// </summary>
        private static List<ItemStack> BuildNearbyCraftingItems(Vector3i center, Vector3i radius, bool includeLockedContainers)
        {
            List<ItemStack> items = new List<ItemStack>();

            try
            {
                List<StorageSource> sources = GetNearbySources(center, radius, includeLockedContainers);

                for (int i = 0; i < sources.Count; i++)
                {
                    ItemStack[] stacks = sources[i].Stacks;
                    if (stacks == null)
                        continue;

                    for (int j = 0; j < stacks.Length; j++)
                    {
                        ItemStack stack = stacks[j];
                        if (stack != null && !stack.IsEmpty())
                            items.Add(stack);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Error collecting crafting items: {ex.Message}");
            }

            return items;
        }

        /// <summary>
        /// Puts base items first and nearby stacks after them, dropping null and empty stacks from
        /// both. Equal item types remain separate entries and are not summed. A null baseItems
        /// yields only the nearby stacks.
        /// </summary>
        public static IList<ItemStack> MergeWithNearbyCraftingItems(IList<ItemStack> baseItems, Vector3i center, Vector3i radius, bool includeLockedContainers)
        {
            List<ItemStack> merged = new List<ItemStack>();

            if (baseItems != null)
            {
                for (int i = 0; i < baseItems.Count; i++)
                {
                    ItemStack stack = baseItems[i];
                    if (stack != null && !stack.IsEmpty())
                        merged.Add(stack);
                }
            }

            List<ItemStack> nearby = GetNearbyCraftingItems(center, radius, includeLockedContainers);
            for (int i = 0; i < nearby.Count; i++)
            {
                ItemStack stack = nearby[i];
                if (stack != null && !stack.IsEmpty())
                    merged.Add(stack);
            }

            return merged;
        }

        private static bool IsCraftingItemsCacheValid(Vector3i center, Vector3i radius, bool includeLockedContainers)
        {
            if (CraftingItemsCache == null)
                return false;

            if (CraftingItemsCacheRadius != radius || CraftingItemsCacheIncludeLocked != includeLockedContainers)
                return false;

            // The age test uses a strict greater-than, so a list exactly 0.25 s old is still
            // reused.
            if (UnityEngine.Time.realtimeSinceStartup - CraftingItemsCacheTime > CraftingItemsCacheSeconds)
                return false;

            // A drift of exactly one block on an axis still passes, while a drift of two fails.
            if (Math.Abs(CraftingItemsCacheCenter.x - center.x) > 1)
                return false;
            if (Math.Abs(CraftingItemsCacheCenter.y - center.y) > 1)
                return false;
            if (Math.Abs(CraftingItemsCacheCenter.z - center.z) > 1)
                return false;

            return true;
        }

        /// <summary>
        /// Sums the counts of stacks whose item type matches, across all nearby sources. It reads
        /// fresh through GetNearbySources rather than the crafting cache, and compares only the
        /// type, so other ItemValue fields are ignored. Errors are logged and the partial sum is
        /// returned.
        /// </summary>
        public static int GetNearbyItemCount(Vector3i center, Vector3i radius, bool includeLocked, ItemValue item)
        {
            int count = 0;

            try
            {
                List<StorageSource> sources = GetNearbySources(center, radius, includeLocked);

                for (int i = 0; i < sources.Count; i++)
                {
                    ItemStack[] stacks = sources[i].Stacks;
                    if (stacks == null)
                        continue;

                    for (int j = 0; j < stacks.Length; j++)
                    {
                        ItemStack stack = stacks[j];
                        if (stack == null || stack.IsEmpty() || stack.itemValue == null)
                            continue;
                        if (stack.itemValue.type != item.type)
                            continue;
                        count += stack.count;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] GetNearbyItemCount error: {ex.Message}");
            }

            return count;
        }

        /// <summary>
        /// Takes up to count items of the given type from nearby sources: sources in priority
        /// order, slots in array order. Returns how many were taken, which is less than count when
        /// too few exist. Each touched stack adds one entry to removedItems, holding a cloned
        /// ItemValue and the amount taken.
        /// </summary>
        public static int RemoveNearbyItems(Vector3i center, Vector3i radius, bool includeLocked, ItemValue item, int count, IList<ItemStack> removedItems = null)
        {
            int removed = 0;

            try
            {
                List<StorageSource> sources = GetNearbySources(center, radius, includeLocked);

                // The outer and inner loops both stop as soon as the requested amount is reached,
                // so later sources and slots are left untouched.
                for (int i = 0; i < sources.Count && removed < count; i++)
                {
                    StorageSource source = sources[i];
                    ItemStack[] stacks = source.Stacks;
                    if (stacks == null)
                        continue;

                    bool sourceModified = false;

                    for (int j = 0; j < stacks.Length && removed < count; j++)
                    {
                        ItemStack stack = stacks[j];
                        if (stack == null || stack.IsEmpty() || stack.itemValue == null)
                            continue;
                        if (stack.itemValue.type != item.type)
                            continue;

                        // Takes the smaller of the amount still needed and the stack size. For
                        // count 10 and stacks of 4 then 8, the first gives 4 and is emptied; the
                        // second gives 6 and keeps 2.
                        int toRemove = Math.Min(count - removed, stack.count);
                        if (removedItems != null)
                            removedItems.Add(new ItemStack(stack.itemValue.Clone(), toRemove));
                        stack.count -= toRemove;
                        removed += toRemove;

                        // A drained slot is replaced with ItemStack.Empty in the storage's own
                        // array, which clears it in the container.
                        if (stack.count <= 0)
                            stacks[j] = ItemStack.Empty;

                        sourceModified = true;
                    }

                    // The source is flagged once, after all of its slots are processed. For
                    // workstations this also refreshes an open output window through
                    // StorageSource.SetModified.
                    if (sourceModified)
                    {
                        source.SetModified();
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception, the amount removed before the failure is returned.
                Log.Warning($"[ProxiStack] RemoveNearbyItems error: {ex.Message}");
            }

            return removed;
        }

        /// <summary>
        /// Returns the storage at one position when the tile entity there is a composite with
        /// storage that no user has open. Unlike the scans, it skips the eligibility and lock
        /// checks. Every other outcome, including exceptions, gives a ContainerResult of two nulls.
        /// </summary>
        public static ContainerResult GetLootableAtPosition(Vector3i position)
        {
            try
            {
                World world = GameManager.Instance.World;
                if (world == null)
                    return new ContainerResult(null, null);

                TileEntityComposite composite = world.GetTileEntity(position) as TileEntityComposite;
                if (composite == null)
                    return new ContainerResult(null, null);

                TEFeatureStorage storage = composite.GetFeature<TEFeatureStorage>();
                if (storage == null)
                    return new ContainerResult(null, null);

                if (composite.IsUserAccessing())
                    return new ContainerResult(null, null);

                return new ContainerResult(composite, storage);
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Error at {position}: {ex.Message}");
                return new ContainerResult(null, null);
            }
        }

        /// <summary>
        /// Redraws the output slots of whatever open window shows this workstation. It tries three
        /// lookups in turn and stops at the first match: the window group tracked by Patches, then
        /// a showing workstation window group, then the XUi's current output grid.
        /// </summary>
        public static void RefreshOpenWorkstationOutputGrid(TileEntityWorkstation workstation)
        {
            try
            {
                if (workstation == null)
                    return;

                // The tracked window group is used only when its data is bound to this exact
                // workstation instance.
                XUiC_WorkstationWindowGroup cached = Patches.ActiveStationWindow;
                if (cached != null
                    && cached.WorkstationData != null
                    && cached.WorkstationData.TileEntity == workstation)
                {
                    RefreshWorkstationOutputGrid(cached);
                    return;
                }

                LocalPlayerUI ui = LocalPlayerUI.primaryUI;
                if (ui == null)
                    return;

                XUi xui = ui.xui;
                if (xui == null)
                    return;

                // Only window groups that are workstation groups, currently showing and bound to
                // this workstation qualify, and only the first is refreshed.
                List<XUiC_CraftingWindowGroup> windows = xui.GetChildrenByType<XUiC_CraftingWindowGroup>();
                if (windows != null)
                {
                    for (int i = 0; i < windows.Count; i++)
                    {
                        XUiC_WorkstationWindowGroup ws = windows[i] as XUiC_WorkstationWindowGroup;
                        if (ws == null)
                            continue;

                        if (ws.WindowGroup == null || !ws.WindowGroup.isShowing)
                            continue;

                        if (ws.WorkstationData == null || ws.WorkstationData.TileEntity != workstation)
                            continue;

                        RefreshWorkstationOutputGrid(ws);
                        return;
                    }
                }

                // Last fallback: only this grid is reloaded and marked dirty, without marking the
                // rest of a window group dirty.
                XUiC_WorkstationOutputGrid grid = xui.CurrentWorkstationOutputGrid;
                if (grid == null)
                    return;

                XUiM_Workstation data = grid.WorkstationData;
                if (data == null || data.TileEntity != workstation)
                    return;

                grid.SetSlots(data.GetOutputStacks());
                grid.IsDirty = true;
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Refresh workstation output grid: {ex.Message}");
            }
        }

        /// <summary>
        /// Reloads the output window's slots from the workstation data's output stacks. It then
        /// marks that window and every child of the group dirty so the UI redraws. Returns
        /// unchanged when the group, its data or its output window is null.
        /// </summary>
        public static void RefreshWorkstationOutputGrid(XUiC_WorkstationWindowGroup wsGroup)
        {
            try
            {
                if (wsGroup == null || wsGroup.WorkstationData == null)
                    return;

                if (wsGroup.outputWindow == null)
                    return;

                wsGroup.outputWindow.SetSlots(wsGroup.WorkstationData.GetOutputStacks());
                wsGroup.outputWindow.IsDirty = true;
                wsGroup.SetAllChildrenDirty();
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Refresh workstation output grid (Fenster): {ex.Message}");
            }
        }

        /// <summary>
        /// Collects every storage within the box around center and sorts it by the configured
        /// StoragePriority. Eligible composite containers come in unless locked and includeLocked
        /// is false. Workstation outputs, dew collectors, vehicles and drones come in only when
        /// enabled in the config.
        /// </summary>
        public static List<StorageSource> GetNearbySources(Vector3i center, Vector3i radius, bool includeLocked)
        {
            List<StorageSource> sources = new List<StorageSource>();

            try
            {
                World world = GameManager.Instance.World;
                if (world == null || world.ChunkCache == null)
                    return sources;

                int minChunkX = (center.x - radius.x) >> 4;
                int maxChunkX = (center.x + radius.x) >> 4;
                int minChunkZ = (center.z - radius.z) >> 4;
                int maxChunkZ = (center.z + radius.z) >> 4;

                // Without a loaded config the list stays empty, not even plain containers are
                // returned.
                ProxiStackConfig cfg = ProxiStackMod.Instance?.Config;
                if (cfg == null)
                    return sources;

                for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
                {
                    for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++)
                    {
                        Chunk chunk = world.ChunkCache.GetChunkSync(chunkX, chunkZ);
                        if (chunk == null)
                            continue;

                        List<TileEntity> tileEntities = chunk.tileEntities?.list;
                        if (tileEntities == null)
                            continue;

                        for (int i = 0; i < tileEntities.Count; i++)
                        {
                            TileEntity te = tileEntities[i];
                            if (te == null)
                                continue;

                            Vector3i pos = te.ToWorldPos();

                            int dx = Math.Abs(pos.x - center.x);
                            int dy = Math.Abs(pos.y - center.y);
                            int dz = Math.Abs(pos.z - center.z);

                            if (dx <= radius.x && dy <= radius.y && dz <= radius.z)
                            {
                                TileEntityComposite composite = te as TileEntityComposite;
                                if (composite != null)
                                {
                                    TEFeatureStorage storage = composite.GetFeature<TEFeatureStorage>();
                                    if (storage == null)
                                        continue;

                                    // A container without a lockable feature counts as unlocked.
                                    if (!includeLocked)
                                    {
                                        TEFeatureLockable lockable = composite.GetFeature<TEFeatureLockable>();
                                        if (lockable != null && lockable.IsLocked())
                                            continue;
                                    }

                                    ItemStack[] items = GetStorageItems(storage);
                                    if (items == null)
                                        continue;

                                    if (!IsEligibleContainer(composite, storage))
                                        continue;

                                    sources.Add(new StorageSource
                                    {
                                        Type = StorageType.Container,
                                        Stacks = items,
                                        TileEntity = composite
                                    });
                                }
                                else
                                {
                                    // A workstation is used only when it is player-placed and has
                                    // an output array. The continue keeps it from also being
                                    // tested as a dew collector.
                                    if (cfg.PullFromWorkstationOutputs && te is TileEntityWorkstation workstation)
                                    {
                                        if (!workstation.IsPlayerPlaced)
                                            continue;
                                        if (workstation.output == null)
                                            continue;
                                        sources.Add(new StorageSource
                                        {
                                            Type = StorageType.Workstation,
                                            Stacks = workstation.output,
                                            TileEntity = workstation
                                        });
                                        continue;
                                    }

                                    // Dew collectors need only the config switch and an item
                                    // array; there is no player-placed check.
                                    if (cfg.PullFromDewCollectors && te is TileEntityCollector dewCollector)
                                    {
                                        if (dewCollector.itemsInternal == null)
                                            continue;

                                        sources.Add(new StorageSource
                                        {
                                            Type = StorageType.DewCollector,
                                            Stacks = dewCollector.itemsInternal,
                                            TileEntity = dewCollector
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // Entity-backed bags (vehicles + drones). Only considered for matching entity classes per config.
                EntityPlayerLocal localPlayer = GameManager.Instance != null ? GameManager.Instance.World?.GetPrimaryPlayer() : null;
                // Entities are scanned only while a primary player exists. The player's own
                // position is not used, and the same center and radius apply.
                if (localPlayer != null)
                {
                    for (int i = 0; i < world.Entities.list.Count; i++)
                    {
                        Entity ent = world.Entities.list[i];
                        if (ent == null)
                            continue;

                        bool isVehicle = ent is EntityVehicle;
                        bool isDrone = ent is EntityDrone;
                        // Skips any entity that is not a vehicle with vehicles enabled or a drone
                        // with drones enabled.
                        if (!(isVehicle && cfg.PullFromVehicles) && !(isDrone && cfg.PullFromDrones))
                            continue;

                        UnityEngine.Vector3 p = ent.position;
                        // The int cast truncates toward zero, so 3.7 becomes 3 and -3.7 becomes
                        // -3. For negative coordinates this is one block nearer zero than rounding
                        // down.
                        int dx = Math.Abs((int)p.x - center.x);
                        int dy = Math.Abs((int)p.y - center.y);
                        int dz = Math.Abs((int)p.z - center.z);
                        if (dx > radius.x || dy > radius.y || dz > radius.z)
                            continue;

                        ItemStack[] items = GetBagItems(ent.bag);
                        if (items == null)
                            continue;

                        sources.Add(new StorageSource
                        {
                            Type = isVehicle ? StorageType.Vehicle : StorageType.Drone,
                            Stacks = items,
                            Entity = ent
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[ProxiStack] Error collecting nearby sources: {ex.Message}");
            }

            // Sorting also runs after a caught exception, so sources gathered before the failure
            // are still ordered.
            Dictionary<StorageType, int> priorityIndex = new Dictionary<StorageType, int>();
            var priority = ProxiStackMod.Instance?.Config?.StoragePriority;
            if (priority != null)
                for (int i = 0; i < priority.Count; i++)
                    priorityIndex[priority[i]] = i;
            sources.Sort((a, b) =>
            {
                // Types missing from the priority list, or every type when there is no list, rank
                // int.MaxValue and sort after all listed ones.
                int ia = priorityIndex.TryGetValue(a.Type, out int v) ? v : int.MaxValue;
                int ib = priorityIndex.TryGetValue(b.Type, out int v2) ? v2 : int.MaxValue;
                // List.Sort is not stable, so sources of equal rank may not keep their scan order.
                return ia.CompareTo(ib);
            });
            return sources;
        }
    }
}
