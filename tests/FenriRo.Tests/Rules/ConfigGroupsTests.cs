/*
 * Tests how config section names are grouped by the text before " - " for display. It also tests
 * how Shown filters out the sections a predicate claims.
 */
using System.Linq;
using FenriRo.Features.Hub.Contracts;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class ConfigGroupsTests
    {
        [Fact]
        public void SectionsGroupByNameWithGeneralFirstAndDebugLogLast()
        {
            // General goes first and DebugLog last, and the other groups follow first appearance.
            // Grouping is case-sensitive, so audio stands apart. The empty name is dropped, " -
            // Odd" keeps its whole name, and the repeated Audio - Music is listed once.
            var groups = ConfigGroups.Of(new[]
            {
                "Audio - Music", "DebugLog", "Audio - Voice", "audio", "General - Keys", "", "Audio - Music", " - Odd"
            });

            Assert.Equal(new[] { "General", "Audio", "audio", " - Odd", "DebugLog" }, groups.Select(g => g.Name));
            Assert.Equal(new[] { "Audio - Music", "Audio - Voice" }, groups[1].Sections);
            Assert.Empty(ConfigGroups.Of(null));
        }

        [Fact]
        public void ShownListsWhatThePredicateDoesNotClaim()
        {
            var sections = new[] { "Audio", "Video", null };

            // The null section is kept, and a null predicate shows every section.
            Assert.Equal(new[] { "Video", null }, ConfigGroups.Shown(sections, s => s == "Audio"));
            Assert.Equal(sections, ConfigGroups.Shown(sections, null));
        }
    }
}
