/*
 * Patches the game through Harmony so that the player's actions can draw on items stored in
 * containers within config.CraftingDistance of the player, using ContainerHelper to count and
 * remove those items. Count and has-item queries are raised by the nearby total. Removal calls top
 * up whatever the game could not take from the player with items pulled from containers. Two
 * transpilers splice container stock into the item lists that crafting checks read. Repair,
 * upgrade and refuel patches set ActionState flags in prefixes and clear them in postfixes, and
 * the DecItem and Bag.GetItemCount postfixes read those flags to pick which config switch applies.
 * Other patches add backpack buttons, hotkeys and slot locks, reload and paint ammo from
 * containers, challenge progress, and the network package id lookup.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;
using UnityEngine;
using System.Linq;
 
namespace ProxiStack
{
    internal static partial class Patches
    {
        /// <summary>
        /// Workstation window whose craft entry is being activated. The OnActivated prefix below
        /// fills it, and the matching postfix reads it and resets it to null in a finally block, so
        /// here it holds a value only for the span of one OnActivated call.
        /// </summary>
        internal static XUiC_WorkstationWindowGroup ActiveStationWindow;
 
        /// <summary>
        /// Reflection cache for MaxCountOf. The companion flag records that the lookup has already
        /// run, so a missing field stays null and is not searched for again on later calls.
        /// </summary>
        private static FieldInfo _maxCountField;
        private static bool _maxCountFieldResolved = false;

        /// <summary>
        /// The objective's MaxCount, read through a field looked up once; without the field there
        /// is no cap.
        /// </summary>
        internal static int MaxCountOf(Challenges.BaseChallengeObjective objective)
        {
            if (!_maxCountFieldResolved)
            {
                _maxCountField = typeof(Challenges.BaseChallengeObjective).GetField("MaxCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _maxCountFieldResolved = true;
            }
            // The field value is unboxed straight to int. With no field the cap is int.MaxValue,
            // so Math.Min(Current + nearby, cap) in the challenge patch reduces to the plain sum.
            // With MaxCount 8, Current 3 and 10 nearby the result is 8.
            return _maxCountField != null ? (int)_maxCountField.GetValue(objective) : int.MaxValue;
        }

        private static bool IsModSafeForMultiplayer()
        {
            return true;
        }

        /// <summary>Findet den EntityPlayer, dem eine bestimmte Bag-Instanz gehoert.</summary>
        private static EntityAlive GetPlayerByBag(Bag bag)
        {
            if (bag == null) return null;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null) return null;
            // Linear scan of the world's player list, comparing by reference, where the first
            // player whose bag is this exact instance wins. A null bag, a missing GameManager or
            // World, or a bag that belongs to no listed player all give null, and the bag patches
            // then leave the game's result unchanged.
            for (int i = 0; i < w.Players.list.Count; i++)
            {
                EntityAlive p = w.Players.list[i];
                if (p != null && p.bag == bag) return p;
            }
            return null;
        }

        /// <summary>Findet den EntityPlayer, dem ein bestimmtes Inventory gehoert.</summary>
        private static EntityAlive GetPlayerByInventory(Inventory inventory)
        {
            if (inventory == null) return null;
            World w = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (w == null) return null;
            // Same reference scan as GetPlayerByBag, matched on the inventory object instead of
            // the bag.
            for (int i = 0; i < w.Players.list.Count; i++)
            {
                EntityAlive p = w.Players.list[i];
                if (p != null && p.inventory == inventory) return p;
            }
            return null;
        }

        /// <summary>Sichere Zaehlung in einer ItemStack-Liste (null-/empty-tolerant).</summary>
        private static int GetItemStackCount(IList<ItemStack> _itemStack, ItemValue _itemValue)
        {
            if (_itemStack == null) return 0;
            int total = 0;
            // Sums count over stacks that are non-null and not empty, have an item value, and
            // merge-match _itemValue. A null list yields 0. For stacks of 5 and 7 of the same item
            // plus one empty slot the result is 12.
            for (int i = 0; i < _itemStack.Count; i++)
            {
                ItemStack s = _itemStack[i];
                if (s == null || s.IsEmpty()) continue;
                if (s.itemValue == null) continue;
                if (!s.itemValue.EqualsForMerging(_itemValue)) continue;
                total += s.count;
            }
            return total;
        }

        /// <summary>
        /// Shared flags that tell the DecItem and Bag.GetItemCount postfixes which action is
        /// consuming items. Each is a plain static bool: a patch prefix sets it to true and the
        /// matching postfix sets it to false, whatever it held before that prefix ran.
        /// </summary>
        public static class ActionState
        {
            public static bool IsRepairActive = false;
            public static bool IsUpgradeActive = false;
            public static bool IsVehicleRefuelActive = false;
        }

 
        // ═════════════════════════════════════════════════════
        // 🎮 BackpackWindow.Init — Button-Events + Slot-Click
        // ═════════════════════════════════════════════════════
 
        [HarmonyPatch(typeof(XUiC_BackpackWindow), "Init")]
        private class Patch_Backpack_Init
        {
            /// <summary>
            /// Runs after the backpack window's Init. It builds the buttons through
            /// ProxiStackManager, wires the stash and restock buttons to the same DoStash and
            /// DoRestock calls the hotkeys use, and hooks every backpack slot for the lock click.
            /// Any exception is logged as a warning, so the window's own Init result stands.
            /// </summary>
            public static void Postfix(XUiC_BackpackWindow __instance)
            {
                try
                {
                    // UI aufbauen: Buttons erstellen
                    ProxiStackManager.InitializeUI(__instance);
 
                    // ── Button-Events direkt hier registrieren ──
                    var stashCtrl = ProxiStackManager.FindButton("btnMoveStash");
                    if (stashCtrl != null)
                    {
                        // Handlers are attached with +=, so each Init run adds one more
                        // subscription to the control that FindButton returns.
                        stashCtrl.OnPress += (sender, mouseBtn) =>
                        {
                            ProxiStackManager.DoStash();
                        };
                    }
 
                    var restockCtrl = ProxiStackManager.FindButton("btnMoveRestock");
                    if (restockCtrl != null)
                    {
                        restockCtrl.OnPress += (sender, mouseBtn) =>
                        {
                            ProxiStackManager.DoRestock();
                        };
                    }
 
                    // ── Lock-Slot-Click — Klick mit gehaltener Modifier-Taste sperrt den Slot ──
                    ProxiStackConfig config = ProxiStackMod.Instance.Config;
                    // Backpack can be null here. The ?. then leaves stacks null and the slot hooks
                    // are skipped, while the buttons stay wired.
                    var stacks = ProxiStackManager.Backpack?.GetItemStackControllers();
                    if (stacks != null)
                    {
                        for (int i = 0; i < stacks.Length; i++)
                        {
                            // The lambda captures the config object read above. A later
                            // replacement of ProxiStackMod.Instance.Config is not seen by these
                            // handlers, but changes to that object's fields are. The slot lock
                            // toggles only on a press made while the modifier key is held.
                            stacks[i].OnPress += (sender, btn) =>
                            {
                                // Slot-Lock nur wenn Feature AKTIV + korrekter Modifier-Key gehalten
                                if (!config.EnableForLock) return;
                                // Only the first LockHotkeys entry counts as the modifier, and a
                                // null or empty array falls back to LeftAlt. Input.GetKey checks
                                // that the key is held, not that it went down this frame.
                                KeyCode mod = KeyCode.LeftAlt; 
                                if (config.LockHotkeys != null && config.LockHotkeys.Length > 0) mod = config.LockHotkeys[0];
                                if (!Input.GetKey(mod)) return;
                                ProxiStackManager.ToggleSlotLock(sender as XUiC_ItemStack);
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Init patch: {ex.Message}");
                }
            }
        }
 
        // ═════════════════════════════════════════════════════
        // 🔄 BackpackWindow.OnOpen — Lock-UI erneuern
        // ═════════════════════════════════════════════════════
 
        [HarmonyPatch(typeof(XUiC_BackpackWindow), "OnOpen")]
        private class Patch_Backpack_OnOpen
        {
            /// <summary>
            /// Refreshes the locked-slot display each time the backpack window opens, after the
            /// game's own OnOpen has run.
            /// </summary>
            public static void Postfix()
            {
                ProxiStackManager.UpdateLockedSlotUI();
            }
        }
 
        // ═════════════════════════════════════════════════════
        // ⌨️ Hotkeys — GameManager.UpdateTick Postfix
        // ═════════════════════════════════════════════════════
        // Hotkeys lokal erkennen → DoStash/DoRestock.
 
        [HarmonyPatch(typeof(GameManager), "UpdateTick")]
        private class Patch_Hotkeys
        {
            /// <summary>
            /// Treats the array as a chord: every key except the last must be held (GetKey), and
            /// the last must go down on this very frame (GetKeyDown). For {LeftControl, S} it is
            /// true only on the frame S is pressed while Control is down, so holding both keys does
            /// not repeat the action. A one-key array needs only GetKeyDown, and a null or empty
            /// array never fires.
            /// </summary>
            static bool IsHotkeyPressed(KeyCode[] keys)
            {
                if (keys == null || keys.Length == 0) return false;
                for (int i = 0; i < keys.Length; i++)
                {
                    if (i == keys.Length - 1)
                    {
                        if (!Input.GetKeyDown(keys[i])) return false;
                    }
                    else
                    {
                        if (!Input.GetKey(keys[i])) return false;
                    }
                }
                return true;
            }
 
            /// <summary>
            /// Runs after every GameManager.UpdateTick and polls Unity input directly, so the
            /// hotkeys do not depend on the backpack window being open. A null mod instance or
            /// config makes it return at once.
            /// </summary>
            public static void Postfix()
            {
                try
                {
                    ProxiStackConfig c = ProxiStackMod.Instance?.Config;
                    if (c == null) return;

                    // Stash and restock are checked independently. If both chords complete on the
                    // same tick, both actions run, stash first. Each action that fires also plays
                    // the standard button click.
                    if (c.EnableForStash && IsHotkeyPressed(c.StashHotkeys))
                    {
                        ProxiStackManager.DoStash();
                        Audio.Manager.PlayButtonClick();
                    }
 
                    if (c.EnableForRestock && IsHotkeyPressed(c.RestockHotkeys))
                    {
                        ProxiStackManager.DoRestock();
                        Audio.Manager.PlayButtonClick();
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Hotkey patch: {ex.Message}");
                }
            }
        }
 
        // ═════════════════════════════════════════════════════
        // 🔒 ItemStack.updateBorderColor — Wunsch-Rahmenfarbe
        // ═════════════════════════════════════════════════════
 
        [HarmonyPatch(typeof(XUiC_ItemStack), "updateBorderColor")]
        private class Patch_LockBorder
        {
            [HarmonyPostfix]
            public static void Postfix(XUiC_ItemStack __instance)
            {
                try
                {
                    // Only user-locked slots are touched. Other slots keep whatever colour the
                    // game's updateBorderColor picked.
                    if (__instance.UserLockedSlot)
                    {
                        var config = ProxiStackMod.Instance.Config;
                        // Wunschfarbe NUR wenn User-Rahmen konfiguriert ist (alpha > 0)
                        if (config.LockBorderColor.a > 0)
                        {
                            // Because this runs after the original, the assignment overrides the
                            // border colour the game chose during this update.
                            __instance.selectionBorderColor = config.LockBorderColor;
                        }
                        // Sonst: Standardfarbe des Spiels behalten
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Border patch: {ex.Message}");
                }
            }
        }

        // ═════════════════════════════════════════════════════
        // 🗃️ XUiC_BackpackWindow.GetBindingValueInternal
        // ═════════════════════════════════════════════════════
 
        [HarmonyPatch(typeof(XUiC_BackpackWindow), "GetBindingValueInternal")]
        private class Patch_Backpack_GetBindingValueInternal
        {
            /// <summary>
            /// Supplies a value for the binding name notlootingorvehiclestorage in the backpack
            /// window. It acts only when the game did not resolve that name itself (__result
            /// false), so a binding the game already answers is not overridden.
            /// </summary>
            public static void Postfix(
                ref bool __result,
                XUiC_BackpackWindow __instance,
                ref string value,
                string bindingName)
            {
                try
                {
                    if (!__result && bindingName == "notlootingorvehiclestorage")
                    {
                        // Nur true, wenn kein Verschiebeziel geoeffnet ist
                        value = (!ProxiStackManager.HasMoveDestinationOpen(__instance)).ToString();
                        // Setting __result marks the binding as handled. value holds the
                        // bool.ToString output, "True" or "False".
                        __result = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] GetBindingValueInternal patch: {ex.Message}");
                }
            }
        }
 
 
        // ═════════════════════════════════════════════════════
        // 🎯 CRAFTING-INTEGRATION
        // ═════════════════════════════════════════════════════
        // Diese Patches erweitern die Mod um Crafting-Material-Erkennung
        // aus nahegelegenen Behaeltern:
        // 
        // • XUiM_PlayerInventory.GetItemCount(ItemValue) - Zaehlt Kisteninhalt mit
        // • XUiM_PlayerInventory.HasItems()/HasItem() - Prueft verfuegbare Materialien
        // • Bag.DecItem / Inventory.DecItem - Verbraucht Materialien aus Kisten
        // • XUiC_WorkstationInputGrid.DecItem - Stationseingabe aus Kisten
        // • ItemActionRepair.* - Markiert Reparatur/Upgrade fuer die DecItem-Patches
        // ═════════════════════════════════════════════════════

        [HarmonyPatch(typeof(XUiM_PlayerInventory), "GetItemCount", new Type[] { typeof(ItemValue) })]
        private class Patch_PlayerInventory_GetItemCount
        {
            // Raises the count that the player inventory model reports for an item by the number
            // held in containers within CraftingDistance of the local player. It returns untouched
            // when crafting support is off, when the item is null or empty, or when the model has
            // no local player. The HasItems and HasItem postfixes below call this method, so their
            // checks include container stock through it.
            public static void Postfix(XUiM_PlayerInventory __instance, ItemValue _itemValue, ref int __result)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return;
                    if (_itemValue == null || _itemValue.IsEmpty()) return;
                    if (!IsModSafeForMultiplayer()) return;

                    EntityPlayerLocal player = __instance != null ? __instance.localPlayer : null;
                    if (player == null) return;

                    // The player's float position becomes a block Vector3i as the search centre,
                    // and AllowLockedContainers decides whether locked containers are included.
                    // Example: 4 in the inventory and 6 nearby gives 10.
                    int nearbyCount = ContainerHelper.GetNearbyItemCount(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, _itemValue);
                    if (nearbyCount > 0)
                    {
                        __result += nearbyCount;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] GetItemCount patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(XUiM_PlayerInventory), "HasItems", new Type[] { typeof(IList<ItemStack>), typeof(int) })]
        private class Patch_PlayerInventory_HasItems
        {
            // Only upgrades a false answer; if the game already found everything, nothing is
            // checked. Each non-empty required stack is compared against the patched GetItemCount,
            // and the first shortfall returns with __result still false. Only when every stack is
            // covered does the result become true.
            public static void Postfix(XUiM_PlayerInventory __instance, IList<ItemStack> _itemStacks, int _multiplier, ref bool __result)
            {
                try
                {
                    if (__result) return;

                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return;
                    if (_itemStacks == null || _itemStacks.Count == 0) return;
                    if (!IsModSafeForMultiplayer()) return;

                    for (int i = 0; i < _itemStacks.Count; i++)
                    {
                        ItemStack stack = _itemStacks[i];
                        if (stack == null || stack.IsEmpty()) continue;

                        // The required amount scales with the multiplier. A recipe line of 3 with
                        // _multiplier 2 needs 6, and 4 available leaves the result false.
                        int needed = stack.count * _multiplier;
                        // GetItemCount enthaelt durch den Patch oben bereits die Kisten
                        int available = __instance.GetItemCount(stack.itemValue);
                        if (available < needed) return;
                    }

                    __result = true;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] HasItems patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(XUiM_PlayerInventory), "HasItem", new Type[] { typeof(ItemStack) })]
        private class Patch_PlayerInventory_HasItemStack
        {
            // Single-stack form of the HasItems check. A false answer becomes true when the
            // patched GetItemCount, which includes nearby containers, reaches the stack's count.
            public static void Postfix(XUiM_PlayerInventory __instance, ItemStack _itemStack, ref bool __result)
            {
                try
                {
                    if (__result) return;

                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return;
                    if (_itemStack == null || _itemStack.IsEmpty()) return;
                    if (!IsModSafeForMultiplayer()) return;

                    int available = __instance.GetItemCount(_itemStack.itemValue);
                    if (available >= _itemStack.count)
                    {
                        __result = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] HasItem(ItemStack) patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(XUiM_PlayerInventory), "HasItem", new Type[] { typeof(ItemValue) })]
        private class Patch_PlayerInventory_HasItemValue
        {
            // Item-only form with no count to meet. Any available unit, in the inventory or in
            // nearby containers, turns a false answer into true.
            public static void Postfix(XUiM_PlayerInventory __instance, ItemValue _item, ref bool __result)
            {
                try
                {
                    if (__result) return;

                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return;
                    if (_item == null || _item.IsEmpty()) return;
                    if (!IsModSafeForMultiplayer()) return;

                    int available = __instance.GetItemCount(_item);
                    if (available > 0)
                    {
                        __result = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] HasItem(ItemValue) patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(Bag), "DecItem", new Type[] { typeof(ItemValue), typeof(int), typeof(bool), typeof(IList<ItemStack>) })]
        private class Patch_Bag_DecItem
        {
            // Runs after the game has removed what it could from this bag, so __result is the
            // amount actually taken. If less than _count was removed, the shortfall is taken from
            // containers near the bag's owner and added to __result. The removed stacks go into
            // _removedItems when the caller passed a list. Nothing happens while a vehicle refuel
            // is running.
            public static void Postfix(Bag __instance, ItemValue _itemValue, int _count, bool _ignoreModdedItems, IList<ItemStack> _removedItems, ref int __result)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null) return;
                    if (Patches.ActionState.IsVehicleRefuelActive) return;

                    // The active action picks which switch applies, checked in this order:
                    // upgrade, then repair, then crafting as the default for any other removal. A
                    // call made while both upgrade and repair flags are set therefore follows
                    // EnableForUpgrade.
                    bool enabled = false;
                    if (Patches.ActionState.IsUpgradeActive)
                        enabled = config.EnableForUpgrade;
                    else if (Patches.ActionState.IsRepairActive)
                        enabled = config.EnableForRepair;
                    else
                        enabled = config.EnableForCrafting;
                    if (!enabled) return;

                    if (_itemValue == null || _itemValue.IsEmpty() || _count <= 0) return;
                    if (!IsModSafeForMultiplayer()) return;

                    EntityAlive player = GetPlayerByBag(__instance);
                    if (player == null) return;

                    // Example: a request for 10 where the bag gave 7 leaves missing at 3. If the
                    // containers yield 2, __result becomes 9 and the caller sees a partial
                    // removal.
                    int missing = _count - __result;
                    if (missing <= 0) return;

                    int removed = ContainerHelper.RemoveNearbyItems(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, _itemValue, missing, _removedItems);
                    if (removed > 0)
                    {
                        __result += removed;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Bag.DecItem patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), "DecItem", new Type[] { typeof(ItemValue), typeof(int), typeof(bool), typeof(IList<ItemStack>) })]
        private class Patch_Inventory_DecItem
        {
            // Inventory counterpart of the Bag.DecItem postfix, with the same flag rules. It fills
            // the shortfall in two stages: the owner's bag first, then nearby containers for
            // whatever is still missing.
            public static void Postfix(Inventory __instance, ItemValue _itemValue, int _count, bool _ignoreModdedItems, IList<ItemStack> _removedItems, ref int __result)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null) return;
                    if (Patches.ActionState.IsVehicleRefuelActive) return;

                    bool enabled = false;
                    if (Patches.ActionState.IsUpgradeActive)
                        enabled = config.EnableForUpgrade;
                    else if (Patches.ActionState.IsRepairActive)
                        enabled = config.EnableForRepair;
                    else
                        enabled = config.EnableForCrafting;
                    if (!enabled) return;

                    if (_itemValue == null || _itemValue.IsEmpty() || _count <= 0) return;
                    if (!IsModSafeForMultiplayer()) return;

                    EntityAlive player = GetPlayerByInventory(__instance);
                    if (player == null) return;

                    int missing = _count - __result;
                    if (missing <= 0) return;

                    // Zuerst aus dem Rucksack des Spielers
                    if (player.bag != null)
                    {
                        // This bag.DecItem call goes through the Bag.DecItem postfix above, which
                        // under the same flags may itself top up from nearby containers. In that
                        // case fromBag already includes those items, and the container step below
                        // sees only what remains.
                        int fromBag = player.bag.DecItem(_itemValue, missing, _ignoreModdedItems, _removedItems);
                        if (fromBag > 0)
                        {
                            __result += fromBag;
                            missing -= fromBag;
                        }
                    }
                    // Example: _count 10, the inventory gave 4 and the bag gave 5, so missing is 1
                    // and one unit is requested from containers.
                    if (missing <= 0) return;

                    int removed = ContainerHelper.RemoveNearbyItems(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, _itemValue, missing, _removedItems);
                    if (removed > 0)
                    {
                        __result += removed;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Inventory.DecItem patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(XUiC_WorkstationInputGrid), "DecItem", new Type[] { typeof(ItemValue), typeof(int), typeof(IList<ItemStack>) })]
        private class Patch_WorkstationInputGrid_DecItem
        {
            // Tops up removals from a workstation's input grid with nearby container items,
            // searching around the primary local player. It follows EnableForCrafting only and
            // does nothing while the repair or upgrade flag is set.
            public static void Postfix(ItemValue _itemValue, int _count, IList<ItemStack> _removedItems, ref int __result)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return;
                    if (Patches.ActionState.IsUpgradeActive || Patches.ActionState.IsRepairActive) return;
                    if (_itemValue == null || _itemValue.IsEmpty() || _count <= 0) return;
                    if (!IsModSafeForMultiplayer()) return;

                    int missing = _count - __result;
                    if (missing <= 0) return;

                    // GetPrimaryPlayer returns the local player entity. A null GameManager, World
                    // or player ends the patch with the grid's own result.
                    EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
                    if (player == null) return;

                    int removed = ContainerHelper.RemoveNearbyItems(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, _itemValue, missing, _removedItems);
                    if (removed > 0)
                    {
                        __result += removed;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] WorkstationInputGrid.DecItem patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(ItemActionRepair), "CanRemoveRequiredResource")]
        private class Patch_ItemActionRepair_CanRemoveRequiredResource
        {
            /// <summary>
            /// Marks which consuming action is running before the original asks for resources. A
            /// block with damage above 0 counts as a repair and an undamaged one as an upgrade. The
            /// DecItem and Bag.GetItemCount postfixes read the flag while the original runs.
            /// </summary>
            public static void Prefix(BlockValue blockValue)
            {
                // Beschaedigter Block → Reparatur, sonst Upgrade
                if (blockValue.damage > 0)
                    Patches.ActionState.IsRepairActive = true;
                else
                    Patches.ActionState.IsUpgradeActive = true;
            }

            /// <summary>
            /// Clears both flags, whichever one the prefix set, so neither is still set after this
            /// call returns.
            /// </summary>
            public static void Postfix()
            {
                Patches.ActionState.IsRepairActive = false;
                Patches.ActionState.IsUpgradeActive = false;
            }
        }

        [HarmonyPatch(typeof(ItemActionRepair), "RemoveRequiredResource")]
        private class Patch_ItemActionRepair_RemoveRequiredResource
        {
            /// <summary>
            /// Same damage test as the CanRemoveRequiredResource prefix, applied to
            /// RemoveRequiredResource so the removal follows the same repair or upgrade switch as
            /// the check.
            /// </summary>
            public static void Prefix(BlockValue blockValue)
            {
                if (blockValue.damage > 0)
                    Patches.ActionState.IsRepairActive = true;
                else
                    Patches.ActionState.IsUpgradeActive = true;
            }

            public static void Postfix()
            {
                Patches.ActionState.IsRepairActive = false;
                Patches.ActionState.IsUpgradeActive = false;
            }
        }

        [HarmonyPatch(typeof(ItemActionRepair), "canRemoveRequiredItem")]
        private class Patch_ItemActionRepair_canRemoveRequiredItem
        {
            /// <summary>
            /// Item-based repair checks and removals are treated as repair, with no damage test.
            /// </summary>
            public static void Prefix()
            {
                Patches.ActionState.IsRepairActive = true;
            }

            public static void Postfix()
            {
                Patches.ActionState.IsRepairActive = false;
            }
        }

        [HarmonyPatch(typeof(ItemActionRepair), "removeRequiredItem")]
        private class Patch_ItemActionRepair_removeRequiredItem
        {
            public static void Prefix()
            {
                Patches.ActionState.IsRepairActive = true;
            }

            public static void Postfix()
            {
                Patches.ActionState.IsRepairActive = false;
            }
        }

        [HarmonyPatch(typeof(Bag), "GetItemCount", new Type[] { typeof(ItemValue), typeof(int), typeof(int), typeof(bool) })]
        private class Patch_Bag_GetItemCount
        {
            // Adds nearby container stock to a bag's count, but only while a repair or upgrade
            // flag is set. Crafting counts are raised through the XUiM_PlayerInventory patches
            // instead, and with no flag set the game's number is kept.
            public static void Postfix(Bag __instance, ItemValue _itemValue, ref int __result)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null) return;

                    // Nur waehrend Reparatur/Upgrade die Kisten mitzaehlen
                    bool enabled = false;
                    // Unlike the DecItem patches there is no crafting fallback here: enabled stays
                    // false unless a flag is set and its switch is on.
                    if (Patches.ActionState.IsUpgradeActive)
                        enabled = config.EnableForUpgrade;
                    else if (Patches.ActionState.IsRepairActive)
                        enabled = config.EnableForRepair;
                    if (!enabled) return;

                    if (!IsModSafeForMultiplayer()) return;

                    EntityAlive player = GetPlayerByBag(__instance);
                    if (player == null) return;

                    int nearbyCount = ContainerHelper.GetNearbyItemCount(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, _itemValue);
                    if (nearbyCount > 0)
                    {
                        __result += nearbyCount;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Bag.GetItemCount patch: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Patch Prefix: Kisten im Bereich in die Item-Liste fuer den Aufbau der Rezeptliste einbeziehen.
        /// </summary>
        [HarmonyPatch(typeof(XUiC_RecipeList), "BuildRecipeInfosList")]
        private class Patch_RecipeList_BuildRecipeInfosList
        {
            /// <summary>
            /// Prefix: Erweitert _items um Gegenstaende aus Speicherkasten im Bereich.
            /// Wird VOR Aufbau der Rezeptliste ausgefuehrt.
            /// </summary>
            public static void Prefix(ref List<ItemStack> _items)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return;

                    EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
                    if (player == null) return;

                    Vector3i playerPos = new Vector3i(player.position);
                    List<ItemStack> nearbyItems = ContainerHelper.GetNearbyCraftingItems(playerPos, config.CraftingDistance, config.AllowLockedContainers);

                    // With nothing nearby, the original list is passed through untouched.
                    if (nearbyItems.Count == 0) return;

                    // A fresh list is built so the list the caller passed is left unchanged, and
                    // each player stack is copied with a cloned item value. Player stacks are
                    // copied as they are and are not merged with each other.
                    List<ItemStack> expandedList = new List<ItemStack>();
                    if (_items != null)
                    {
                        foreach (var item in _items)
                        {
                            if (item != null)
                            {
                                expandedList.Add(new ItemStack(item.itemValue.Clone(), item.count));
                            }
                        }
                    }

                    // Each nearby stack is added to the first non-empty entry that merge-matches
                    // it, or appended as a new copy if none does. Example: 5 wood on the player
                    // plus 20 wood and 3 nails nearby gives wood 25 and nails 3.
                    foreach (var nearbyItem in nearbyItems)
                    {
                        if (nearbyItem == null || nearbyItem.IsEmpty()) continue;

                        bool found = false;
                        for (int i = 0; i < expandedList.Count; i++)
                        {
                            if (expandedList[i] != null && !expandedList[i].IsEmpty() && expandedList[i].itemValue != null && expandedList[i].itemValue.EqualsForMerging(nearbyItem.itemValue))
                            {
                                expandedList[i].count += nearbyItem.count;
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            expandedList.Add(new ItemStack(nearbyItem.itemValue.Clone(), nearbyItem.count));
                        }
                    }

                    // Assigning the ref parameter makes the original BuildRecipeInfosList work
                    // from the merged list.
                    _items = expandedList;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] RecipeList patch: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Transpiler: haengt nach GetAllItemStacks().ToArray() einen Aufruf ein,
        /// der die Gegenstaende aus Kisten im Bereich ergaenzt.
        /// </summary>
        [HarmonyPatch(typeof(XUiC_RecipeCraftCount), "calcMaxCraftable")]
        private class Patch_RecipeCraftCount_calcMaxCraftable
        {
            /// <summary>
            /// Rewrites calcMaxCraftable so that the item array it builds from GetAllItemStacks
            /// passes through AddContainerItemsArray before use. It looks for a callvirt to a
            /// method named GetAllItemStacks followed, within the next five instructions, by a
            /// method named ToArray, and inserts a static call right after ToArray. Because the
            /// helper takes and returns ItemStack[], the evaluation stack keeps the same shape.
            /// </summary>
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var codes = new List<CodeInstruction>(instructions);
                bool injected = false;

                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].opcode == OpCodes.Callvirt && codes[i].operand is MethodInfo getAllItemStacks && getAllItemStacks.Name == "GetAllItemStacks")
                    {
                        // GetAllItemStacks() gefolgt von .ToArray()
                        for (int j = i + 1; j < Math.Min(i + 6, codes.Count); j++)
                        {
                            // Only the operand is checked here, so any call opcode to a method
                            // named ToArray matches. If no ToArray follows within the window, the
                            // outer scan goes on to the next GetAllItemStacks call.
                            if (codes[j].operand is MethodInfo toArray && toArray.Name == "ToArray")
                            {
                                MethodInfo helperMethod = AccessTools.Method(typeof(Patch_RecipeCraftCount_calcMaxCraftable), nameof(AddContainerItemsArray));
                                codes.Insert(j + 1, new CodeInstruction(OpCodes.Call, helperMethod));
                                injected = true;
                                break;
                            }
                        }
                        // One injection is made, and the scan stops after the first success.
                        if (injected) break;
                    }
                }

                // Without an injection point the method stays as the game wrote it, and only this
                // log line reports it.
                if (!injected)
                    Log.Warning("[ProxiStack] calcMaxCraftable Transpiler could not find injection point!");
                else
                    Log.Out("[ProxiStack] calcMaxCraftable Transpiler successfully patched!");

                return codes;
            }

            /// <summary>
            /// Called from the injected IL with the player's item array. It returns the same array
            /// untouched when the feature is off, there is no player, nothing is nearby or an
            /// exception occurs. Otherwise it returns a new array with nearby container stock
            /// merged in by the same rule as the recipe list prefix.
            /// </summary>
            public static ItemStack[] AddContainerItemsArray(ItemStack[] playerItems)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return playerItems;

                    EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
                    if (player == null) return playerItems;
                    if (!IsModSafeForMultiplayer()) return playerItems;

                    Vector3i playerPos = new Vector3i(player.position);
                    List<ItemStack> nearbyItems = ContainerHelper.GetNearbyCraftingItems(playerPos, config.CraftingDistance, config.AllowLockedContainers);

                    if (nearbyItems.Count == 0) return playerItems;

                    // Konvertiere vorhandene Spieler-Items in eine Liste
                    List<ItemStack> expandedList = new List<ItemStack>();
                    if (playerItems != null)
                    {
                        foreach (var item in playerItems)
                        {
                            if (item != null)
                            {
                                // Copies use a cloned item value, so raising counts in the merged
                                // list leaves the player's own stacks unchanged.
                                expandedList.Add(new ItemStack(item.itemValue.Clone(), item.count));
                            }
                        }
                    }

                    foreach (var nearbyItem in nearbyItems)
                    {
                        if (nearbyItem == null || nearbyItem.IsEmpty()) continue;

                        bool found = false;
                        for (int i = 0; i < expandedList.Count; i++)
                        {
                            if (expandedList[i] != null && !expandedList[i].IsEmpty() && expandedList[i].itemValue != null && expandedList[i].itemValue.EqualsForMerging(nearbyItem.itemValue))
                            {
                                expandedList[i].count += nearbyItem.count;
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            expandedList.Add(new ItemStack(nearbyItem.itemValue.Clone(), nearbyItem.count));
                        }
                    }

                    return expandedList.ToArray();
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] calcMaxCraftable helper error: {ex.Message}");
                    // On any error the untouched player array goes back to calcMaxCraftable, which
                    // then computes the count from that array alone.
                    return playerItems;
                }
            }
        }


        /// <summary>
        /// Patch: ItemActionEntryCraft.hasItems.
        /// Traegt Kisten-Gegenstaende in die List&lt;ItemStack&gt; ein, die
        /// GetAllItemStacks() liefert.
        /// </summary>
        [HarmonyPatch(typeof(ItemActionEntryCraft), "hasItems")]
        private class Patch_ItemActionEntryCraft_hasItems
        {
            /// <summary>
            /// Inserts a call to AddContainerItemsList directly after the first callvirt to
            /// GetAllItemStacks in hasItems, so the list that call returns is swapped for the
            /// merged list before hasItems uses it. The helper takes and returns
            /// List&lt;ItemStack&gt;, which keeps the stack balanced.
            /// </summary>
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var codes = new List<CodeInstruction>(instructions);
                bool injected = false;

                for (int i = 0; i < codes.Count; i++)
                {
                    // Ziel: Callvirt auf GetAllItemStacks()
                    if (codes[i].opcode == OpCodes.Callvirt && codes[i].operand is MethodInfo originalMethod && originalMethod.Name == "GetAllItemStacks")
                    {
                        MethodInfo helperMethod = AccessTools.Method(typeof(Patch_ItemActionEntryCraft_hasItems), nameof(AddContainerItemsList));
                        codes.Insert(i + 1, new CodeInstruction(OpCodes.Call, helperMethod));
                        injected = true;
                        break;
                    }
                }

                if (!injected)
                    Log.Warning("[ProxiStack] ItemActionEntryCraft.hasItems Transpiler could not find injection point!");
                else
                    Log.Out("[ProxiStack] ItemActionEntryCraft.hasItems Transpiler successfully patched!");

                return codes;
            }

            /// <summary>
            /// List counterpart of AddContainerItemsArray, with the same early exits and the same
            /// copy-and-merge rule. It returns a new list or the caller's list untouched.
            /// </summary>
            public static List<ItemStack> AddContainerItemsList(List<ItemStack> playerItems)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForCrafting) return playerItems;

                    EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
                    if (player == null) return playerItems;
                    if (!IsModSafeForMultiplayer()) return playerItems;

                    Vector3i playerPos = new Vector3i(player.position);
                    List<ItemStack> nearbyItems = ContainerHelper.GetNearbyCraftingItems(playerPos, config.CraftingDistance, config.AllowLockedContainers);

                    if (nearbyItems.Count == 0) return playerItems;

                    List<ItemStack> expandedList = new List<ItemStack>();
                    if (playerItems != null)
                    {
                        foreach (var item in playerItems)
                        {
                            if (item != null)
                            {
                                expandedList.Add(new ItemStack(item.itemValue.Clone(), item.count));
                            }
                        }
                    }

                    foreach (var nearbyItem in nearbyItems)
                    {
                        if (nearbyItem == null || nearbyItem.IsEmpty()) continue;

                        bool found = false;
                        for (int i = 0; i < expandedList.Count; i++)
                        {
                            if (expandedList[i] != null && !expandedList[i].IsEmpty() && expandedList[i].itemValue != null && expandedList[i].itemValue.EqualsForMerging(nearbyItem.itemValue))
                            {
                                expandedList[i].count += nearbyItem.count;
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            expandedList.Add(new ItemStack(nearbyItem.itemValue.Clone(), nearbyItem.count));
                        }
                    }

                    return expandedList;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] ItemActionEntryCraft.hasItems helper error: {ex.Message}");
                    // On error the game's own list is returned, so hasItems sees only the player's
                    // items.
                    return playerItems;
                }
            }
        }

        /// <summary>
        /// Postfix auf Craft-Activation: aktualisiert das Ausgabefach des
        /// Stationsfensters, in dem gecraftet wurde.
        /// </summary>
        [HarmonyPatch(typeof(ItemActionEntryCraft), "OnActivated")]
        private class Patch_ItemActionEntryCraft_OnActivated
        {
            /// <summary>
            /// Prefix: Merken, welches konkrete Stationsfenster gerade craftet.
            /// </summary>
            public static void Prefix(ItemActionEntryCraft __instance)
            {
                try
                {
                    // The window is resolved before the original runs and kept in the shared
                    // field, so the postfix refreshes the output grid of the window this entry
                    // belongs to.
                    ActiveStationWindow = ResolveStationWindow(__instance);
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] OnActivated Prefix (Stationsfenster): {ex.Message}");
                }
            }

            public static void Postfix()
            {
                try
                {
                    // A null window means there is no output grid to refresh: either the entry had
                    // no craft count control or window group, or the window is not a workstation.
                    XUiC_WorkstationWindowGroup station = ActiveStationWindow;
                    if (station != null)
                        ContainerHelper.RefreshWorkstationOutputGrid(station);
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] OnActivated Postfix (Ausgabefach-Resync): {ex.Message}");
                }
                finally
                {
                    // Gemerktes Fenster gilt nur fuer diese eine Craft-Activation
                    ActiveStationWindow = null;
                }
            }

            /// <summary>
            /// Das Fenster, dem der CraftCountControl dieses Eintrags gehoert.
            /// </summary>
            internal static XUiC_WorkstationWindowGroup ResolveStationWindow(ItemActionEntryCraft entry)
            {
                if (entry == null) return null;
                XUiC_RecipeCraftCount control = entry.craftCountControl;
                if (control == null || control.WindowGroup == null) return null;
                // The as-cast yields null for any window group whose controller is not a
                // workstation group.
                return control.WindowGroup.Controller as XUiC_WorkstationWindowGroup;
            }
        }

        // ═════════════════════════════════════════════════════
        // 🌐 NetPackageProxiStack Id-Ermittlung (DYNAMIC)
        // ═════════════════════════════════════════════════════
        // GetPackageId sucht fuer unser Paket den Index direkt in
        // packageIdToClass, statt einen festen Index zu verwenden.
        // ═════════════════════════════════════════════════════

        [HarmonyPatch(typeof(NetPackageManager), "GetPackageId")]
        private class Patch_NetPackageManager_GetPackageId
        {
            /// <summary>
            /// Answers GetPackageId for NetPackageProxiStack by searching the static
            /// packageIdToClass array for that type, returning its index and skipping the original
            /// lookup. For every other type it returns true and the game's own lookup runs. The
            /// original also runs when the field or array is missing, when the type is not in the
            /// array, or on an exception.
            /// </summary>
            public static bool Prefix(Type _type, ref int __result)
            {
                try
                {
                    if (_type == typeof(NetPackageProxiStack))
                    {
                        // The field is looked up by reflection on every call for this package
                        // type, and each successful redirect writes a log line.
                        var packageIdToClassField = typeof(NetPackageManager).GetField("packageIdToClass", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (packageIdToClassField != null)
                        {
                            var vanillaArray = packageIdToClassField.GetValue(null) as Type[];
                            if (vanillaArray != null)
                            {
                                // Search for the dynamically assigned ProxiStack index in the array
                                for (int i = 0; i < vanillaArray.Length; i++)
                                {
                                    // The match is by exact Type reference, and the id returned is
                                    // the first position where the type appears.
                                    if (vanillaArray[i] == typeof(NetPackageProxiStack))
                                    {
                                        __result = i;
                                        Log.Out($"[ProxiStack] GetPackageId redirected from packageClassToPackageId to array index {i} for NetPackageProxiStack");
                                        return false; // dynamic index found, skip original lookup
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in GetPackageId prefix patch: {ex}");
                }
                return true; // Let the original method continue for all other packages
            }
        }

        // ═════════════════════════════════════════════════════
        // 🔫 RANGED WEAPONS RELOAD
        // ═════════════════════════════════════════════════════

        [HarmonyPatch(typeof(ItemActionRanged), "CanReload")]
        public static class Patch_ItemActionRanged_CanReload
        {
            /// <summary>
            /// Turns a false CanReload into true when magazine ammo can be found in the bag, the
            /// inventory or nearby containers. A false answer is kept when the magazine is already
            /// full and the weapon is not jammed. If the selected ammo type has no stock, the first
            /// type in MagazineItemNames order that has any becomes the held item's
            /// SelectedAmmoTypeIndex.
            /// </summary>
            public static void Postfix(ItemActionRanged __instance, ItemActionData _actionData, ref bool __result)
            {
                if (__result) return;

                var config = ProxiStackMod.Instance?.Config;
                if (config == null || !config.EnableForReload) return;
                if (GameManager.Instance.World == null) return;
                EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
                if (player == null) return;

                try
                {
                    ItemValue holdingItemItemValue = _actionData.invData.holdingEntity.inventory.holdingItemItemValue;
                    if (__instance.MagazineItemNames == null) return;
                    
                    // Magazine capacity after passive effects, starting from BulletsPerMagazine
                    // and evaluated for the holding entity.
                    int magazineSize = (int)EffectManager.GetValue(PassiveEffects.MagazineSize, holdingItemItemValue, __instance.BulletsPerMagazine, _actionData.invData.holdingEntity, null, default(FastTags<TagGroup.Global>), true, true, true, true, true, 1, true, false);
                    // Meta is compared with the capacity as the loaded round count, in the same
                    // way loadedRounds is used in the GetAmmoCount patches.
                    int meta = _actionData.invData.itemValue.Meta;
                    bool isJammed = __instance.isJammed(holdingItemItemValue);

                    // Example: capacity 30 with 30 loaded and no jam returns with false. With 29
                    // loaded, or with a jam, the ammo search goes on.
                    if (meta >= magazineSize && !isJammed) return;

                    // 1. Check current ammo type availability (player inventory + nearby containers)
                    ItemValue selectedAmmo = ItemClass.GetItem(__instance.MagazineItemNames[holdingItemItemValue.SelectedAmmoTypeIndex], false);
                    // A single round of the selected type, from the bag, the inventory or
                    // containers within CraftingDistance, is enough to allow the reload.
                    int selectedCount = player.bag.GetItemCount(selectedAmmo, -1, -1, true) + player.inventory.GetItemCount(selectedAmmo, false, -1, -1, true);
                    selectedCount += ContainerHelper.GetNearbyItemCount(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, selectedAmmo);
                    if (selectedCount > 0)
                    {
                        __result = true;
                        return;
                    }

                    // 2. If current ammo is not available, iterate through all possible ammo types to see if ANY are available
                    bool foundAlternative = false;
                    // Scans every magazine type in order, including the selected one already
                    // counted as zero, and stops at the first that has stock.
                    for (int j = 0; j < __instance.MagazineItemNames.Length; j++)
                    {
                        ItemValue alternativeAmmo = ItemClass.GetItem(__instance.MagazineItemNames[j], false);
                        int alternativeCount = player.bag.GetItemCount(alternativeAmmo, -1, -1, true) + player.inventory.GetItemCount(alternativeAmmo, false, -1, -1, true);
                        alternativeCount += ContainerHelper.GetNearbyItemCount(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, alternativeAmmo);

                        if (alternativeCount > 0)
                        {
                            // Found an alternative ammo! Switch the held item's selected ammo type index.
                            holdingItemItemValue.SelectedAmmoTypeIndex = (byte)j;
                            // The index is stored as a byte and refers to the position in
                            // MagazineItemNames.
                            foundAlternative = true;
                            break;
                        }
                    }

                    if (foundAlternative)
                    {
                        __result = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in Patch_ItemActionRanged_CanReload: {ex}");
                }
            }
        }

        [HarmonyPatch(typeof(AnimatorRangedReloadState), "GetAmmoCount")]
        public static class Patch_AnimatorRangedReloadState_GetAmmoCount
        {
            /// <summary>
            /// Takes over the reload's ammo removal for the local player. It works out how many
            /// rounds fit, removes them from the bag, then the inventory, then nearby containers,
            /// and returns the number taken without running the original. For other entities, or
            /// with the feature off, the original method runs.
            /// </summary>
            public static bool Prefix(AnimatorRangedReloadState __instance, EntityAlive ea, ItemValue ammo, int modifiedMagazineSize, ref int __result)
            {
                var config = ProxiStackMod.Instance?.Config;
                if (config == null || !config.EnableForReload) return true;
                EntityPlayerLocal player = ea as EntityPlayerLocal;

                if (player == null) return true;
                
                try
                {
                    int loadedRounds = player.inventory.holdingItemItemValue.Meta;
                    // Example: magazine size 30 with 12 loaded gives a deficit of 18. If the bag
                    // yields 10, the inventory 5 and containers 3, then 18 is returned. A full or
                    // overfull magazine returns 0 at once.
                    int deficit = modifiedMagazineSize - loadedRounds;
                    
                    if (deficit <= 0)
                    {
                        __result = 0;
                        return false;
                    }

                    int taken = 0;
                    // A null removed-items list means the taken stacks are not collected. This
                    // bag.DecItem passes through the Bag.DecItem postfix, which with no action
                    // flag set follows EnableForCrafting and may already draw on nearby
                    // containers.
                    int fromBag = player.bag.DecItem(ammo, deficit, false, null);
                    taken += fromBag;
                    deficit -= fromBag;

                    if (deficit > 0)
                    {
                        int fromToolbelt = player.inventory.DecItem(ammo, deficit, false, null);
                        taken += fromToolbelt;
                        deficit -= fromToolbelt;
                    }

                    if (deficit > 0)
                    {
                        int fromContainers = ContainerHelper.RemoveNearbyItems(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, ammo, deficit, null);
                        taken += fromContainers;
                        deficit -= fromContainers;
                    }

                    // The result is what was actually removed, which is less than the deficit when
                    // all sources together run short.
                    __result = taken;
                    return false; // Skip original method
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in AnimatorRangedReloadState.GetAmmoCount Prefix: {ex}");
                    return true; // Safe fallback
                }
            }
        }

        [HarmonyPatch(typeof(Animator3PRangedReloadState), "GetAmmoCount")]
        public static class Patch_Animator3PRangedReloadState_GetAmmoCount
        {
            /// <summary>
            /// Third-person reload state variant. Its body matches the first-person patch above
            /// step for step, including the bag, inventory and container order.
            /// </summary>
            public static bool Prefix(Animator3PRangedReloadState __instance, EntityAlive ea, ItemValue ammo, int modifiedMagazineSize, ref int __result)
            {
                var config = ProxiStackMod.Instance?.Config;
                if (config == null || !config.EnableForReload) return true;
                EntityPlayerLocal player = ea as EntityPlayerLocal;

                if (player == null) return true;
                
                try
                {
                    int loadedRounds = player.inventory.holdingItemItemValue.Meta;
                    int deficit = modifiedMagazineSize - loadedRounds;
                    
                    if (deficit <= 0)
                    {
                        __result = 0;
                        return false;
                    }

                    int taken = 0;
                    int fromBag = player.bag.DecItem(ammo, deficit, false, null);
                    taken += fromBag;
                    deficit -= fromBag;

                    if (deficit > 0)
                    {
                        int fromToolbelt = player.inventory.DecItem(ammo, deficit, false, null);
                        taken += fromToolbelt;
                        deficit -= fromToolbelt;
                    }

                    if (deficit > 0)
                    {
                        int fromContainers = ContainerHelper.RemoveNearbyItems(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, ammo, deficit, null);
                        taken += fromContainers;
                        deficit -= fromContainers;
                    }

                    __result = taken;
                    return false; // Skip original method
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in Animator3PRangedReloadState.GetAmmoCount Prefix: {ex}");
                    return true; // Safe fallback
                }
            }
        }

        // Patch für XUiM_PlayerInventory.GetItemCount(_itemId)
        [HarmonyPatch(typeof(XUiM_PlayerInventory), "GetItemCount", new Type[] { typeof(int) })]
        public static class Patch_PlayerInventory_GetItemCount_Int
        {
            // Integer-id overload of the inventory count. It builds an ItemValue from the id and
            // adds the nearby container count around the primary local player. Unlike the
            // ItemValue overload, it does not use the model's localPlayer, and it adds the count
            // even when that count is zero.
            public static void Postfix(XUiM_PlayerInventory __instance, int _itemId, ref int __result)
            {
                var config = ProxiStackMod.Instance?.Config;
                if (config == null || !config.EnableForCrafting) return;
                if (!IsModSafeForMultiplayer()) return;
                if (GameManager.Instance.World == null) return;
                EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
                if (player == null) return;

                try
                {
                    ItemValue item = new ItemValue(_itemId, false);
                    int nearbyCount = ContainerHelper.GetNearbyItemCount(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, item);
                    __result += nearbyCount;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in Patch_PlayerInventory_GetItemCount_Int: {ex}");
                }
            }
        }

        // Patch für die Munitionsanzeige im HUD (XUiC_HUDStatBar.updateActiveItemAmmo)
        [HarmonyPatch(typeof(XUiC_HUDStatBar), "updateActiveItemAmmo")]
        public static class Patch_XUiC_HUDStatBar_updateActiveItemAmmo
        {
            // Fields from XUiC_HUDStatBar
            private static FieldInfo _activeAmmoField;
            private static FieldInfo _ammoCountField;
            private static bool _fieldsInitialized = false;

            /// <summary>
            /// Runs after the HUD stat bar recomputes its ammo display, and adds the nearby
            /// container count for the displayed ammo to the private count field.
            /// </summary>
            public static void Postfix(XUiC_HUDStatBar __instance)
            {
                var config = ProxiStackMod.Instance?.Config;
                if (config == null || !config.EnableForReload) return;
                if (GameManager.Instance.World == null) return;
                EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
                if (player == null) return;

                try
                {
                    if (!_fieldsInitialized)
                    {
                        // The flag is set before the lookups, so a field that is not found is not
                        // searched for again, and the patch then stays inactive.
                        _fieldsInitialized = true;
                        _activeAmmoField = typeof(XUiC_HUDStatBar).GetField("activeAmmoItemValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        _ammoCountField = typeof(XUiC_HUDStatBar).GetField("currentAmmoCount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    }

                    if (_activeAmmoField == null || _ammoCountField == null) return;

                    ItemValue activeAmmo = _activeAmmoField.GetValue(__instance) as ItemValue;
                    if (activeAmmo == null || activeAmmo.type == 0) return;

                    int currentCount = (int)_ammoCountField.GetValue(__instance);

                    // Kistenbestand in der Naehe zusätzlich summieren
                    int nearbyCount = ContainerHelper.GetNearbyItemCount(new Vector3i(player.position), config.CraftingDistance, config.AllowLockedContainers, activeAmmo);
                    if (nearbyCount > 0)
                    {
                        // Example: 40 rounds in the count field and 60 nearby sets the field to
                        // 100. The field is written only when something is nearby.
                        _ammoCountField.SetValue(__instance, currentCount + nearbyCount);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in Patch_XUiC_HUDStatBar_updateActiveItemAmmo: {ex}");
                }
            }
        }

        // ═════════════════════════════════════════════════════
        // 🚗 VEHICLE REFUEL & REPAIR
        // ═════════════════════════════════════════════════════

        [HarmonyPatch(typeof(EntityVehicle), "takeFuel")]
        private class Patch_EntityVehicle_takeFuel
        {
            /// <summary>
            /// While takeFuel runs, the refuel flag is set and both DecItem postfixes return at
            /// once, so they add no container items to fuel removal.
            /// </summary>
            public static void Prefix()
            {
                Patches.ActionState.IsVehicleRefuelActive = true;
            }

            public static void Postfix()
            {
                Patches.ActionState.IsVehicleRefuelActive = false;
            }
        }

        [HarmonyPatch(typeof(XUiM_Vehicle), "RepairVehicle")]
        private class Patch_XUiM_Vehicle_RepairVehicle
        {
            /// <summary>
            /// The flag is set whether or not repair is enabled in config, so the DecItem patches
            /// follow EnableForRepair and not EnableForCrafting.
            /// </summary>
            public static void Prefix()
            {
                Patches.ActionState.IsRepairActive = true;
            }

            public static void Postfix()
            {
                Patches.ActionState.IsRepairActive = false;
            }
        }

        // ═════════════════════════════════════════════════════
        // 🎨 TEXTURE CLONER / PAINT GUNS (ItemActionTextureBlock)
        // ═════════════════════════════════════════════════════

        [HarmonyPatch(typeof(ItemActionTextureBlock), "checkAmmo")]
        private class Patch_ItemActionTextureBlock_checkAmmo
        {
            /// <summary>
            /// Takes over checkAmmo when painting support is on. It reports ammo as available when
            /// the action has infinite ammo or the game mode id is 2 or 8, otherwise when the
            /// holder's bag plus inventory has any, and otherwise when nearby containers do. The
            /// original runs only if there is no magazine item, no holding entity, or an exception.
            /// </summary>
            public static bool Prefix(ItemActionTextureBlock __instance, ItemActionData _actionData, ref bool __result)
            {
                var config = ProxiStackMod.Instance?.Config;
                if (config == null || !config.EnableForPainting)
                    return true;

                try
                {
                    if (__instance.InfiniteAmmo || GameStats.GetInt(EnumGameStats.GameModeId) == 2 || GameStats.GetInt(EnumGameStats.GameModeId) == 8)
                    {
                        __result = true;
                        return false;
                    }

                    var ammoItem = __instance.currentMagazineItem;
                    if (ammoItem == null || ammoItem.IsEmpty()) return true;

                    var holdingEntity = _actionData?.invData?.holdingEntity;
                    if (holdingEntity == null) return true;

                    int bagCount = holdingEntity.bag?.GetItemCount(ammoItem, -1, -1, true) ?? 0;
                    int invCount = holdingEntity.inventory?.GetItemCount(ammoItem, false, -1, -1, true) ?? 0;
                    // Local stock is checked first, so the container search is made only when the
                    // holder carries none.
                    if ((bagCount + invCount) > 0)
                    {
                        __result = true;
                        return false;
                    }

                    int nearbyCount = ContainerHelper.GetNearbyItemCount(new Vector3i(holdingEntity.position), config.CraftingDistance, config.AllowLockedContainers, ammoItem);
                    // Any nearby unit counts here; the paint cost is compared only in
                    // decreaseAmmo.
                    __result = nearbyCount > 0;
                    return false;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in Patch_ItemActionTextureBlock_checkAmmo: {ex.Message}");
                    return true;
                }
            }
        }

        // ═════════════════════════════════════════════════════
        // 🎯 CHALLENGE INTEGRATION (BaseChallengeObjective)
        // ═════════════════════════════════════════════════════

        /// <summary>
        /// Patch: Challenge progress with nearby containers.
        /// Adds nearby container items to the objective's Current value.
        /// </summary>
        [HarmonyPatch(typeof(Challenges.BaseChallengeObjective), "HandleUpdatingCurrent")]
        private class Patch_BaseChallengeObjective_HandleUpdatingCurrent
        {
            // Cached reflection for expectedItem field (ChallengeBaseTrackedItemObjective)
            private static FieldInfo _expectedItemField;
            // Cached reflection for Current property set
            private static PropertyInfo _currentProperty;

            /// <summary>
            /// Raises an item-tracking challenge's Current by the matching count in nearby
            /// containers after the game updates it, capped at the objective's MaxCount. Objectives
            /// that are not ChallengeBaseTrackedItemObjective, or whose expected item is null or
            /// empty, are left alone.
            /// </summary>
            public static void Postfix(Challenges.BaseChallengeObjective __instance)
            {
                try
                {
                    var config = ProxiStackMod.Instance?.Config;
                    if (config == null || !config.EnableForQuests) return;

                    EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
                    if (player == null) return;
                    if (!IsModSafeForMultiplayer()) return;

                    // Only objectives of type ChallengeBaseTrackedItemObjective are updated.
                    var trackedItem = __instance as Challenges.ChallengeBaseTrackedItemObjective;
                    if (trackedItem == null) return;

                    // Resolve expectedItem via cached reflection
                    if (_expectedItemField == null)
                    {
                        _expectedItemField = typeof(Challenges.ChallengeBaseTrackedItemObjective)
                            .GetField("expectedItem", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                        // The cache stays null when the field is missing, so the lookup and its
                        // warning repeat on each later call.
                        if (_expectedItemField == null)
                        {
                            Log.Warning("[ProxiStack] Challenge patch: could not find expectedItem field");
                            return;
                        }
                    }
                    ItemValue expectedItem = _expectedItemField.GetValue(trackedItem) as ItemValue;
                    if (expectedItem == null || expectedItem.IsEmpty()) return;

                    // Query total item count from nearby containers
                    int nearbyCount = ContainerHelper.GetNearbyItemCount(
                        new Vector3i(player.position),
                        config.CraftingDistance,
                        config.AllowLockedContainers,
                        expectedItem);

                    if (nearbyCount <= 0) return;

                    // Resolve Current via cached reflection
                    if (_currentProperty == null)
                    {
                        _currentProperty = typeof(Challenges.BaseChallengeObjective)
                            .GetProperty("Current", BindingFlags.Public | BindingFlags.Instance);
                        if (_currentProperty == null)
                        {
                            Log.Warning("[ProxiStack] Challenge patch: could not find Current property");
                            return;
                        }
                    }

                    int playerCurrent = (int)_currentProperty.GetValue(__instance);
                    // Example: Current 3, 10 nearby and MaxCount 8 gives 8. Without a MaxCount
                    // field the cap is int.MaxValue and Current becomes 13. The setter runs only
                    // when the value changes.
                    int newCurrent = Math.Min(playerCurrent + nearbyCount, Patches.MaxCountOf(__instance));
                    if (newCurrent != playerCurrent)
                    {
                        _currentProperty.SetValue(__instance, newCurrent);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Challenge HandleUpdatingCurrent patch: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(ItemActionTextureBlock), "decreaseAmmo")]
        private class Patch_ItemActionTextureBlock_decreaseAmmo
        {
            /// <summary>
            /// Takes over decreaseAmmo when painting support is on. Before removing anything it
            /// checks that the bag, inventory and nearby containers together hold the paint cost.
            /// It then takes from the bag, the inventory and the containers in that order.
            /// </summary>
            public static bool Prefix(ItemActionTextureBlock __instance, ItemActionData _actionData, ref bool __result)
            {
                var config = ProxiStackMod.Instance?.Config;
                if (config == null || !config.EnableForPainting)
                    return true;

                try
                {
                    if (__instance.InfiniteAmmo || GameStats.GetInt(EnumGameStats.GameModeId) == 2 || GameStats.GetInt(EnumGameStats.GameModeId) == 8)
                    {
                        __result = true;
                        return false;
                    }

                    var actionData = _actionData as ItemActionTextureBlock.ItemActionTextureBlockData;
                    if (actionData == null)
                        return true;

                    // The cost comes from the texture entry selected by the action data's idx. An
                    // exception here is caught, and the original then runs.
                    int cost = BlockTextureData.list[actionData.idx].PaintCost;
                    var holdingEntity = _actionData?.invData?.holdingEntity;
                    if (holdingEntity == null) return true;

                    var ammoItem = __instance.currentMagazineItem;
                    if (ammoItem == null || ammoItem.IsEmpty()) return true;

                    int bagCount = holdingEntity.bag?.GetItemCount(ammoItem, -1, -1, true) ?? 0;
                    int invCount = holdingEntity.inventory?.GetItemCount(ammoItem, false, -1, -1, true) ?? 0;
                    int totalLocal = bagCount + invCount;

                    int nearbyCount = ContainerHelper.GetNearbyItemCount(new Vector3i(holdingEntity.position), config.CraftingDistance, config.AllowLockedContainers, ammoItem);

                    int totalAvailable = totalLocal + nearbyCount;
                    // Example: cost 4 with 1 in the bag, 0 in the inventory and 2 nearby is 3 in
                    // total, so false is returned and nothing is removed.
                    if (totalAvailable < cost)
                    {
                        __result = false;
                        return false;
                    }

                    // Consume from local player first
                    int remaining = cost;
                    // The bag removal passes through the Bag.DecItem postfix, which with no action
                    // flag set follows EnableForCrafting and may already take the rest from nearby
                    // containers. remaining then reflects that.
                    if (remaining > 0 && holdingEntity.bag != null)
                    {
                        remaining -= holdingEntity.bag.DecItem(ammoItem, remaining, false, null);
                    }
                    if (remaining > 0 && holdingEntity.inventory != null)
                    {
                        remaining -= holdingEntity.inventory.DecItem(ammoItem, remaining, false, null);
                    }

                    // Consume from nearby containers
                    if (remaining > 0)
                    {
                        // Example: cost 4, the bag gives 1 and the inventory 0, so 3 are requested
                        // from containers.
                        int consumed = ContainerHelper.RemoveNearbyItems(new Vector3i(holdingEntity.position), config.CraftingDistance, config.AllowLockedContainers, ammoItem, remaining, null);
                        remaining -= consumed;
                    }

                    // __result is true when the removals together covered the cost.
                    __result = remaining <= 0;
                    return false;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[ProxiStack] Error in Patch_ItemActionTextureBlock_decreaseAmmo: {ex.Message}");
                    return true;
                }
            }
        }
    }
}
