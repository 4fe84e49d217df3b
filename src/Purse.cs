/*
 * Gives coins a cell of their own in the player's inventory, through a slot that a soft-dependency
 * slot mod provides and that is reached only by reflection. Register adds the slot with IsCoin as
 * its filter and PurseOn as its switch. Slot reads the slot's cell back from the mod's JSON, and
 * every coin rule here depends on it returning true. Any inventory change sets sweepDue; the next
 * local Player.Update then returns stored coins and merges every coin stack into that cell.
 * AddItem and CanAddItem patches send incoming coins straight to the cell, and UI postfixes move
 * the cell beside the quick slots and adjust the backgrounds. ApplyStack raises the coin stack
 * limit while the purse is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeightlessCoins
{
    // A slot of their own for coins beside the quick slots: coins leave the backpack
    // for the purse, and the stack limit is lifted for coins only.
    internal static class Purse
    {
        /// <summary>
        /// The prefab name looked up in ObjectDB, and also the name compared against the string
        /// overload of AddItem.
        /// </summary>
        internal const string CoinPrefab = "Coins";
        internal const string SlotModGuid = "randyknapp.mods.equipmentandquickslots";

        // The id of the purse slot in the slot mod.
        private const string SlotId = "WeightlessCoinsPurse";
        /// <summary>
        /// Passed to AddSlot as the owner, and the prefix of OldKey, the custom data key that
        /// GiveBack reads.
        /// </summary>
        private const string PluginId = Plugin.PluginGUID;
        private const string OldKey = PluginId + ".purse";

        private static Type api;
        private static MethodInfo slotInfo;
        /// <summary>
        /// True only after AddSlot has returned true; Slot and Unregister do nothing while it is
        /// false.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Stays 0 until ApplyStack first sees a coin limit other than Limit; a zero value stops
        /// both restore paths from writing.
        /// </summary>
        private static int normalStack;

        /// <summary>
        /// These patterns read integers, possibly negative, straight out of the slot JSON without
        /// parsing it; only the first gridX and gridY match are used.
        /// </summary>
        private static readonly Regex SlotX = new Regex("\"gridX\"\\s*:\\s*(-?\\d+)");
        private static readonly Regex SlotY = new Regex("\"gridY\"\\s*:\\s*(-?\\d+)");
        private static readonly Regex SlotActive = new Regex("\"active\"\\s*:\\s*true");
        /// <summary>
        /// Reused for each Place call and cleared at its start, so only the current frame's cells
        /// are shifted.
        /// </summary>
        private static readonly List<RectTransform> QuickCells = new List<RectTransform>();

        private static GameObject Prefab =>
            ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(CoinPrefab);
        private static ItemDrop.ItemData PrefabItem => Prefab == null ? null : Prefab.GetComponent<ItemDrop>()?.m_itemData;
        private static ItemDrop.ItemData.SharedData Coin => PrefabItem?.m_shared;

        /// <summary>
        /// Any item whose shared name equals that of the Coins prefab counts as a coin. While the
        /// catalog has no Coins prefab, nothing does.
        /// </summary>
        internal static bool IsCoin(ItemDrop.ItemData item) =>
            Coin is ItemDrop.ItemData.SharedData coin && item?.m_shared != null && item.m_shared.m_name == coin.m_name;

        // Lifts the coin stack limit while the purse is on and restores the normal
        // one otherwise.
        internal static void ApplyStack()
        {
            ItemDrop.ItemData.SharedData coin = Coin;
            if (coin == null)
            {
                return;
            }
            // The current limit is recorded as the normal one only when it is not Limit. A second
            // ApplyStack while the purse is on therefore keeps the old value instead of recording
            // Limit.
            if (coin.m_maxStackSize != PurseRules.Limit)
            {
                normalStack = coin.m_maxStackSize;
            }
            if (Plugin.PurseOn)
            {
                coin.m_maxStackSize = PurseRules.Limit;
            }
            else if (normalStack > 0)
            {
                coin.m_maxStackSize = normalStack;
            }
        }

        internal static void RestoreStack()
        {
            ItemDrop.ItemData.SharedData coin = Coin;
            if (coin != null && normalStack > 0)
            {
                coin.m_maxStackSize = normalStack;
            }
        }

        internal static void Register(string label)
        {
            try
            {
                // An assembly-qualified name, so the result is null when the slot mod is not
                // loaded. That case ends in the "not installed" path without throwing.
                api = Type.GetType("EquipmentAndQuickSlots.API, EquipmentAndQuickSlots");
                MethodInfo addSlot = api?.GetMethod("AddSlot");
                slotInfo = api?.GetMethod("GetSlotInfoJson");
                if (addSlot == null || slotInfo == null)
                {
                    Plugin.Log.LogInfo("Equipment and Quick Slots is not installed; coins stay in the backpack, without a stack limit.");
                    return;
                }
                // Any slot left under the same id is removed first, so adding it again does not
                // clash with an existing one.
                api.GetMethod("RemoveSlot")?.Invoke(null, new object[] { SlotId });
                // The two delegates let the slot mod test items with IsCoin and re-check PurseOn,
                // so turning the setting off takes effect without registering again.
                registered = (bool)addSlot.Invoke(null, new object[] { SlotId, PluginId, label,
                    (Func<ItemDrop.ItemData, bool>)IsCoin, (Func<bool>)(() => Plugin.PurseOn) });
                if (registered)
                {
                    Plugin.Log.LogInfo("Purse slot added beside the quick slots.");
                }
                else
                {
                    Plugin.Log.LogWarning("Equipment and Quick Slots has no free slot for the purse; coins stay in the backpack.");
                }
            }
            catch (Exception exception)
            {
                registered = false;
                Plugin.Log.LogWarning("Could not add the purse slot: " + exception);
            }
        }

        internal static void Unregister()
        {
            if (!registered)
            {
                return;
            }
            // Cleared before the call, so a removal that throws is not attempted a second time.
            registered = false;
            try
            {
                api?.GetMethod("RemoveSlot")?.Invoke(null, new object[] { SlotId });
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not remove the purse slot: " + exception);
            }
        }

        // The purse cell, as the slot mod reports it; false while the purse is off
        // or its slot is not active.
        private static bool Slot(out Vector2i cell)
        {
            // Any false return leaves cell at (-1, -1).
            cell = new Vector2i(-1, -1);
            if (!registered || !Plugin.PurseOn || slotInfo == null)
            {
                return false;
            }
            // The slot info must mention "active": true and carry both coordinates. For example,
            // "gridX": 3 with "gridY": -1 gives cell (3, -1), which the final check rejects.
            string info = slotInfo.Invoke(null, new object[] { SlotId }) as string;
            if (string.IsNullOrEmpty(info) || !SlotActive.IsMatch(info))
            {
                return false;
            }
            Match x = SlotX.Match(info);
            Match y = SlotY.Match(info);
            if (!x.Success || !y.Success)
            {
                return false;
            }
            cell = new Vector2i(int.Parse(x.Groups[1].Value), int.Parse(y.Groups[1].Value));
            return cell.x >= 0 && cell.y >= 0;
        }

        private static Player Owner(Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            // Compared by reference, so container inventories and any other inventory yield null
            // and are left to the game's normal rules.
            return player != null && inventory != null && ReferenceEquals(inventory, player.GetInventory()) ? player : null;
        }

        // Moves the purse cell to the end of the quick slot row and shifts that row
        // a little to make room.
        private static bool Place(List<InventoryElement> elements)
        {
            if (!Slot(out Vector2i target))
            {
                return false;
            }
            // The quick slot row is taken to be the grid row whose index equals the value
            // GetVisibleRows returns.
            int quickRow = (int)api.GetMethod("GetVisibleRows").Invoke(null, null);
            InventoryElement slot = null;
            InventoryElement first = null;
            int shown = 0;
            QuickCells.Clear();
            foreach (InventoryElement element in elements)
            {
                if (element == null)
                {
                    continue;
                }
                Vector2i position = element.Position;
                if (position == target)
                {
                    slot = element;
                }
                // Only visible cells in the first six columns of that row count as quick slots;
                // the cell at column 0 is the anchor for the layout.
                if (position.y == quickRow && position.x < MostQuickSlots && element.gameObject.activeSelf)
                {
                    shown++;
                    QuickCells.Add((RectTransform)element.transform);
                    if (position.x == 0)
                    {
                        first = element;
                    }
                }
            }
            // The cells must share a parent, because anchored positions are only comparable under
            // the same parent; otherwise the layout is left untouched.
            if (slot == null || first == null || !slot.gameObject.activeSelf
                || slot.transform.parent != first.transform.parent)
            {
                return false;
            }
            // Read before the shift loop moves the first cell. For example, with the first cell at
            // x 100 and three quick cells, they move to 113, 183 and 253, and the purse goes to
            // 100 + 13 + 3·70 = 323, one step past the last cell.
            Vector2 row = ((RectTransform)first.transform).anchoredPosition;
            Vector2 shift = new Vector2(RowShift, 0f);
            foreach (RectTransform cell in QuickCells)
            {
                cell.anchoredPosition += shift;
            }
            ((RectTransform)slot.transform).anchoredPosition = new Vector2(
                row.x + RowShift + shown * CellStep, row.y);
            // Kept for BackgroundPatch, which sizes the quick slot background from this count.
            quickShown = shown;
            return true;
        }

        // Sizes of the cells and of the slot mod's backgrounds.
        private const float CellStep = 70f;
        private const float BackgroundStep = 74f;
        private const float BackgroundEdge = 10f;
        private const float BackgroundDetached = 84f;
        private const float BackgroundHeight = 90f;
        private const float RowShift = 13f;
        private const int MostQuickSlots = 6;
        /// <summary>
        /// Set by PlacePatch each time the player grid redraws, and read every frame by
        /// BackgroundPatch.
        /// </summary>
        private static int quickShown;
        private static bool besideQuick;

        // Shows the coin amount with thousands separators, since a coin stack may
        // go far beyond the usual limit.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        private static class AmountPatch
        {
            [HarmonyPostfix]
            private static void Postfix(List<InventoryElement> ___m_elements, Inventory ___m_inventory)
            {
                if (!Plugin.PurseOn || ___m_inventory == null || ___m_elements == null)
                {
                    return;
                }
                foreach (ItemDrop.ItemData item in ___m_inventory.GetAllItems())
                {
                    if (!IsCoin(item))
                    {
                        continue;
                    }
                    foreach (InventoryElement element in ___m_elements)
                    {
                        if (element != null && element.m_amount != null && element.m_used && element.Position == item.m_gridPos)
                        {
                            element.m_amount.text = PurseRules.Show(item.m_stack);
                            break;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        private static class PlacePatch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(InventoryGrid __instance, List<InventoryElement> ___m_elements)
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || !ReferenceEquals(__instance, gui.m_playerGrid) || ___m_elements == null
                    || Player.m_localPlayer == null)
                {
                    return;
                }
                // Cleared before the attempt, so an exception leaves the backgrounds alone.
                besideQuick = false;
                try
                {
                    besideQuick = Place(___m_elements);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Could not place the purse beside the quick slots: " + exception);
                }
            }
        }

        // Widens the quick slot background for the purse cell and hides the slot
        // mod's own background for the custom slot.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class BackgroundPatch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(InventoryGui __instance)
            {
                // Runs every frame, so each change below is guarded by the size that was measured.
                if (!besideQuick || __instance.m_player == null || !InventoryGui.IsVisible())
                {
                    return;
                }
                // Widened only while the width still equals the unwidened size. For example, six
                // quick cells give 6·74 + 10 = 454; after widening to 528 and moving 50 to the
                // right, the check fails on later frames, so the change is not repeated.
                if (__instance.m_player.Find("EaqsQuickSlotBkg") is RectTransform quickBox && quickBox.gameObject.activeSelf
                    && Mathf.Abs(quickBox.sizeDelta.x - (quickShown * BackgroundStep + BackgroundEdge)) < 0.5f)
                {
                    quickBox.sizeDelta = new Vector2(quickBox.sizeDelta.x + BackgroundStep, quickBox.sizeDelta.y);
                    quickBox.anchoredPosition += new Vector2(50f, 0f);
                }
                // Only a background sized 84 by 90 is hidden; backgrounds of any other size stay
                // visible.
                if (__instance.m_player.Find("EaqsCustomSlotBkg") is RectTransform box && box.gameObject.activeSelf
                    && Mathf.Abs(box.sizeDelta.x - BackgroundDetached) < 0.5f
                    && Mathf.Abs(box.sizeDelta.y - BackgroundHeight) < 0.5f)
                {
                    box.gameObject.SetActive(false);
                }
            }
        }

        // Any change to an inventory schedules a sweep of the coins into the purse.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
        private static class ChangedPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Set for every inventory, containers included. The sweep itself calls Changed and
                // sets this again, but the pass that follows finds no stray coins and stops
                // without calling Changed.
                sweepDue = true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class SweepPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                if (!sweepDue || !ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    return;
                }
                // Cleared before the work, so a throwing sweep is not retried on every frame; the
                // next inventory change schedules it again.
                sweepDue = false;
                try
                {
                    // Stored coins are returned first, so the sweep that follows merges them
                    // together with any coins already there.
                    GiveBack(__instance);
                    Sweep(__instance);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Could not move coins to the purse: " + exception);
                }
            }
        }

        internal static void SweepSoon()
        {
            sweepDue = true;
        }

        // Moves every coin stack into the purse cell: the first one found takes the
        // cell when it is free, the rest are merged into it.
        private static void Sweep(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null || Coin == null || !Slot(out Vector2i cell))
            {
                return;
            }
            // A non-coin item in the purse cell blocks the whole sweep, and everything stays where
            // it is.
            ItemDrop.ItemData occupant = inventory.GetItemAt(cell.x, cell.y);
            if (occupant != null && !IsCoin(occupant))
            {
                return;
            }
            List<ItemDrop.ItemData> coins = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!ReferenceEquals(item, occupant) && IsCoin(item))
                {
                    (coins ?? (coins = new List<ItemDrop.ItemData>())).Add(item);
                }
            }
            if (coins == null)
            {
                return;
            }
            // Example: with an empty cell and stacks of 40 and 25 elsewhere, the 40 is moved into
            // the cell by changing its grid position, and the 25 is removed and added to it,
            // giving 65. A stack is added only after RemoveItem has succeeded.
            foreach (ItemDrop.ItemData item in coins)
            {
                if (occupant == null)
                {
                    item.m_gridPos = cell;
                    occupant = item;
                    continue;
                }
                int stack = item.m_stack;
                if (inventory.RemoveItem(item))
                {
                    occupant.m_stack = PurseRules.Add(occupant.m_stack, stack);
                }
            }
            // Called once, after all stacks have moved, and only when there was something to move.
            Changed?.Invoke(inventory, new object[] { false, false });
        }

        private static readonly MethodInfo Changed = AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Starts true, so the first update of the local player sweeps.
        /// </summary>
        private static bool sweepDue = true;

        // While the purse is in place, coins always fit into the player's inventory.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(ItemDrop.ItemData), typeof(int))]
        private static class RoomForItemPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only turns a false result into true, and only for the local player's inventory
                // with an active purse cell, where Deposit will take the coins.
                if (!__result && Owner(__instance) != null && IsCoin(item) && Slot(out _))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(GameObject), typeof(int))]
        private static class RoomForPrefabPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, GameObject prefab, ref bool __result)
            {
                if (!__result && Owner(__instance) != null && prefab != null
                    && IsCoin(prefab.GetComponent<ItemDrop>()?.m_itemData) && Slot(out _))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
        private static class PickupPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The ContainsItem check lets an item already in the inventory take the normal
                // path. Returning false skips the game's AddItem; the picked item's amount is
                // added to the purse, and the item object itself is not inserted.
                if (!(Owner(__instance) is Player player) || !IsCoin(item) || __instance.ContainsItem(item)
                    || !Deposit(player, item.m_stack))
                {
                    return true;
                }
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(bool), typeof(bool))]
        private static class PaidPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, string name, int stack, ref ItemDrop.ItemData __result)
            {
                Player player = Owner(__instance);
                ItemDrop.ItemData coin = PrefabItem;
                // Matched on the prefab name. A failed Deposit falls through to the game's method.
                if (player == null || name != CoinPrefab || coin == null || !Deposit(player, stack))
                {
                    return true;
                }
                // The caller receives a fresh clone carrying the amount, while the coins
                // themselves have already been merged into the purse.
                __result = coin.Clone();
                __result.m_stack = stack;
                __result.m_dropPrefab = Prefab;
                return false;
            }
        }

        private static bool Deposit(Player player, int coins)
        {
            Inventory inventory = player.GetInventory();
            GameObject prefab = Prefab;
            ItemDrop.ItemData item = PrefabItem;
            // Every false return means nothing was added, and the caller falls back to the game's
            // normal handling.
            if (coins <= 0 || inventory == null || item == null || !Slot(out Vector2i cell))
            {
                return false;
            }
            ItemDrop.ItemData occupant = inventory.GetItemAt(cell.x, cell.y);
            if (occupant != null && !IsCoin(occupant))
            {
                return false;
            }
            if (occupant != null)
            {
                // Example: a purse holding 100 that receives 50 ends at 150, capped at
                // PurseRules.Limit.
                occupant.m_stack = PurseRules.Add(occupant.m_stack, coins);
            }
            else
            {
                // A clone, so the prefab's own item data never lands in the inventory.
                occupant = item.Clone();
                occupant.m_dropPrefab = prefab;
                occupant.m_stack = coins;
                occupant.m_gridPos = cell;
                // Appended straight to the item list, already placed at the purse cell.
                inventory.GetAllItems().Add(occupant);
            }
            Changed?.Invoke(inventory, new object[] { false, false });
            return true;
        }

        // Coins an earlier version kept in the player's custom data go back into the
        // purse, or else the backpack, once.
        private static void GiveBack(Player player)
        {
            // Reads a coin count stored under OldKey in the player's custom data.
            if (player.m_customData == null || !player.m_customData.TryGetValue(OldKey, out string stored))
            {
                return;
            }
            int coins = PurseRules.Parse(stored);
            // When neither the purse nor the backpack takes the coins, the key is kept, so the
            // next sweep tries again.
            if (coins > 0 && !Deposit(player, coins) && !player.GetInventory().AddItem(Prefab, coins))
            {
                return;
            }
            // An unreadable or zero count is removed without a log line.
            player.m_customData.Remove(OldKey);
            if (coins > 0)
            {
                Plugin.Log.LogInfo(PurseRules.Show(coins) + " coins from the earlier purse were given back.");
            }
        }
    }

    // Coin counts are capped at the limit and never wrap; a stored counter that
    // cannot be read counts as no coins.
    internal static class PurseRules
    {
        internal const int Limit = 1000000000;

        /// <summary>
        /// A negative stack counts as 0. For example, 999,999,990 + 20 is summed as a long to
        /// 1,000,000,010 and returned as 1,000,000,000.
        /// </summary>
        internal static int Add(int stack, int coins)
        {
            if (stack < 0)
            {
                stack = 0;
            }
            // With nothing to add, the stack is only clamped to Limit.
            if (coins <= 0)
            {
                return Limit < stack ? Limit : stack;
            }
            long sum = (long)stack + coins;
            return sum <= Limit ? (int)sum : Limit;
        }

        internal static int Parse(string stored)
        {
            // NumberStyles.None rejects signs and spaces, so "-5" and "abc" both give 0.
            // "5000000000" fits in a long and is capped to Limit.
            return long.TryParse(stored, NumberStyles.None, CultureInfo.InvariantCulture, out long coins)
                ? coins <= Limit ? (int)coins : Limit
                : 0;
        }

        /// <summary>
        /// A negative count shows as 0.
        /// </summary>
        internal static string Show(int coins) => (coins < 0 ? 0 : coins).ToString("#,0", CultureInfo.InvariantCulture);
    }
}
