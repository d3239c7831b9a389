using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Core;

namespace FenriRo.Features.Hub.Domain
{
    // The pure rules of a hold-and-press controller combo: the 'hold+press' source
    // text ("None", or two or more + names where only the last is the press) ->
    // inspectable values, the exact-combo key, the duplicate scan, and the glyph
    // composition. No Unity, no settings, no ZInput.
    internal static class PadComboRules
    {
        /// <summary>
        /// the off value, and also what Shown returns for anything that is not a combo.
        /// </summary>
        internal const string Off = "None";

        // The button names -> short words for the button rows and the strip hint:
        // LT reads as LT in the game, "JoyLTrigger" does not.
        private static readonly Dictionary<string, string> Short = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["JoyLTrigger"] = "LT", ["JoyRTrigger"] = "RT", ["JoyLBumper"] = "LB", ["JoyRBumper"] = "RB",
            ["JoyButtonA"] = "A", ["JoyButtonB"] = "B", ["JoyButtonX"] = "X", ["JoyButtonY"] = "Y",
            ["JoyDPadUp"] = "D-pad up", ["JoyDPadDown"] = "D-pad down", ["JoyDPadLeft"] = "D-pad left", ["JoyDPadRight"] = "D-pad right",
            ["JoyBack"] = "Select / Back", ["JoyStart"] = "Start", ["JoyLStick"] = "L3", ["JoyRStick"] = "R3"
        };

        // "JoyLTrigger+JoyButtonA" -> held [JoyLTrigger], press JoyButtonA. "None",
        // empty text or a lone name -> false. Two or more names where only the LAST
        // is the press.
        internal static bool TryParse(string text, out string[] held, out string press)
        {
            List<string> parts = new List<string>();
            // blank segments are dropped, so "A++B" and " A + B " parse like "A+B".
            foreach (string part in (text ?? "").Split('+')) if (part.Trim().Length > 0) parts.Add(part.Trim());
            bool combo = !(parts.Count == 1 && string.Equals(parts[0], Off, StringComparison.OrdinalIgnoreCase)) && parts.Count >= 2;
            press = combo ? parts[parts.Count - 1] : null;
            // held keeps input order and duplicates: "A+A+B" holds [A, A] and presses B.
            held = combo ? parts.Take(parts.Count - 1).ToArray() : new string[0];
            if (CoreLog.IsOn()) CoreLog.Verbose(nameof(PadComboRules) + ".TryParse('" + text + "'): " + (combo ? "hold " + string.Join("+", held) + ", press " + press : "no combo"));
            return combo;
        }

        // A stable dictionary key: held-set (sorted) + '>' + press, lower-cased, so
        // 'JoyButtonA+JoyButtonB+JoyButtonX' and 'JoyButtonB+JoyButtonA+JoyButtonX' collide as one combo.
        // null for "None" / unparseable - those never collide.
        internal static string Key(string text)
        {
            // only the held names are sorted; the press stays apart, so "JoyButtonA+JoyButtonB"
            // gives "joybuttona>joybuttonb" and differs from "JoyButtonB+JoyButtonA".
            string key = TryParse(text, out string[] held, out string press)
                ? string.Join("+", held.OrderBy(h => h, StringComparer.OrdinalIgnoreCase).Select(h => h.ToLowerInvariant())) + ">" + press.ToLowerInvariant()
                : null;
            if (CoreLog.On) CoreLog.Every(nameof(PadComboRules) + ".Key", 2.0, nameof(PadComboRules) + ".Key('" + text + "'): returns " + CoreLog.Shown(key));
            return key;
        }

        // The combo labels that would collide with an earlier identical combo, each
        // line naming both, empty when no binding duplicates another.
        internal static List<string> Clashes(IReadOnlyList<KeyValuePair<string, string>> combos)
        {
            List<string> clashes = new List<string>();
            // keys are already lower-case, so an ordinal comparer is enough.
            Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; combos != null && i < combos.Count; i++)
            {
                string key = Key(combos[i].Value);
                // a null key is skipped, so any number of "None" bindings never clash.
                if (key == null) continue;
                // only the first label for a key is kept, so a third identical combo is also
                // reported against the first.
                if (seen.TryGetValue(key, out string first)) clashes.Add(first + " and " + combos[i].Key + " both use " + Shown(combos[i].Value));
                else seen[key] = combos[i].Key;
            }
            if (CoreLog.IsOn()) CoreLog.Verbose(nameof(PadComboRules) + ".Clashes: " + (combos == null ? 0 : combos.Count) + " combo(s) -> " + clashes.Count + " clash(es)");
            return clashes;
        }

        // 'JoyLTrigger+JoyButtonA' -> 'LT + A'; anything that is not a combo reads
        // as 'None'.
        internal static string Shown(string text)
        {
            // the Short lookup ignores case, and a name not in it shows as written.
            string shown = TryParse(text, out string[] held, out string press) ? string.Join(" + ", held.Concat(new[] { press }).Select(b => Short.TryGetValue(b, out string s) ? s : b)) : (Off);
            if (CoreLog.On) CoreLog.Every(nameof(PadComboRules) + ".Shown", 2.0, nameof(PadComboRules) + ".Shown('" + text + "'): returns '" + shown + "'");
            return shown;
        }

        // The joined button-row glyphs for one binding's combos: null or empty
        // entries are skipped, the rest joined with ' + ' (the same separator the
        // strip hint uses); empty for no glyphs.
        internal static string JoinGlyphs(IReadOnlyList<string> glyphs)
        {
            // a null list gives "".
            string joined = glyphs == null ? "" : string.Join(" + ", glyphs.Where(g => !string.IsNullOrEmpty(g)));
            if (CoreLog.On) CoreLog.Every(nameof(PadComboRules) + ".JoinGlyphs", 2.0, $"{nameof(PadComboRules)}.JoinGlyphs: {(glyphs == null ? 0 : glyphs.Count)} glyph(s) -> '{joined}'");
            return joined;
        }
    }
}
