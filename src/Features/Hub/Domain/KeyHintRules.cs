namespace FenriRo.Features.Hub.Domain
{
    using System;
    using FenriRo.Core;

    // The key-hint strip built from a combo list: the pure binding-name and row-text
    // composition. A pad binding names its physical key with a "Joy"-prefixed button:
    // the gamepadButton when it is set, else the keyboard button prefixed, and the pad
    // key-hint row shows that glyph after the hint.
    internal static class KeyHintRules
    {
        internal const string JoyPrefix = "Joy";

        // The console-button binding for one combo row: the gamepadButton when it
        // is set (prefixed unless it already starts with "Joy"), else the keyboard button
        // prefixed ("B" -> "JoyB", "Mouse3" -> "JoyMouse3"). null when neither is set.
        internal static string PadBinding(string button, string gamepadButton)
        {
            if (CoreLog.IsOn()) CoreLog.Verbose(nameof(KeyHintRules) + ".PadBinding(button=" + CoreLog.Shown(button) + ", gamepadButton=" + CoreLog.Shown(gamepadButton) + ")");
            // gamepadButton wins when it is non-blank; a whitespace-only one falls back to button,
            // and a null button reads as empty.
            string source = !string.IsNullOrWhiteSpace(gamepadButton) ? gamepadButton.Trim() : (button ?? "").Trim();
            // the check is ordinal and case-sensitive, so "joyB" becomes "JoyjoyB".
            string joy = source.StartsWith(JoyPrefix, StringComparison.Ordinal) ? source : JoyPrefix + source;
            // the empty test is on source, so blank input gives null, not a bare "Joy".
            string binding = source.Length == 0 ? null : joy;
            if (CoreLog.IsOn()) CoreLog.Verbose(nameof(KeyHintRules) + ".PadBinding: returns " + CoreLog.Shown(binding));
            return binding;
        }

        // The pad key-hint strip text: the hint word followed by the console-button glyph,
        // the glyph in monospace.
        internal static string PadRowText(string hint, string glyph)
        {
            // hint "Open" with glyph "X" gives "Open <mspace=0.6em> X</mspace>"; the space before
            // the glyph sits inside the monospace span.
            string text = hint + " <mspace=0.6em> " + glyph + "</mspace>";
            if (CoreLog.IsOn()) CoreLog.Verbose(nameof(KeyHintRules) + ".PadRowText: returns " + CoreLog.Shown(text));
            return text;
        }
    }
}
