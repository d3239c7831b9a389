/*
 * Checks PageRules.NeedsRebuild, which decides when the hub redraws its page.
 */
using FenriRo.Features.Hub.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class PageRulesTests
    {
        /// <summary>
        /// It rebuilds when nothing is shown, when the next id is empty, or when the ids differ,
        /// even only in case.
        /// </summary>
        [Theory]
        [InlineData(null, "Forge/Settings", true)]
        [InlineData("Forge/Settings", "", true)]
        [InlineData("Forge/Settings", "Forge/Settings", false)]
        [InlineData("forge/settings", "Forge/Settings", true)]
        public void PageIsRebuiltWhenNothingOrAnotherPageIsShown(string shown, string next, bool rebuild)
        {
            Assert.Equal(rebuild, PageRules.NeedsRebuild(shown, next));
        }
    }
}
