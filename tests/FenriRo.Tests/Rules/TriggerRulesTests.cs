/*
 * Checks TriggerRules: reading test-lab result lines and reset lines from one named log source,
 * and making short file-name slugs and one-line summaries from text.
 */
using FenriRo.Features.Diagnostics.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class TriggerRulesTests
    {
        /// <summary>
        /// The line is trimmed, then read as Test, a name, a colon, Passed or Failed, and an
        /// optional reason after a dash. Only the first split counts, so any text after it stays in
        /// the reason. No reason gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("Test Alpha: Passed", "Alpha", false, "")]
        [InlineData("  Test Wolf bite: Failed - no damage\r\n", "Wolf bite", true, "no damage")]
        [InlineData("Test a: Passed - b: Failed", "a", false, "b: Failed")]
        public void LabResultLinesAreRead(string line, string test, bool failed, string why)
        {
            Assert.True(TriggerRules.TryLabResult("DrakesTestLab", line, out var t, out var f, out var w));
            Assert.Equal(test, t);
            Assert.Equal(failed, f);
            Assert.Equal(why, w);
        }

        /// <summary>
        /// Status words must match in case, the name must not be empty, and the source must match
        /// in case. When nothing is read, the outputs come back as null and false.
        /// </summary>
        [Theory]
        [InlineData("DrakesTestLab", "Test X: passed")]
        [InlineData("DrakesTestLab", "Test : Failed - x")]
        [InlineData("DrakesTestLab", null)]
        [InlineData("drakestestlab", "Test X: Failed - why")]
        public void OtherLinesAndSourcesAreNoResult(string source, string line)
        {
            Assert.False(TriggerRules.TryLabResult(source, line, out var t, out var f, out var w));
            Assert.Null(t);
            Assert.False(f);
        }

        /// <summary>
        /// The reset line is trimmed and accepted only when it comes from the lab source.
        /// </summary>
        [Theory]
        [InlineData("DrakesTestLab", " Test state reset. ", true)]
        [InlineData("FenriRo", "Test state reset.", false)]
        public void ResetLineComesOnlyFromTheLab(string source, string line, bool reset)
        {
            Assert.Equal(reset, TriggerRules.IsLabReset(source, line));
        }

        /// <summary>
        /// Each run of other characters becomes one hyphen, with none left at the ends, and
        /// non-ASCII letters do not survive. The result is cut to max without a trailing hyphen, so
        /// abc def with max 4 gives abc. When nothing is left, the slug is dump.
        /// </summary>
        [Theory]
        [InlineData("../../etc \"x\"", 40, "etc-x")]
        [InlineData("Ärger über", 40, "rger-ber")]
        [InlineData("abc def", 4, "abc")]
        [InlineData("!!!", 40, "dump")]
        public void SlugKeepsOnlyAsciiLettersAndDigits(string reason, int max, string slug)
        {
            Assert.Equal(slug, TriggerRules.Slug(reason, max));
        }

        /// <summary>
        /// Only the first line is kept. Text longer than max is cut and ends with ..., while a
        /// first line that already fits gets no mark.
        /// </summary>
        [Theory]
        [InlineData("abcdefg", 5, "abcde...")]
        [InlineData("abc\r\nsecond", 5, "abc")]
        public void ShortKeepsTheFirstLineCut(string text, int max, string shown)
        {
            Assert.Equal(shown, TriggerRules.Short(text, max));
        }
    }
}
