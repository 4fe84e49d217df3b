/*
 * Drives the WeightlessCoins plug-in end to end through an example host that takes text commands,
 * then checks what a player would see: item weights, the purse stack at cell (0, 5), the coin
 * stack limit, the Harmony patch count and the purse slot's JSON. Each test calls Start first,
 * which sends console output into a StringWriter so messages can be asserted, and then builds the
 * host. Dispose destroys the plug-in and restores the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EquipmentAndQuickSlots;
using Example;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using WeightlessCoins;
using Xunit;

// The plug-in keeps static state and Harmony patches are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each job as a user meets it, through the example host; each test unloads the plug-in again.
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// Custom-data key holding a stored coin count. The data command writes it, and after spawn
        /// and a frame the count is added to the purse stack.
        /// </summary>
        private const string OldKey = "local.valheim.weightlesscoins.purse";
        /// <summary>
        /// Cell where the purse stack lies, matching gridX 0 and gridY 5 in the slot JSON.
        /// </summary>
        private static readonly Vector2i PurseCell = new Vector2i(0, 5);
        /// <summary>
        /// Kept so that Dispose can put the real console back after Start redirects it to log.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        private Host host;

        /// <summary>
        /// xUnit calls this after each test. Destroying the plug-in unloads it, so the next test
        /// starts with no patches and no slot. host stays null if a test fails before Start.
        /// </summary>
        public void Dispose()
        {
            if (host != null)
            {
                UnityEngine.Object.Destroy(host.Plugin);
            }
            Console.SetOut(console);
        }

        private Inventory Backpack => host.Player.GetInventory();
        /// <summary>
        /// Maximum stack size of the Coins prefab. The tests expect PurseRules.Limit while both
        /// switches are on, and 999 otherwise.
        /// </summary>
        private static int CoinLimit => ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
        /// <summary>
        /// Counts the methods patched under the plug-in's Harmony id: 13 once loaded, 0 after quit.
        /// </summary>
        private static int PatchedMethods => new Harmony(Plugin.PluginGUID).GetPatchedMethods().Count();

        private void Start(string language, params string[] commands)
        {
            // Redirected before the host is built, so that messages written during load reach log.
            Console.SetOut(log);
            host = new Host(language);
            Run(commands);
        }

        private void Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                host.Run(command);
            }
        }

        /// <summary>
        /// Single also asserts that exactly one stack of the prefab is present, and throws
        /// otherwise.
        /// </summary>
        private static ItemDrop.ItemData Item(Inventory inventory, string prefab) =>
            inventory.GetAllItems().Single(item => item.m_dropPrefab.name == prefab);

        [Fact]
        public void LoadBindsAdminOnlySettingsPatchesAndAddsTheSlotInTheSelectedLanguage()
        {
            Start("Spanish");
            foreach ((string section, string key) in new[] { ("General", "Enabled"), ("General", "WeightScale"), ("General", "Items"), ("Purse", "Enabled") })
            {
                ConfigEntryBase entry = host.Plugin.Config[section, key];
                Assert.EndsWith(" On a server with this mod, the server's value applies.", entry.Description.Description);
                Assert.True(entry.IsAdminOnly());
            }
            Assert.Equal(13, PatchedMethods);
            Assert.Contains("Coins go to the purse and weigh nothing unless the settings say otherwise.", log.ToString());
            Assert.Contains("\"label\":\"Monedero\"", API.GetSlotInfoJson("WeightlessCoinsPurse"));
        }

        [Fact]
        public void ChosenItemsWeighTheScaleAndEverythingIsNormalWhenDisabled()
        {
            // Ten Amber weigh 1 normally. At scale 0.5 the backpack holds 0.5 of Amber plus 1 of
            // unlisted Ruby, 1.5 in all, and the chest's Amber weighs 0.5. Foo is not an item and
            // is only reported.
            Start("English", "pickup Amber 10", "pickup Ruby 10", "chest Amber 10",
                "set General Items Coins, Amber, Foo", "set General WeightScale 0.5");
            Assert.Contains("Weighing 0.5 of normal: Coins, Amber. Names in Items that are not items: Foo.", log.ToString());
            Assert.Equal(0.5f, Item(Backpack, "Amber").GetWeight(), 3);
            Assert.Equal(0.05f, Item(Backpack, "Amber").GetNonStackedWeight(), 3);
            Assert.Equal(1.5f, Backpack.GetTotalWeight(), 3);
            Assert.Equal(0.5f, host.Chest.GetInventory().GetTotalWeight(), 3);

            // Once disabled, every weight is back to normal: 1 + 1 in the backpack and 1 in the
            // chest.
            Run("set General Enabled false");
            Assert.Contains("Disabled; every item has its normal weight.", log.ToString());
            Assert.Equal(2f, Backpack.GetTotalWeight(), 3);
            Assert.Equal(1f, host.Chest.GetInventory().GetTotalWeight(), 3);
        }

        [Fact]
        public void ServerValuesCatalogCopiesAndTheSpawnApplyTheSettingsAgain()
        {
            Start("English", "pickup Coins 100");
            Assert.Equal(0f, Backpack.GetTotalWeight());

            // A value received from the server applies like a local one: 100 coins at a normal 0.1
            // each, halved, weigh 5.
            Run("sync General WeightScale 0.5");
            Assert.Equal(5f, Backpack.GetTotalWeight(), 3);

            Run("copy");
            Assert.Equal(PurseRules.Limit, CoinLimit);

            // The sweep that gives stored coins back is due again only once the spawn applies.
            Run("frame", "data " + OldKey + " 7", "frame");
            // An ordinary frame leaves the stored 7 alone.
            Assert.Equal(100, Backpack.GetItemAt(PurseCell.x, PurseCell.y).m_stack);
            Run("spawn", "frame");
            // After spawn and a frame, the 7 are added: 100 + 7 = 107.
            Assert.Equal(107, Backpack.GetItemAt(PurseCell.x, PurseCell.y).m_stack);
        }

        [Fact]
        public void ThePurseSlotFollowsItsSwitch()
        {
            Start("English");
            Assert.Equal("{\"id\":\"WeightlessCoinsPurse\",\"owner\":\"local.valheim.weightlesscoins\",\"label\":\"Purse\","
                + "\"gridX\":0,\"gridY\":5,\"active\":true}", API.GetSlotInfoJson("WeightlessCoinsPurse"));
            Run("set Purse Enabled false");
            Assert.Contains("\"active\":false", API.GetSlotInfoJson("WeightlessCoinsPurse"));
        }

        [Fact]
        public void AFullSlotRowLeavesCoinsInTheBackpackWithAWarning()
        {
            // Eight slots of another owner are registered before load, so the purse finds no free
            // slot. They are removed in finally so that later tests find the row free.
            string[] taken = Enumerable.Range(0, 8).Select(i => "Other" + i).ToArray();
            foreach (string id in taken)
            {
                API.AddSlot(id, "other", id, item => true, () => true);
            }
            try
            {
                Start("English", "pickup Coins 10");
                Assert.Contains("[Warning:Weightless Coins] Equipment and Quick Slots has no free slot for the purse", log.ToString());
                // Without a free slot, the coins stay in the first backpack cell.
                Assert.Equal(new Vector2i(0, 0), Item(Backpack, "Coins").m_gridPos);
            }
            finally
            {
                Array.ForEach(taken, API.RemoveSlot);
            }
        }

        [Fact]
        public void CoinsStackPastTheLimitOnlyWhileBothSwitchesAreOn()
        {
            Start("English");
            Assert.Equal(PurseRules.Limit, CoinLimit);
            Run("set Purse Enabled false");
            Assert.Equal(999, CoinLimit);
            Run("set Purse Enabled true", "set General Enabled false");
            Assert.Equal(999, CoinLimit);
        }

        [Fact]
        public void TheNextFrameSweepsEveryCoinStackIntoThePurse()
        {
            // With the purse off, 1500 coins exceed the 999 limit and form two stacks. The next
            // frame merges them into one stack of 1500 in the purse cell.
            Start("English", "set Purse Enabled false", "pickup Coins 1500", "set Purse Enabled true");
            Assert.Equal(2, Backpack.GetAllItems().Count);
            Run("frame");
            ItemDrop.ItemData purse = Backpack.GetAllItems().Single();
            Assert.Equal(PurseCell, purse.m_gridPos);
            Assert.Equal(1500, purse.m_stack);
        }

        [Fact]
        public void AnotherItemInThePurseCellStopsTheSweep()
        {
            Start("English", "set Purse Enabled false", "pickup Coins 10", "pickup Wood 1");
            // Wood now occupies the purse cell, so the sweep must leave the coins where they are.
            Item(Backpack, "Wood").m_gridPos = PurseCell;
            Run("set Purse Enabled true", "frame");
            Assert.Equal(new Vector2i(0, 0), Item(Backpack, "Coins").m_gridPos);
        }

        [Fact]
        public void PickedUpAndPaidCoinsGoToThePurseEvenWithAFullBackpack()
        {
            // The purse is emptied in between, so the game's own stacking onto it cannot help.
            Start("English", "pickup Wood 1600", "give Coins 5");
            Assert.Equal(5, Backpack.GetItemAt(PurseCell.x, PurseCell.y).m_stack);
            Backpack.RemoveItem(Backpack.GetItemAt(PurseCell.x, PurseCell.y));
            Run("pickup Coins 10");
            Assert.Equal(10, Backpack.GetItemAt(PurseCell.x, PurseCell.y).m_stack);
        }

        [Fact]
        public void StoredCoinsAreGivenBackOnceAndAnUnreadableCountIsDropped()
        {
            Start("English", "data " + OldKey + " 2500", "frame", "spawn", "frame");
            Assert.Equal(2500, Backpack.GetItemAt(PurseCell.x, PurseCell.y).m_stack);
            // The stored 2500 comes back once, logged with thousands separators.
            Assert.Single(log.ToString().Split('\n'), line => line.Contains("2,500 coins from the earlier purse were given back."));

            // An unreadable count is removed from the player's data, adds nothing and writes no
            // second given-back line.
            Run("data " + OldKey + " abc", "spawn", "frame");
            Assert.False(host.Player.m_customData.ContainsKey(OldKey));
            Assert.Equal(2500, Backpack.GetItemAt(PurseCell.x, PurseCell.y).m_stack);
            Assert.Single(log.ToString().Split('\n'), line => line.Contains("given back"));
        }

        [Fact]
        public void ThePurseShowsItsAmountAtTheEndOfTheQuickSlotRow()
        {
            Start("English", "pickup Coins 1234567", "frame", "frame");
            InventoryGrid grid = host.Screen.m_playerGrid;
            // The amount shows thousands separators. The purse element sits on the same height,
            // -280, as the element at column 0, row 4.
            Assert.Equal("1,234,567", grid.GetElement(PurseCell.x, PurseCell.y).m_amount.text);
            Assert.Equal("(223, -280)", ((RectTransform)grid.GetElement(PurseCell.x, PurseCell.y).transform).anchoredPosition.ToString());
            Assert.Equal("(13, -280)", ((RectTransform)grid.GetElement(0, 4).transform).anchoredPosition.ToString());
            RectTransform quick = (RectTransform)host.Screen.m_player.Find("EaqsQuickSlotBkg");
            Assert.Equal("(306, 90) (50, -280)", quick.sizeDelta + " " + quick.anchoredPosition);
            Assert.False(host.Screen.m_player.Find("EaqsCustomSlotBkg").gameObject.activeSelf);
        }

        [Fact]
        public void UnloadUndoesEverything()
        {
            // After quit nothing remains: no patches, no slot, the 999 limit, and the full weight
            // of 100 coins at 0.1 each, 10, despite the 0.5 scale.
            Start("English", "set General WeightScale 0.5", "pickup Coins 100", "quit");
            Assert.Equal(0, PatchedMethods);
            Assert.Null(API.GetSlotInfoJson("WeightlessCoinsPurse"));
            Assert.Equal(999, CoinLimit);
            Assert.Equal(10f, Backpack.GetTotalWeight(), 3);
            // Toggling the purse after unload no longer changes the limit.
            Run("set Purse Enabled false", "set Purse Enabled true");
            Assert.Equal(999, CoinLimit);
        }
    }
}
