/*
 * Checks TestCleanupRules: which objects a test-world cleanup removes, judged by kind, template
 * membership and distance. It also checks how the kind values line up with count slots, which
 * terrain zone a point belongs to, and whether saved terrain bytes have changed.
 */
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class TestCleanupRulesTests
    {
        /// <summary>
        /// 90 is still in range and 90.5 is not. A drop is removed even inside the template, a
        /// stump inside it is kept, and Other is kept.
        /// </summary>
        [Theory]
        [InlineData(CleanupKind.Drop, true, 90f, true)]
        [InlineData(CleanupKind.Creature, false, 90.5f, false)]
        [InlineData(CleanupKind.Log, false, 10f, true)]
        [InlineData(CleanupKind.Stump, true, 10f, false)]
        [InlineData(CleanupKind.Other, false, 10f, false)]
        public void LooseThingsGoAndTemplateThingsStayWithinRange(CleanupKind kind, bool inTemplate, float distance, bool remove)
        {
            Assert.Equal(remove, TestCleanupRules.ShouldRemove(kind, inTemplate, distance));
        }

        [Fact]
        public void KindsLineUpWithTheCleanupsCountSlots()
        {
            // TestWorldCleanup counts by (int)kind and reports slots 1..5 as drops..pieces.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, new[] { (int)CleanupKind.Other, (int)CleanupKind.Drop, (int)CleanupKind.Creature,
                (int)CleanupKind.Log, (int)CleanupKind.Stump, (int)CleanupKind.Piece });
        }

        /// <summary>
        /// Zones are 64 wide, with their centres on multiples of 64, so zone 0 runs from -32 up to
        /// just below 32. That puts 31.9 and -32 in zone (0, 0), and 32 and -32.1 in zone (1, -1).
        /// </summary>
        [Theory]
        [InlineData(31.9f, -32f, 0, 0)]
        [InlineData(32f, -32.1f, 1, -1)]
        public void TerrainKeyIsTheZoneCentredOnAMultipleOf64(float x, float z, int col, int row)
        {
            Assert.Equal((col, row), TestCleanupRules.TerrainKey(x, z));
        }

        /// <summary>
        /// A null copy counts as unchanged, while an empty copy against null counts as changed.
        /// Otherwise a different length or any differing byte means the terrain changed.
        /// </summary>
        [Theory]
        [InlineData(null, null, false)]
        [InlineData(new byte[0], null, true)]
        [InlineData(new byte[] { 1, 2 }, new byte[] { 1, 2 }, false)]
        [InlineData(new byte[] { 1, 2 }, new byte[] { 1, 3 }, true)]
        [InlineData(new byte[] { 1, 2 }, new byte[] { 1, 2, 0 }, true)]
        public void TerrainChangedComparesLengthThenBytes(byte[] copy, byte[] now, bool changed)
        {
            Assert.Equal(changed, TestCleanupRules.TerrainChanged(copy, now));
        }
    }
}
