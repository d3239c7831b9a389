/*
 * Checks number picking for build categories, where the value given as all is never handed out as
 * a new number. It also checks the helpers that list candidates absent from an existing list.
 */
using System.Collections.Generic;
using FenriRo.Features.Items.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class BuildCategoryRulesTests
    {
        /// <summary>
        /// {0,1,2,100} with all 100 gives next 3 and 3 slots. {99,100} gives next 101, stepping
        /// over 100, but 100 slots. An empty list with all 0 gives next 1. Null gives 0 for both.
        /// </summary>
        [Theory]
        [InlineData(new[] { 0, 1, 2, 100 }, 100, 3, 3)]
        [InlineData(new[] { 99, 100 }, 100, 101, 100)]
        [InlineData(new int[0], 0, 1, 0)]
        [InlineData(null, 5, 0, 0)]
        public void NextNumberStepsOverAllButSlotsDoNot(int[] listed, int all, int next, int slots)
        {
            Assert.Equal(next, BuildCategoryRules.NextNumber(listed, all));
            Assert.Equal(slots, BuildCategoryRules.Slots(listed, all));
        }

        [Fact]
        public void MissingEntriesKeepOwnOrderOnceEach()
        {
            // 9 and 7 are absent from {1,2}; they keep their candidate order and the second 9 is
            // dropped. The null lists and the null entry are handled without error.
            Assert.Equal(new List<int> { 9, 7 }, BuildCategoryRules.MissingValues(new[] { 1, 2 }, new[] { 9, 2, 7, 9 }));
            Assert.Empty(BuildCategoryRules.MissingValues(new[] { 1 }, null));
            Assert.Equal(new List<string> { "KY-Items" },
                BuildCategoryRules.MissingNames(null, new[] { null, "KY-Items", "KY-Items" }));
        }
    }
}
