/*
 * Checks KySkillRules: the number derived from a skill identifier, and the token text used for
 * skill numbers, including negative ones.
 */
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class KySkillRulesTests
    {
        // .NET Framework (64-bit) string hashes; "" is the well-known 371857150.
        [Theory]
        [InlineData("", 371857150)]
        [InlineData("abc", 1099313834)]
        [InlineData("kc_archery", -136068079)]
        [InlineData("ab\0c", 1093630535)]
        public void TypeNumberIsTheFrameworkStringHash(string identifier, int number)
        {
            Assert.Equal(number, KySkillRules.TypeNumber(identifier));
        }

        /// <summary>
        /// Negative numbers get an n in place of the minus, so -7 becomes skill_n7. SafeSkillText
        /// rewrites $skill_-7 in running text to the same token and leaves the rest of the text
        /// alone. int.MinValue still gives its full digits.
        /// </summary>
        [Theory]
        [InlineData(-7, "skill_n7")]
        [InlineData(42, "skill_42")]
        [InlineData(int.MinValue, "skill_n2147483648")]
        public void NegativeSkillTokensReadTheSameAsTheMadeSafeText(int number, string token)
        {
            Assert.Equal(token, KySkillRules.TokenFor(number));
            Assert.Equal("$" + token + " up", KySkillRules.SafeSkillText("$skill_" + number + " up"));
        }

        /// <summary>
        /// Only a minus followed by digits is rewritten, so $skill_-x stays as it is, and null
        /// comes back null.
        /// </summary>
        [Theory]
        [InlineData("$skill_-x", "$skill_-x")]
        [InlineData(null, null)]
        public void OtherTextPassesUnchanged(string text, string safe)
        {
            Assert.Equal(safe, KySkillRules.SafeSkillText(text));
        }
    }
}
