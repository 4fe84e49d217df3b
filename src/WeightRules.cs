/*
 * Turns the weight settings into values: a scale clamped to the range 0 to 1, a list of names
 * split from the Items text, and the set of shared names that Weigh matches.
 */
using System;
using System.Collections.Generic;

namespace WeightlessCoins
{
    // The share of each chosen item's weight that is kept, clamped to 0 to 1.
    internal static class WeightRules
    {
        internal static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

        internal static float Scale(float configured)
        {
            // NaN and anything at or below 0 give 0. Values of 1 or more give 1, and 0.5 stays
            // 0.5.
            if (float.IsNaN(configured) || configured <= 0f)
            {
                return 0f;
            }
            return configured < 1f ? configured : 1f;
        }

        // The shared names of the chosen items. Chosen names that match no item
        // are added to unknown.
        internal static HashSet<string> Tokens(
            IEnumerable<KeyValuePair<string, string>> items,
            IEnumerable<string> chosen,
            List<string> unknown)
        {
            // Prefab names are matched without case, but the returned shared names are compared
            // exactly. For example, chosen "coins, Foo" picks the shared name of prefab "Coins"
            // and adds "Foo" to unknown.
            HashSet<string> wanted = new HashSet<string>(chosen, Names);
            HashSet<string> found = new HashSet<string>(Names);
            HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> item in items)
            {
                if (item.Key == null || string.IsNullOrEmpty(item.Value) || !wanted.Contains(item.Key))
                {
                    continue;
                }
                tokens.Add(item.Value);
                found.Add(item.Key);
            }
            // A null list skips the unknown report; each name appears in it once, whatever its
            // case or repetition.
            if (unknown != null)
            {
                foreach (string name in wanted)
                {
                    if (!found.Contains(name))
                    {
                        unknown.Add(name);
                    }
                }
            }
            return tokens;
        }

        internal static List<string> ParseNames(string text)
        {
            List<string> names = new List<string>();
            if (text == null)
            {
                return names;
            }
            // Commas, semicolons and any whitespace all separate names, so a name cannot contain a
            // space. For example, "Coins, Amber;;Ruby" gives three names.
            foreach (string part in text.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                names.Add(part);
            }
            return names;
        }
    }
}
