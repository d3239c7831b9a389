using System.Collections.Generic;
using UnityEngine;

namespace FenriRo.Features.Hub.Infrastructure
{
    // The capture's pure decisions, kept out of the game loop so they can be
    // tested on their own.
    internal static class KeyCaptureRules
    {
        // A modifier alone is never the main key of a shortcut.
        public static bool IsModifier(KeyCode key)
        {
            return key == KeyCode.LeftShift || key == KeyCode.RightShift
                || key == KeyCode.LeftControl || key == KeyCode.RightControl
                || key == KeyCode.LeftAlt || key == KeyCode.RightAlt;
        }

        // The key-capture vocabulary: the first key down that is no modifier
        // becomes the main key and the modifiers held with it the shortcut;
        // Escape cancels; the left mouse button never counts; nothing else
        // decides ("not this frame"). Pure and stateless.
        public static CaptureStep Decide(IList<KeyCode> pressed, IList<KeyCode> held,
            bool withModifiers, out KeyCode main, out List<KeyCode> modifiers)
        {
            main = KeyCode.None;
            modifiers = new List<KeyCode>();

            if (pressed == null) return CaptureStep.Waiting;

            // Escape wins over everything else pressed with it.
            if (pressed.Contains(KeyCode.Escape)) return CaptureStep.Cancelled;

            foreach (KeyCode key in pressed)
            {
                // Mouse0 is skipped so the click that reached the capture button cannot become the
                // key.
                if (key == KeyCode.None || key == KeyCode.Mouse0) continue;
                // Without modifiers, Shift alone can be captured as a hot-key; with them, a
                // modifier is only ever a qualifier.
                if (withModifiers && IsModifier(key)) continue;

                // Pressed order decides the main key: the first eligible key wins when several
                // land in one frame.
                main = key;
                if (withModifiers && held != null)
                    foreach (KeyCode m in held)
                        if (m != key && IsModifier(m) && !modifiers.Contains(m)) modifiers.Add(m);

                return CaptureStep.Done;
            }

            return CaptureStep.Waiting;
        }

        // A key's player-facing name: KeyCode.Alpha5 prints as "5", everything
        // else as the enum name.
        public static string KeyName(KeyCode key)
        {
            if (key == KeyCode.None) return "(none)";
            // Alpha0 to Alpha9 are consecutive enum values, so Alpha5 minus Alpha0 gives 5.
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)key - (int)KeyCode.Alpha0).ToString();
            return key.ToString();
        }

        // "LeftShift + O" from a captured main key and its modifiers; "(none)"
        // for no key.
        public static string ShortcutText(KeyCode main, IList<KeyCode> modifiers)
        {
            // Modifiers without a main key never print.
            if (main == KeyCode.None) return "(none)";

            List<string> parts = new List<string>();
            if (modifiers != null)
                foreach (KeyCode m in modifiers) parts.Add(KeyName(m));
            parts.Add(KeyName(main));
            return string.Join(" + ", parts.ToArray());
        }
    }
}
