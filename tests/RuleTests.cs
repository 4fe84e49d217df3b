/*
 * Unit tests of the pure rules in WeightRules and PurseRules, called directly without the host.
 */
using System.Collections.Generic;
using WeightlessCoins;
using Xunit;

namespace Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Values outside 0 to 1 are clamped into that range, and NaN counts as 0.
        /// </summary>
        [Theory]
        [InlineData(float.NaN, 0f)]
        [InlineData(-1f, 0f)]
        [InlineData(0.5f, 0.5f)]
        [InlineData(3f, 1f)]
        public void ScaleIsClampedToZeroToOne(float configured, float expected)
        {
            Assert.Equal(expected, WeightRules.Scale(configured));
        }

        [Fact]
        public void NamesAreSplitAtCommasSemicolonsAndWhitespace()
        {
            // Empty pieces from repeated separators or a trailing newline are dropped, and null
            // gives an empty list.
            Assert.Equal(new[] { "Coins", "Amber", "Ruby", "Wood" }, WeightRules.ParseNames("Coins, Amber;;Ruby\tWood\n"));
            Assert.Empty(WeightRules.ParseNames(null));
        }

        [Fact]
        public void TokensMatchPrefabNamesWithoutCaseAndReportEachUnknownNameOnce()
        {
            var items = new[]
            {
                new KeyValuePair<string, string>("Coins", "$item_coins"),
                new KeyValuePair<string, string>("Amber", ""),
                new KeyValuePair<string, string>(null, "$item_none")
            };
            List<string> unknown = new List<string>();
            // Coins matches in any case and yields its token once. Foo is reported once under its
            // first spelling, and Amber is reported as unknown because its token is empty.
            HashSet<string> tokens = WeightRules.Tokens(items, new[] { "coins", "COINS", "Foo", "foo", "Amber" }, unknown);
            Assert.Equal(new[] { "$item_coins" }, tokens);
            Assert.Equal(new[] { "Foo", "Amber" }, unknown);
            Assert.Single(WeightRules.Tokens(items, new[] { "Coins" }, null));
        }

        [Theory]
        [InlineData(100, 50, 150)]
        [InlineData(-5, 10, 10)]
        [InlineData(2000000000, 0, PurseRules.Limit)]
        [InlineData(999999990, 20, PurseRules.Limit)]
        public void AddingCoinsNeverPassesTheLimit(int stack, int coins, int expected)
        {
            // The sum is capped at Limit, and a negative stack counts as zero: -5 + 10 gives 10.
            Assert.Equal(expected, PurseRules.Add(stack, coins));
        }

        [Theory]
        [InlineData("1500", 1500)]
        [InlineData("-5", 0)]
        [InlineData(" 5", 0)]
        [InlineData("abc", 0)]
        [InlineData(null, 0)]
        [InlineData("5000000000", PurseRules.Limit)]
        public void StoredCountsAreReadOrDropped(string stored, int expected)
        {
            // Only plain digits are read. A sign, a leading space, letters or null give 0, and an
            // oversized count gives Limit.
            Assert.Equal(expected, PurseRules.Parse(stored));
        }

        [Fact]
        public void AmountsShowThousandsSeparatorsAndNoNegatives()
        {
            Assert.Equal("1,234,567", PurseRules.Show(1234567));
            Assert.Equal("0", PurseRules.Show(-3));
        }
    }
}
