using System;
using System.Linq;
using FenriRo.Core;

namespace FenriRo.Features.Diagnostics.Domain
{
    // What to make of an exception that ended up in the game's log.
    internal static class ErrorRules
    {
        // Whose failure this is. BepInEx names the mod the log came from, so that is
        // the first test; the second is whether the text names a type in one of
        // the mods' namespaces, for failures logged under another source.
        internal static bool IsOurs(string source, string text, System.Collections.Generic.IEnumerable<string> mods)
        {
            if (CoreLog.On) CoreLog.Verbose(string.Format("ErrorRules.IsOurs(source={0}, text={1}, mods={2})", source, text, mods));

            // Null mods gives false, and blank names are skipped. The source is compared
            // case-insensitively, but the type match is ordinal.
            bool ours = mods != null && mods.Any(m =>
                    !string.IsNullOrWhiteSpace(m)
                    && (string.Equals(source, m, StringComparison.OrdinalIgnoreCase) || NamesType(text, m)));

            if (CoreLog.On) CoreLog.Verbose(string.Format("ErrorRules.IsOurs: returns {0} (line 22)", ours));
            return ours;
        }

        // A type is spelled `Namespace.Type`, so look for the mod's name with a dot
        // after it. The match must not run on from a longer identifier or
        // namespace before it, and must be followed by an upper-case letter or an
        // underscore.
        internal static bool NamesType(string text, string mod)
        {
            if (CoreLog.On) CoreLog.Verbose("ErrorRules.NamesType(text=" + text + ", mod=" + mod + ")");
            bool named = false;

            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(mod))
            {
                if (CoreLog.On) CoreLog.Verbose(string.Format("ErrorRules.NamesType: returns {0} (line 30)", named));
                return named;
            }
            string prefix = mod + ".";
            int i = text.IndexOf(prefix, StringComparison.Ordinal);
            while (i >= 0 && !named)
            {
                // The start of the text counts as a space, so a match at index 0 can be isolated.
                char before = i == 0 ? ' ' : text[i - 1];
                int after = i + prefix.Length;
                // For mod "Foo", "Foo.Bar" counts, while "MyFoo.Bar", "Other.Foo.Bar" and
                // "Foo.bar" do not.
                bool isolated = !char.IsLetterOrDigit(before) && before != '_' && before != '.';
                bool names = after < text.Length && (char.IsUpper(text[after]) || text[after] == '_');
                named = isolated && names;
                // The next search starts at i + 1, so overlapping occurrences are tried; the loop
                // ends at the first hit.
                i = text.IndexOf(prefix, i + 1, StringComparison.Ordinal);
            }

            if (CoreLog.On) CoreLog.Verbose(string.Format("ErrorRules.NamesType: returns {0} (line 42)", named));
            return named;
        }

        // The exception's first line is its own type and message, cut to at most
        // `max` characters.
        internal static string FirstLine(string text, int max)
        {
            // Null text becomes empty; the trailing '\r' is trimmed so CRLF logs cut cleanly.
            string first = (text ?? "").Split('\n')[0].TrimEnd('\r');
            // The "..." is added after the cut, so a cut line is max + 3 chars: max 5 turns
            // "abcdefgh" into "abcde...". A negative max leaves just "...".
            string line = first.Length <= max ? first : first.Substring(0, Math.Max(0, max)) + "...";
            if (CoreLog.IsOn()) CoreLog.Verbose(string.Format("ErrorRules.FirstLine: {0} char(s), max {1} -> {2}", first.Length, max, line.Length));
            return line;
        }
    }
}
