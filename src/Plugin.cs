/*
 * Scales the weight of chosen items and drives the coin purse from a few server-synchronised
 * settings. Awake binds the settings, applies every Harmony patch in the assembly, and routes
 * local edits and server synchronisation to Apply. Apply also runs when the item catalog is built
 * or copied and when the local player spawns. Apply turns the Items list into a set of shared item
 * names and a factor, which two weight postfixes read on every weight query. It then updates the
 * coin stack limit, schedules a coin sweep and recounts loaded inventories, and OnDestroy undoes
 * each of these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WeightlessCoins
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(Purse.SlotModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes exactly the patches
        /// made here.
        /// </summary>
        public const string PluginGUID = "local.valheim.weightlesscoins";
        public const string PluginName = "Weightless Coins";
        public const string PluginVersion = "1.0.0";

        private static ConfigEntry<bool> active;
        private static ConfigEntry<float> weightScale;
        private static ConfigEntry<string> items;
        private static ConfigEntry<bool> purse;
        /// <summary>
        /// The shared empty set that switches scaling off. tokens always points at this set or at a
        /// fresh one returned by WeightRules.Tokens, and no set is changed after it is assigned, so
        /// a set that Weigh is reading never changes under it.
        /// </summary>
        private static readonly HashSet<string> Nothing = new HashSet<string>();
        /// <summary>
        /// Looked up once by reflection. If it is not found, the field is null and Refresh returns
        /// without recounting.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdateTotalWeight =
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");
        /// <summary>
        /// tokens and factor together define the scaling; the start values (no names, factor 1)
        /// leave every weight as it is.
        /// </summary>
        private static HashSet<string> tokens = Nothing;
        private static float factor = 1f;
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// False until Awake has bound the settings, so anything asking earlier sees the purse as
        /// off. The purse needs both the master switch and its own switch.
        /// </summary>
        internal static bool PurseOn => active != null && active.Value && purse.Value;

        // The log repeats a report only when it has changed.
        private static string lastReport;
        private Harmony harmony;

        /// <summary>
        /// The settings are bound before PatchAll and Register, because the patches and the PurseOn
        /// delegate handed to the slot mod read them. Apply comes last; if the catalog does not
        /// exist yet, ApplyRules leaves scaling off until the ObjectDB.Awake postfix calls Apply
        /// again.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            active = Bind("General", "Enabled", true, "Turn the whole mod on or off.");
            purse = Bind("Purse", "Enabled", true,
                "Give coins a purse slot of their own beside the quick slots (needs Equipment and Quick Slots), bring every coin there, and lift the stack limit for coins. Switched off, coins go back to the backpack.");
            weightScale = Bind("General", "WeightScale", 0f,
                "Share of the normal weight that is kept, from 0 (weightless) to 1 (normal weight). Example: 0.5 halves it.");
            items = Bind("General", "Items", "Coins",
                "Item prefab names the weight change applies to, separated by commas. Example: Coins, Amber, Ruby");

            harmony = new Harmony(PluginGUID);
            harmony.PatchAll(typeof(Plugin).Assembly);
            SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
            Config.SettingChanged += OnSettingChanged;

            Logger.LogInfo("Coins go to the purse and weigh nothing unless the settings say otherwise.");
            // The label is chosen once, from the language selected at load; any other language, or
            // no Localization instance, gets "Purse".
            Purse.Register((Localization.instance != null
                && Localization.instance.GetSelectedLanguage() == "Spanish") ? "Monedero" : "Purse");
            Apply();
        }

        private void OnDestroy()
        {
            // Both handlers are detached first, so no Apply runs while the mod is being taken
            // down.
            SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
            Config.SettingChanged -= OnSettingChanged;
            harmony?.UnpatchSelf();

            Purse.Unregister();
            Purse.RestoreStack();
            // With no names and factor 1, Weigh changes nothing, so the Refresh that follows
            // recounts every inventory at normal weight.
            tokens = Nothing;
            factor = 1f;
            Refresh();
        }

        private static void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            Apply();
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            Apply();
        }

        // Every setting is admin only, so on a server with this mod the server's
        // values apply to everyone.
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description)
        {
            // The description gets a suffix about the server value, and every entry is marked
            // IsAdminOnly.
            return Config.Bind(section, key, value, new ConfigDescription(
                description + " On a server with this mod, the server's value applies.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // Valheim separates the mass of a whole stack from the mass of one piece.
        private static void Weigh(ItemDrop.ItemData item, ref float weight)
        {
            // Read once into a local, so the count check and the lookup use the same set even if
            // Apply swaps tokens in between.
            HashSet<string> names = tokens;
            if (names.Count == 0)
            {
                return;
            }
            string shared = item?.m_shared?.m_name;
            if (shared != null && names.Contains(shared))
            {
                weight *= factor;
            }
        }

        /// <summary>
        /// Both the stack weight and the single-piece weight are scaled by the same factor.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        private static class StackWeightPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                Weigh(__instance, ref __result);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetNonStackedWeight))]
        private static class PieceWeightPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                Weigh(__instance, ref __result);
            }
        }

        // The item catalog is read again whenever it is built or copied.
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ItemsPatch
        {
            /// <summary>
            /// Priority.Last runs this after other postfixes on ObjectDB.Awake, so items they add
            /// to m_items are already in the catalog that ApplyRules reads.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                Plugin.Apply();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class CopyPatch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                Plugin.Apply();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class SpawnPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                // Only the local player's spawn reapplies the settings; other Player instances
                // spawning are ignored.
                if (__instance == Player.m_localPlayer)
                {
                    Apply();
                }
            }
        }

        // Applies the weight rules and the purse settings, then recounts the weights.
        private static void Apply()
        {
            try
            {
                ApplyRules();
                Purse.ApplyStack();
                Purse.SweepSoon();
                Refresh();
            }
            catch (Exception exception)
            {
                Log.LogWarning("Could not apply coin weights: " + exception);
            }
        }

        // Looks up the chosen items in the catalog and reports which ones are weighed.
        private static void ApplyRules()
        {
            ObjectDB database = ObjectDB.instance;
            // No catalog yet: scaling stays off and nothing is reported, so the log stays quiet
            // until the catalog exists.
            if (database == null || database.m_items == null)
            {
                tokens = Nothing;
                return;
            }
            // Only tokens is cleared; Weigh returns early on an empty set, so the old factor has
            // no effect.
            if (!active.Value)
            {
                tokens = Nothing;
                Report("Disabled; every item has its normal weight.");
                return;
            }
            // Pairs each prefab name, which is what the Items setting uses, with its shared name,
            // which is what Weigh matches. Prefabs without ItemDrop data are skipped.
            List<KeyValuePair<string, string>> catalog = new List<KeyValuePair<string, string>>();
            foreach (GameObject prefab in database.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (shared != null)
                {
                    catalog.Add(new KeyValuePair<string, string>(prefab.name, shared.m_name));
                }
            }
            List<string> chosen = WeightRules.ParseNames(items.Value);
            List<string> unknown = new List<string>();
            factor = WeightRules.Scale(weightScale.Value);
            tokens = WeightRules.Tokens(catalog, chosen, unknown);
            // Example: with Items "Coins, Foo" and factor 0.5, the report reads "Weighing 0.5 of
            // normal: Coins. Names in Items that are not items: Foo." A factor of 0.333 prints as
            // 0.33.
            string report = factor <= 0f
                ? "Weightless: "
                : "Weighing " + factor.ToString("0.##", CultureInfo.InvariantCulture) + " of normal: ";
            // The chosen names minus the unknown ones, compared without case, keeping the user's
            // spelling and order.
            List<string> known = chosen.FindAll(name => !unknown.Exists(other => WeightRules.Names.Equals(other, name)));
            report += known.Count == 0 ? "nothing." : string.Join(", ", known) + ".";
            if (unknown.Count > 0)
            {
                report += " Names in Items that are not items: " + string.Join(", ", unknown) + ".";
            }
            Report(report);
        }

        // Recount the own inventory and every container, so a changed value shows
        // at once.
        private static void Refresh()
        {
            if (UpdateTotalWeight == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            Recount(player.GetInventory());
            // Only containers currently loaded in the scene are found; an unsorted search is
            // enough because each one is recounted on its own.
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (container != null)
                {
                    Recount(container.GetInventory());
                }
            }
        }

        private static void Recount(Inventory inventory)
        {
            if (inventory != null)
            {
                UpdateTotalWeight.Invoke(inventory, null);
            }
        }

        private static void Report(string report)
        {
            // Apply runs often (settings, sync, catalog, spawn), so an identical report is logged
            // only once.
            if (report == lastReport)
            {
                return;
            }
            lastReport = report;
            Log.LogInfo(report);
        }
    }
}
