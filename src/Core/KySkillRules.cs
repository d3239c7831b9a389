namespace FenriRo.Core
{
    using System.Globalization;
    using System.Text.RegularExpressions;
    using FenriRo.Common;

    /// <summary>
    /// Pure rules for custom skills: the
    /// game's skill-type number and its text-safe form. Kept free of Unity
    /// types so they can be tested without the game.
    /// </summary>
    public static class KySkillRules
    {
        /// <summary>
        /// The integer the game gives an identifier (its GetHashCode), computed
        /// so a chosen number stays the same after a restart. The game's
        /// string GetHashCode is .NET Framework's and differs on .NET Core, while
        /// this game runs on .NET Framework, so this reproduces that one.
        /// </summary>
        public static int TypeNumber(string identifier)
        {
            // A null identifier hashes as the empty string, so TypeNumber(null) equals
            // TypeNumber("").
            string s = identifier ?? "";
            int hash1 = 5381;
            int hash2 = hash1;
            // Two running hashes take alternating characters. An embedded '\0' ends the string for
            // the hash, so "ab\0c" hashes like "ab".
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ s[i];
                // With an odd length, the last character goes into hash1 only.
                if (i == s.Length - 1 || s[i + 1] == '\0')
                {
                    break;
                }

                hash2 = ((hash2 << 5) + hash2) ^ s[i + 1];
            }

            // The result depends on int arithmetic wrapping in the default unchecked context.
            // Changing the constant or the step order changes every stored skill number.
            int r = hash1 + (hash2 * 1566083941);
            if (CoreLog.On)
            {
                CoreLog.Verbose(string.Format(
                    "KySkillRules.TypeNumber: '{0}' -> {1}", identifier, r));
            }

            return r;
        }

        /// <summary>
        /// The same text with every negative skill token made text-safe: a
        /// <c>$skill_-</c> followed by a digit becomes <c>$skill_n</c> with that
        /// digit, the letter <c>n</c> standing for the minus. Every other text
        /// passes through unchanged.
        /// </summary>
        public static string SafeSkillText(string text)
        {
            // Null and empty texts come back unchanged. The ordinal search lets most text skip the
            // regex.
            if (string.IsNullOrEmpty(text) || text.IndexOf("$skill_-", System.StringComparison.Ordinal) < 0)
            {
                if (CoreLog.On)
                {
                    CoreLog.Verbose("KySkillRules.SafeSkillText: unchanged '" + text + "'");
                }

                return text;
            }

            // In the replacement, "$$" is a literal dollar sign. Only one digit is matched and the
            // rest stays, so "$skill_-12" becomes "$skill_n12".
            string r = Regex.Replace(text, @"\$skill_-(\d)", "$$skill_n$1");
            if (CoreLog.On)
            {
                CoreLog.Verbose("KySkillRules.SafeSkillText: '" + text + "' -> '" + r + "'");
            }

            return r;
        }

        /// <summary>The localisation token used for a skill by number.</summary>
        public static string TokenFor(int number)
        {
            // Widened to long before negating, so int.MinValue gives "skill_n2147483648" instead
            // of overflowing. Example: -7 gives "skill_n7", the same form SafeSkillText produces.
            string token = number < 0
                ? "skill_n" + (-(long)number).ToString(CultureInfo.InvariantCulture)
                : "skill_" + number.ToString(CultureInfo.InvariantCulture);
            if (CoreLog.On)
            {
                CoreLog.Verbose(string.Format(
                    "KySkillRules.TokenFor: {0} -> '{1}'", number, token));
            }

            return token;
        }
    }
}
