/*
 * Tests how ErrorRules decides that an error belongs to the listed mods, either by its log source
 * or by a mod's name used as a type prefix in the text. It also tests how the first line of an
 * error is cut out.
 */
using FenriRo.Features.Diagnostics.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class ErrorRulesTests
    {
        /// <summary>
        /// The blank entries must be ignored; otherwise any text would match.
        /// </summary>
        private static readonly string[] Mods = { "", "  ", "FenriRo", "Forge" };

        /// <summary>
        /// The first row's source matches FenriRo ignoring case. Forge.Anvil names a type. MyForge
        /// is not Forge, but the later Forge._hidden is. Forge.anvil does not count, and empty
        /// input is not ours.
        /// </summary>
        [Theory]
        [InlineData("fenriro", "anything", true)]
        [InlineData("Unity Log", "NullReferenceException at Forge.Anvil.Hit ()", true)]
        [InlineData("Unity Log", "at MyForge.Anvil.Hit and then Forge._hidden", true)]
        [InlineData("Unity Log", "at MyForge.Anvil.Hit ()", false)]
        [InlineData("Unity Log", "at Forge.anvil ()", false)]
        [InlineData("", "", false)]
        public void ErrorIsOursBySourceOrByANamedType(string source, string text, bool ours)
        {
            Assert.Equal(ours, ErrorRules.IsOurs(source, text, Mods));
        }

        [Fact]
        public void NoModsMeansNotOurs()
        {
            Assert.False(ErrorRules.IsOurs("FenriRo", "FenriRo.Core", null));
        }

        /// <summary>
        /// The cut stops at the CR LF pair, and 40 is more than the line needs, so nothing else is
        /// trimmed.
        /// </summary>
        [Theory]
        [InlineData("System.Exception: boom\r\n  at X", 40, "System.Exception: boom")]
        public void FirstLineIsCut(string text, int max, string line)
        {
            Assert.Equal(line, ErrorRules.FirstLine(text, max));
        }
    }
}
