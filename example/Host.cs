/*
 * The example host: does the part of BepInEx (loading the plug-in) and of the game (a small world,
 * its frames and events) on the stand-ins of stubs/, one typed command at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Jotunn.Managers;
using UnityEngine;
using WeightlessCoins;

namespace Example
{
    /// <summary>
    /// Builds the whole world once in the constructor and then changes it only through Run, so
    /// every typed command acts on the same plug-in, player, chest and screen.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Printed once by Program at start and again after any unknown command.
        /// </summary>
        public const string Commands = "Commands: set SECTION KEY VALUE, sync SECTION KEY VALUE, spawn, pickup PREFAB AMOUNT, "
            + "give PREFAB AMOUNT, chest PREFAB AMOUNT, data KEY VALUE, copy, frame, show, quit";
        // The id under which the plug-in adds its purse slot to the slot mod.
        private const string PurseSlot = "WeightlessCoinsPurse";
        /// <summary>
        /// Only the first three cells of the row under the inventory's own rows are shown as quick
        /// slots. The constructor hides the rest of that row.
        /// </summary>
        private const int QuickSlots = 3;
        /// <summary>
        /// Gives each background its width: slots times 74 plus 10. Three quick slots make a box
        /// 232 wide, one purse slot a box 84 wide, and no slot a box 10 wide.
        /// </summary>
        private const float SlotWidth = 74f;
        /// <summary>
        /// Matches the 70-unit spacing that InventoryGrid.UpdateGui uses, so a background for row 4
        /// sits at y = -280, level with that row's cells.
        /// </summary>
        private const float RowHeight = 70f;

        // Prefab name, shared name, weight of one, stack limit.
        private static readonly (string, string, float, int)[] Items =
        {
            ("Coins", "$item_coins", 0.1f, 999),
            ("Amber", "$item_amber", 0.1f, 20),
            ("Ruby", "$item_ruby", 0.1f, 20),
            ("Wood", "$item_wood", 2f, 50)
        };

        /// <summary>
        /// The order matters. The language is set before the plug-in is added. Activating the
        /// catalog then runs its Awake, which makes it ObjectDB.instance, while the plug-in is
        /// already present.
        /// </summary>
        public Host(string language)
        {
            Localization.instance.SetLanguage(language);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Catalog().gameObject.SetActive(true);
            Player = new GameObject("Player").AddComponent<Player>();
            // Lets the slot mod's GetVisibleRows read this player's inventory height, which gives
            // the purse its gridY.
            Player.m_localPlayer = Player;
            Chest = new GameObject("Chest").AddComponent<Container>();
            Screen = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // The grid and both backgrounds hang under this transform, which is how Show later
            // finds the backgrounds by name.
            Screen.m_player = new GameObject("Player", typeof(RectTransform)).transform;
            Screen.m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
            Screen.m_playerGrid.transform.parent = Screen.m_player;
            // As the slot mod lays it out: three quick slots, and the cell of the purse slot.
            Inventory inventory = Player.GetInventory();
            // The player inventory is 8 by 4, so the quick slots use row 4 and the custom slots
            // use row 5.
            int quickRow = inventory.GetHeight();
            // Holds the purse's column, or -1 when the slot mod is absent or reports no such slot.
            // Since -1 matches no column, the whole custom row is then hidden.
            int purse = SlotInfo() is string info ? JsonDocument.Parse(info).RootElement.GetProperty("gridX").GetInt32() : -1;
            // Builds two rows below the inventory's four: 6 rows of 8 elements, 48 in all.
            Screen.m_playerGrid.SetInventory(inventory, quickRow + 2);
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                Screen.m_playerGrid.GetElement(x, quickRow).gameObject.SetActive(x < QuickSlots);
                // In the custom row, only the purse's cell is shown; for example, with gridX 0
                // only element (0, 5) is active.
                Screen.m_playerGrid.GetElement(x, quickRow + 1).gameObject.SetActive(x == purse);
            }
            Background("EaqsQuickSlotBkg", QuickSlots, quickRow);
            // With no purse, the custom background still exists, but it covers zero slots.
            Background("EaqsCustomSlotBkg", purse < 0 ? 0 : 1, quickRow + 1);
        }

        public Plugin Plugin { get; }
        public Player Player { get; }
        public Container Chest { get; }
        public InventoryGui Screen { get; }

        // Runs one command; false after quit.
        public bool Run(string line)
        {
            // Splits into at most four parts, so the last part keeps any spaces. For example,
            // "data a b c d" gives ["data", "a", "b", "c d"].
            string[] words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A blank or all-space line maps to the empty command, which does nothing.
            string command = words.Length == 0 ? "" : words[0];
            try
            {
                switch (command)
                {
                    case "set":
                    case "sync":
                        Setting(command, words);
                        break;
                    case "":
                        break;
                    case "spawn":
                        Player.OnSpawned();
                        break;
                    case "pickup":
                        // Prefab and Amount throw before anything changes when the name or amount
                        // is bad. The clone gets its own stack count and drop prefab but keeps the
                        // catalog's SharedData.
                        ItemDrop.ItemData item = Prefab(words).GetComponent<ItemDrop>().m_itemData.Clone();
                        item.m_stack = Amount(words);
                        item.m_dropPrefab = Prefab(words);
                        Inventory inventory = Player.GetInventory();
                        // Adds only after CanAddItem agrees. CanAddItem compares free room with
                        // the clone's stack.
                        Console.WriteLine(inventory.CanAddItem(item) && inventory.AddItem(item) ? "Picked up." : "No room.");
                        break;
                    case "give":
                        // The check uses the prefab overload of CanAddItem. The add then uses the
                        // long string overload, which returns null when nothing was added.
                        bool room = Player.GetInventory().CanAddItem(Prefab(words), Amount(words));
                        // words[1] exists here, because Prefab already threw if it did not.
                        Console.WriteLine(room && Player.GetInventory().AddItem(words[1], Amount(words), 1, 0, 0L, "", false, false) != null
                            ? "Given." : "No room.");
                        break;
                    case "chest":
                        // Makes no separate check: this AddItem overload tests room itself and
                        // returns false without adding anything.
                        Console.WriteLine(Chest.GetInventory().AddItem(Prefab(words), Amount(words)) ? "Stored." : "No room.");
                        break;
                    case "data":
                        if (words.Length < 3)
                        {
                            throw new FormatException("Usage: data KEY VALUE");
                        }
                        // Joins every word after the key, so "data note two words" stores "two
                        // words".
                        Player.m_customData[words[1]] = string.Join(" ", words.Skip(2));
                        break;
                    case "copy":
                        // Builds a fresh catalog from the Items table, whose prefabs carry the
                        // table's values. Because that catalog is never activated, its Awake never
                        // runs, and ObjectDB.instance stays the current object.
                        ObjectDB.instance.CopyOtherDB(Catalog());
                        break;
                    case "frame":
                        // Marks the screen visible first, so InventoryGui.IsVisible is true for
                        // the updates that follow. UpdateGui then places the cells and fills their
                        // amount text.
                        Screen.Show();
                        Player.Update();
                        Screen.m_playerGrid.UpdateGui();
                        Screen.Update();
                        break;
                    case "show":
                        Show();
                        break;
                    case "quit":
                        // Tears the plug-in down before the last listing, so that listing shows
                        // the world after the teardown.
                        UnityEngine.Object.Destroy(Plugin);
                        Show();
                        return false;
                    default:
                        Console.WriteLine("Unknown command: " + line.Trim() + ". " + Commands);
                        break;
                }
            }
            catch (FormatException exception)
            {
                Console.WriteLine(exception.Message);
            }
            return true;
        }

        /// <summary>
        /// Needs a section and key that are bound in the plug-in's config. A missing value counts
        /// as empty text. "set" parses the text into the entry and raises SettingChanged only if
        /// the value differs. "sync" goes through SynchronizationManager, which changes only
        /// admin-only entries and skips SettingChanged.
        /// </summary>
        private void Setting(string command, string[] words)
        {
            string value = words.Length > 3 ? words[3] : "";
            if (words.Length < 3 || Plugin.Config[words[1], words[2]] == null)
            {
                throw new FormatException("No such setting: " + string.Join(" ", words.Skip(1).Take(2)));
            }
            try
            {
                if (command == "set")
                {
                    Plugin.Config[words[1], words[2]].SetSerializedValue(value);
                }
                else
                {
                    SynchronizationManager.Synchronize(Plugin.Config, words[1], words[2], value);
                }
            }
            catch (FormatException)
            {
                // Turns a failed conversion into a message that names the setting and the rejected
                // text.
                throw new FormatException($"Not a value for {words[1]} {words[2]}: {value}");
            }
        }

        private static GameObject Prefab(string[] words)
        {
            // Uses the current ObjectDB.instance, so after "copy" lookups go to the copied list.
            return ObjectDB.instance.GetItemPrefab(words.Length > 1 ? words[1] : "")
                ?? throw new FormatException("No such item: " + (words.Length > 1 ? words[1] : "(none)"));
        }

        private static int Amount(string[] words)
        {
            // Accepts only whole numbers above zero: "150" passes, while "0", "-3", "ten" or a
            // missing amount throw.
            return words.Length > 2 && int.TryParse(words[2], out int amount) && amount > 0
                ? amount : throw new FormatException("Not an amount: " + (words.Length > 2 ? words[2] : "(none)"));
        }

        // A catalog of the items above, its object still inactive, so its Awake has not run.
        private static ObjectDB Catalog()
        {
            // Each call makes new prefab objects, so two catalogs never share an item's
            // SharedData.
            GameObject holder = new GameObject("ObjectDB");
            holder.SetActive(false);
            ObjectDB database = holder.AddComponent<ObjectDB>();
            foreach ((string prefab, string shared, float weight, int stack) in Items)
            {
                ItemDrop drop = new GameObject(prefab).AddComponent<ItemDrop>();
                // One SharedData per kind, which every clone of this prefab's item data then
                // shares.
                drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = shared, m_weight = weight, m_maxStackSize = stack };
                database.m_items.Add(drop.gameObject);
            }
            return database;
        }

        private void Background(string name, int slots, int row)
        {
            RectTransform box = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            box.parent = Screen.m_player;
            // For example, three slots at row 4 give 232 by 90 at (0, -280).
            box.sizeDelta = new Vector2(slots * SlotWidth + 10f, 90f);
            box.anchoredPosition = new Vector2(0f, -row * RowHeight);
        }

        private void Show()
        {
            Contents("Player", Player.GetInventory());
            Contents("Chest", Chest.GetInventory());
            // Reads the coin prefab from the current catalog, so the printed limit reflects any
            // change made to that prefab.
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            Console.WriteLine("Coin stack limit: " + coins.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            string info = SlotInfo();
            Console.WriteLine("Purse slot: " + (info ?? "none"));
            if (info != null)
            {
                JsonElement slot = JsonDocument.Parse(info).RootElement;
                // A cell outside the grid built in the constructor gives null. The line then
                // prints empty text and "nowhere".
                InventoryElement purse = Screen.m_playerGrid.GetElement(slot.GetProperty("gridX").GetInt32(), slot.GetProperty("gridY").GetInt32());
                // Positions are only set by UpdateGui, so before any "frame" each cell still sits
                // where it was created.
                Console.WriteLine($"Purse on screen: \"{purse?.m_amount.text}\" at {Position(purse?.transform)}");
            }
            int quickRow = Player.GetInventory().GetHeight();
            Console.WriteLine("Quick slots on screen at: " + string.Join(" ",
                Enumerable.Range(0, QuickSlots).Select(x => Position(Screen.m_playerGrid.GetElement(x, quickRow).transform))));
            foreach (string name in new[] { "EaqsQuickSlotBkg", "EaqsCustomSlotBkg" })
            {
                RectTransform box = (RectTransform)Screen.m_player.Find(name);
                Console.WriteLine($"{name}: {box.sizeDelta.x} x {box.sizeDelta.y} at {box.anchoredPosition}, "
                    + (box.gameObject.activeSelf ? "shown" : "hidden"));
            }
        }

        private static void Contents(string owner, Inventory inventory)
        {
            // Prints the inventory's stored total, which is recomputed only in Changed, while each
            // item's weight below is computed on demand.
            Console.WriteLine($"{owner}: total weight {Number(inventory.GetTotalWeight())}");
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                Console.WriteLine($"  {item.m_dropPrefab?.name} at {item.m_gridPos}: {item.m_stack}, weight {Number(item.GetWeight())}"
                    + $" ({Number(item.GetNonStackedWeight())} each)");
            }
        }

        /// <summary>
        /// Prints up to three decimals with a dot: 0.1 times 150 shows as "15".
        /// </summary>
        private static string Number(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// A missing or non-RectTransform transform prints "nowhere".
        /// </summary>
        private static string Position(Transform transform) => (transform as RectTransform)?.anchoredPosition.ToString() ?? "nowhere";

        // The purse slot as the slot mod reports it; null without the slot mod.
        private static string SlotInfo()
        {
            // When the slot mod's assembly cannot be loaded, calling PurseInfo throws
            // FileNotFoundException, and that is read as no purse slot.
            try
            {
                return PurseInfo();
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeping this call in its own non-inlined method means the slot mod's assembly is
        /// resolved only when PurseInfo is compiled, inside SlotInfo's try, and not when SlotInfo
        /// itself is.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string PurseInfo() => EquipmentAndQuickSlots.API.GetSlotInfoJson(PurseSlot);
    }
}
