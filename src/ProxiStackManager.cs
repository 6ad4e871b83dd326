/*
 * Moves items between the local player's backpack and nearby lootable containers. Stash pushes
 * backpack items into containers, and restock tops up partial backpack stacks from them. DoStash
 * and DoRestock send a NetPackageProxiStack to the server when running as a multiplayer client;
 * single player and the server run the Perform*Local methods, which search around the player. The
 * Perform*Client methods take a center and offsets naming the containers to use. InitializeUI must
 * run first, because the stash and restock methods return early while the captured Backpack is
 * null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ProxiStack
{
    public static class ProxiStackManager
    {
        public static XUiC_BackpackWindow BackpackWindow { get; private set; }
        public static XUiC_Backpack Backpack { get; private set; }
        public static XUiC_ContainerStandardControls ContainerControls { get; private set; }

        /// <summary>
        /// Last click time per action type, read and overwritten by GetMoveKind. Stash calls use
        /// index 0.
        /// </summary>
        private static float[] lastClickTimes = new float[2];

        public static void InitializeUI(XUiC_BackpackWindow window)
        {
            try
            {
                BackpackWindow = window;
                ContainerControls = window.GetChildByType<XUiC_ContainerStandardControls>();
                Backpack = BackpackWindow?.backpackGrid;
                // Resetting to zero means the next stash compares against time zero, so after the
                // first two seconds of unscaled time it yields FillOnly.
                lastClickTimes[0] = 0f;
                lastClickTimes[1] = 0f;
                Log.Out("[ProxiStack] Stash UI initialized");
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] UI init error: {ex.Message}"); }
        }

        /// <summary>
        /// Searches the backpack window first, then the container controls. Returns null if neither
        /// has the id or InitializeUI has not run.
        /// </summary>
        public static XUiController FindButton(string id)
        {
            XUiController result = BackpackWindow?.GetChildById(id);
            if (result != null) return result;
            return ContainerControls?.GetChildById(id);
        }

        /// <summary>
        /// True only when a window is available and it reports a move destination inventory. Any
        /// exception is treated as no destination.
        /// </summary>
        public static bool HasMoveDestinationOpen(XUiC_BackpackWindow backpackWindow = null)
        {
            try
            {
                XUiC_BackpackWindow window = backpackWindow ?? BackpackWindow;
                return window != null && window.TryGetMoveDestinationInventory(out _);
            }
            catch { return false; }
        }

        /// <summary>
        /// Records the current time on every call, so each click is compared with the previous one.
        /// Example: clicks at 10.0 and 11.5 differ by 1.5, which is under 2, giving FillAndCreate;
        /// a third click at 14.0 differs by 2.5, giving FillOnly. Unscaled time keeps the window
        /// independent of time scale.
        /// </summary>
        private static XUiM_LootContainer.EItemMoveKind GetMoveKind(int typeIndex)
        {
            float time = Time.unscaledTime;
            float lastClickTime = lastClickTimes[typeIndex];
            lastClickTimes[typeIndex] = time;
            return (time - lastClickTime < 2f) ? XUiM_LootContainer.EItemMoveKind.FillAndCreate : XUiM_LootContainer.EItemMoveKind.FillOnly;
        }

        // ---------------------------------------------------------------
        // STASH
        // ---------------------------------------------------------------
        public static void DoStash()
        {
            try
            {
                // Stash does nothing while the backpack window has a move destination open.
                if (HasMoveDestinationOpen()) return;

                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                // Only a connection that is neither single player nor server sends the request;
                // single player and the host stash locally.
                if (!cm.IsSinglePlayer && !cm.IsServer)
                {
                    var pkg = NetPackageManager.GetPackage<NetPackageProxiStack>().Setup(
                        GameManager.Instance.World.GetPrimaryPlayerId(),
                        ProxiStackType.Stash);
                    cm.SendToServer(pkg, false);
                }
                else
                {
                    PerformStashLocal();
                }
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] DoStash: {ex.Message}"); }
        }

        public static void PerformStashLocal()
        {
            try
            {
                if (Backpack == null || BackpackWindow == null) return;
                // The click time is taken before the player check, so a call that returns early
                // still counts as a click.
                var moveKind   = GetMoveKind(0);
                var primary    = GameManager.Instance.World.GetPrimaryPlayer();
                if (primary == null) return;

                var config     = ProxiStackMod.Instance.Config;

                // Local function that searches containers within config.StashDistance of the given
                // center, rounded to a block position. It is called once, with the player's
                // position.
                void RunStash(Vector3 detectionCenter)
                {
                    var found = ContainerHelper.FindNearbyContainersStash(
                        new Vector3i(detectionCenter), config.StashDistance);
                    foreach (var container in found)
                    {
                        var inventory = container.Storage;
                        if (inventory == null) continue;
                        // Starts at backpack index 0. Without container controls, an empty
                        // PackedBoolArray is passed, so no slot is treated as locked, and the
                        // start-bottom-right option defaults to false.
                        XUiM_LootContainer.StashItems(
                            BackpackWindow, Backpack, inventory, 0,
                            ContainerControls?.LockedSlots ?? new PackedBoolArray(0), moveKind,
                            ContainerControls?.MoveStartBottomRight ?? false);
                        // Every container with storage is marked modified, whether or not any item
                        // moved into it.
                        container.TileEntity.SetModified();
                    }
                }

                RunStash(primary.position);
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] Stash local error: {ex.Message}"); }
        }

        /// <summary>
        /// Each target position is center plus an offset. Offsets that resolve to no tile entity or
        /// no storage are skipped.
        /// </summary>
        public static void PerformStashClient(Vector3i center, IEnumerable<Vector3i> offsets)
        {
            try
            {
                // Unlike PerformStashLocal, this also refuses to run while a move destination is
                // open.
                if (Backpack == null || HasMoveDestinationOpen()) return;
                var moveKind = GetMoveKind(0);

                foreach (var offset in offsets)
                {
                    var container = ContainerHelper.GetLootableAtPosition(center + offset);
                    if (container.TileEntity == null || container.Storage == null) continue;
                    XUiM_LootContainer.StashItems(
                        BackpackWindow, Backpack, container.Storage, 0,
                        ContainerControls?.LockedSlots ?? new PackedBoolArray(0), moveKind,
                        ContainerControls?.MoveStartBottomRight ?? false);
                    container.TileEntity.SetModified();
                }
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] Stash client error: {ex.Message}"); }
        }

        // ---------------------------------------------------------------
        // RESTOCK
        // ---------------------------------------------------------------
        public static void DoRestock()
        {
            try
            {
                if (HasMoveDestinationOpen()) return;

                ConnectionManager cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
                if (!cm.IsSinglePlayer && !cm.IsServer)
                {
                    var pkg = NetPackageManager.GetPackage<NetPackageProxiStack>().Setup(
                        GameManager.Instance.World.GetPrimaryPlayerId(),
                        ProxiStackType.Restock);
                    cm.SendToServer(pkg, false);
                }
                else
                {
                    PerformRestockLocal();
                }
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] DoRestock: {ex.Message}"); }
        }

        public static void PerformRestockLocal()
        {
            try
            {
                if (Backpack == null || BackpackWindow == null) return;
                var primary    = GameManager.Instance.World.GetPrimaryPlayer();
                if (primary == null) return;

                var config     = ProxiStackMod.Instance.Config;

                void RunRestock(Vector3 detectionCenter, Bag bag)
                {
                    var found = ContainerHelper.FindNearbyContainersStash(
                        new Vector3i(detectionCenter), config.StashDistance);
                    foreach (var container in found)
                    {
                        // Restock marks a container modified only when at least one item was taken
                        // from it.
                        if (FillExistingBackpackStacks(bag, container.Items))
                            container.TileEntity.SetModified();
                    }
                }

                RunRestock(primary.position, primary.bag);
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] Restock local error: {ex.Message}"); }
        }

        public static void PerformRestockClient(Vector3i center, IEnumerable<Vector3i> offsets)
        {
            try
            {
                if (Backpack == null || HasMoveDestinationOpen()) return;
                var primary    = GameManager.Instance.World.GetPrimaryPlayer();
                if (primary == null) return;

                foreach (var offset in offsets)
                {
                    var container = ContainerHelper.GetLootableAtPosition(center + offset);
                    if (container.TileEntity == null || container.Storage == null) continue;
                    // Transfers go from the container's Items into the player's bag, using the
                    // same stack-filling rule as the local path.
                    if (FillExistingBackpackStacks(primary.bag, container.Items))
                        container.TileEntity.SetModified();
                }
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] Restock client error: {ex.Message}"); }
        }

        // Core restock logic: top up existing backpack partial stacks from source items.
        private static bool FillExistingBackpackStacks(Bag bag, ItemStack[] sourceStacks)
        {
            // Tops up only slots that already hold items. Empty backpack slots are skipped, so
            // restock never creates new stacks. Returns false for a null bag, null or empty
            // sources, or an empty bag.
            if (bag == null || sourceStacks == null || sourceStacks.Length == 0) return false;
            ItemStack[] bagItems = ContainerHelper.GetBagItems(bag);
            if (bagItems == null || bagItems.Length == 0) return false;

            bool anyTransferred = false;
            // Each backpack slot scans every source stack, so a single slot can be filled from
            // several containers' stacks in turn.
            for (int backpackIndex = 0; backpackIndex < bagItems.Length; backpackIndex++)
            {
                ItemStack backpackStack = bagItems[backpackIndex];
                if (backpackStack == null || backpackStack.IsEmpty() || backpackStack.itemValue == null)
                    continue;

                bool modifiedBackpackStack = false;
                for (int sourceIndex = 0; sourceIndex < sourceStacks.Length; sourceIndex++)
                {
                    ItemStack sourceStack = sourceStacks[sourceIndex];
                    if (sourceStack == null || sourceStack.IsEmpty() || sourceStack.itemValue == null)
                        continue;

                    // Only stacks whose item values can merge are considered.
                    if (!backpackStack.itemValue.EqualsForMerging(sourceStack.itemValue))
                        continue;

                    // StackTransferCount gives how many of the source fit into the backpack stack.
                    // Example: a backpack stack of 40 and a source of 25 with a count of 25 become
                    // 65 and 0.
                    int amountToTransfer = backpackStack.StackTransferCount(sourceStack);
                    // A full backpack stack gives zero or less, and that source is left untouched.
                    if (amountToTransfer <= 0) continue;

                    backpackStack.count += amountToTransfer;
                    sourceStack.count -= amountToTransfer;
                    // A drained source is replaced with ItemStack.Empty in the array itself, so
                    // later backpack slots skip it.
                    if (sourceStack.count <= 0)
                        sourceStacks[sourceIndex] = ItemStack.Empty;

                    modifiedBackpackStack = true;
                    anyTransferred = true;
                }

                // The changed stack is written back with SetSlot, once per modified slot, after
                // all sources have been scanned.
                if (modifiedBackpackStack)
                    bag.SetSlot(backpackIndex, backpackStack);
            }
            return anyTransferred;
        }

        // ---------------------------------------------------------------
        // SLOT LOCK
        // ---------------------------------------------------------------
        public static void ToggleSlotLock(XUiC_ItemStack itemStack)
        {
            try
            {
                if (itemStack == null) return;
                // Flips the slot's user lock. The window then updates locked slots for
                // ContainerControls, whose LockedSlots value is what stash passes to StashItems.
                itemStack.UserLockedSlot = !itemStack.UserLockedSlot;
                BackpackWindow?.UpdateLockedSlots(ContainerControls);
                itemStack.xui?.PlayMenuClickSound();
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] ToggleSlotLock: {ex.Message}"); }
        }

        /// <summary>
        /// Applies the configured lock icon color to each backpack slot's iconSlotLock sprite, and
        /// shows or hides btnToggleLockMode according to config.LockModeIconVisible. Slots without
        /// that sprite are skipped.
        /// </summary>
        public static void UpdateLockedSlotUI()
        {
            try
            {
                if (Backpack == null) return;
                var config = ProxiStackMod.Instance.Config;
                foreach (XUiController child in Backpack.GetItemStackControllers())
                {
                    var lockIcon = child.GetChildById("iconSlotLock")?.ViewComponent as XUiV_Sprite;
                    if (lockIcon != null) lockIcon.Color = config.LockIconColor;
                }
                if (ContainerControls != null)
                {
                    var btn = ContainerControls.GetChildById("btnToggleLockMode")?.ViewComponent;
                    if (btn != null) btn.IsVisible = config.LockModeIconVisible;
                }
            }
            catch (Exception ex) { Log.Warning($"[ProxiStack] UpdateLockedSlotUI: {ex.Message}"); }
        }
    }
}
