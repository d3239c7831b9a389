/*
 * Turns one frame of key state into a key-picker result and names the captured shortcut for
 * display. Decide checks for no input and for Escape first. PickMain then takes the first usable
 * key that went down this frame, and AddHeldModifiers fills the modifier list from the keys still
 * held when the slot allows a combination. KeyName and ShortcutText render the main key and its
 * modifiers as text joined by ' + ', with the modifiers first. The methods keep no state, and each
 * Decide call builds its own modifier list.
 */
using System;
using System.Collections.Generic;
using FenriRo.Common;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Features.Hub.Infrastructure
{
    // the pure rules of the key picker: which keys to ignore while a modifier is
    // being added, and the readable name of what was captured.
    internal static class KeyCaptureRules
    {
        /// <summary>
        /// True only for the left and right Control, Shift and Alt keys; every other code, None
        /// included, returns false.
        /// </summary>
        public static bool IsModifier(KeyCode key)
        {
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".IsModifier", 2.0))
                ModLog.Every(nameof(KeyCaptureRules) + ".IsModifier", 2.0,
                    nameof(KeyCaptureRules) + ".IsModifier(key=" + CoreLog.Shown(key) + ")");
            return key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                   key == KeyCode.LeftShift || key == KeyCode.RightShift ||
                   key == KeyCode.LeftAlt || key == KeyCode.RightAlt;
        }

        // what one frame of input means. pressed = the keys that went down this
        // frame, held = everything still down. withModifiers = the slot picks a
        // combination. the main key is the key that actually went down now - so
        // ctrl+K is K with ctrl, not ctrl alone - and everything held down with it
        // is the modifier set.
        public static CaptureStep Decide(IList<KeyCode> pressed, IList<KeyCode> held,
            bool withModifiers, out KeyCode main, out List<KeyCode> modifiers)
        {
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".Decide", 2.0))
                ModLog.Every(nameof(KeyCaptureRules) + ".Decide", 2.0,
                    nameof(KeyCaptureRules) + ".Decide(pressed=" + CoreLog.Shown(pressed) + ", held=" + CoreLog.Shown(held) + ", withModifiers=" + CoreLog.Shown(withModifiers) + ")");
            // Both outputs are set before any early return, so on Waiting or Cancelled the caller
            // still gets None and an empty list that is not null.
            main = KeyCode.None;
            modifiers = new List<KeyCode>();
            // A null pressed list counts as no input this frame and keeps the picker waiting
            // rather than cancelling it.
            if (pressed == null)
            {
                CaptureStep waiting = CaptureStep.Waiting;
                if (CoreLog.Due(nameof(KeyCaptureRules) + ".Decide:44", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".Decide:44", 2.0, nameof(KeyCaptureRules) + ".Decide: returns " + CoreLog.Shown(waiting) + " (line 44)");
                return waiting;
            }
            // Escape is checked before any key is picked, so it cancels even when other keys went
            // down in the same frame.
            if (pressed.Contains(KeyCode.Escape))
            {
                CaptureStep cancelled = CaptureStep.Cancelled;
                if (CoreLog.Due(nameof(KeyCaptureRules) + ".Decide:45", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".Decide:45", 2.0, nameof(KeyCaptureRules) + ".Decide: returns " + CoreLog.Shown(cancelled) + " (line 45)");
                return cancelled;
            }
            main = PickMain(pressed, held, withModifiers, modifiers);
            // When no usable key went down, for example only Mouse0, or only Ctrl while
            // combinations are on, the picker keeps waiting for a later frame.
            CaptureStep step = main == KeyCode.None ? CaptureStep.Waiting : CaptureStep.Captured;
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".Decide:56", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".Decide:56", 2.0, nameof(KeyCaptureRules) + ".Decide: returns " + CoreLog.Shown(step) + " (line 56)");
            return step;
        }

        private static KeyCode PickMain(IList<KeyCode> pressed, IList<KeyCode> held,
            bool withModifiers, List<KeyCode> modifiers)
        {
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".PickMain", 2.0))
                ModLog.Every(nameof(KeyCaptureRules) + ".PickMain", 2.0,
                    nameof(KeyCaptureRules) + ".PickMain(pressed=" + CoreLog.Shown(pressed) + ", withModifiers=" + CoreLog.Shown(withModifiers) + ")");
            // Walks pressed in list order and returns the first acceptable key, so when A and B
            // both went down this frame the earlier entry wins and the later one is dropped, not
            // turned into a modifier.
            foreach (KeyCode key in pressed)
            {
                // the left mouse button is never taken as the key.
                if (key == KeyCode.None || key == KeyCode.Mouse0)
                {
                    continue;
                }
                // In combination mode a modifier that just went down is skipped, so Ctrl pressed
                // before K waits for K; with combinations off, Ctrl alone can be captured as the
                // main key.
                if (withModifiers && IsModifier(key))
                {
                    continue;
                }
                // Modifiers are gathered only once the main key is chosen, just before it is
                // returned.
                AddHeldModifiers(held, key, withModifiers, modifiers);
                if (CoreLog.Due(nameof(KeyCaptureRules) + ".PickMain:key", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".PickMain:key", 2.0, $"{nameof(KeyCaptureRules)}.PickMain: returns {key}");
                return key;
            }
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".PickMain:none", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".PickMain:none", 2.0, nameof(KeyCaptureRules) + ".PickMain: returns None");
            return KeyCode.None;
        }

        // everything still held and not the main key is part of the combination.
        private static void AddHeldModifiers(IList<KeyCode> held, KeyCode key, bool withModifiers,
            List<KeyCode> modifiers)
        {
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".AddHeldModifiers", 2.0))
                ModLog.Every(nameof(KeyCaptureRules) + ".AddHeldModifiers", 2.0, $"{nameof(KeyCaptureRules)}.AddHeldModifiers(key={key})");
            // With combinations off or no held list, the modifier list stays empty.
            if (!withModifiers || held == null) { ModLog.Every(nameof(KeyCaptureRules) + ".AddHeldModifiers:146", 2.0, $"{nameof(KeyCaptureRules)}.AddHeldModifiers returns"); return; }
            foreach (KeyCode other in held)
            {
                // Only modifier keys count, the main key is left out and repeats are dropped, so
                // held [LeftControl, J, K, LeftControl] with main K gives [LeftControl]; the order
                // follows held.
                if (other != key && IsModifier(other) && !modifiers.Contains(other))
                {
                    modifiers.Add(other);
                }
            }
        }

        // digits read as "1", not "Alpha1" - Unity's own name for the top row.
        public static string KeyName(KeyCode key)
        {
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".KeyName", 2.0))
                ModLog.Every(nameof(KeyCaptureRules) + ".KeyName", 2.0,
                    nameof(KeyCaptureRules) + ".KeyName(key=" + CoreLog.Shown(key) + ")");
            if (key == KeyCode.None) { if (CoreLog.Due(nameof(KeyCaptureRules) + ".KeyName:63", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".KeyName:63", 2.0, nameof(KeyCaptureRules) + ".KeyName: returns \"(none)\" (line 63)"); return "(none)"; }
            // Relies on Alpha0 to Alpha9 being consecutive in KeyCode, so Alpha7 minus Alpha0
            // gives 7 and reads as "7"; keypad digits fall outside this range and keep their enum
            // names.
            if ((int)key >= (int)KeyCode.Alpha0 && (int)key <= (int)KeyCode.Alpha9)
            {
                int digit = (int)key - (int)KeyCode.Alpha0;
                string digitName = digit.ToString();
                if (CoreLog.Due(nameof(KeyCaptureRules) + ".KeyName:64", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".KeyName:64", 2.0, nameof(KeyCaptureRules) + ".KeyName: returns " + CoreLog.Shown(digitName) + " (line 64)");
                return digitName;
            }
            // Every other key uses its enum name, so modifiers read as LeftControl or RightAlt
            // rather than Ctrl or Alt.
            string name = key.ToString();
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".KeyName:65", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".KeyName:65", 2.0, nameof(KeyCaptureRules) + ".KeyName: returns " + CoreLog.Shown(name) + " (line 65)");
            return name;
        }

        // "Ctrl + Alt + K", or "(none)" when nothing is captured.
        public static string ShortcutText(KeyCode main, IList<KeyCode> modifiers)
        {
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".ShortcutText", 2.0))
                ModLog.Every(nameof(KeyCaptureRules) + ".ShortcutText", 2.0,
                    nameof(KeyCaptureRules) + ".ShortcutText(main=" + CoreLog.Shown(main) + ", modifiers=" + CoreLog.Shown(modifiers) + ")");
            // A missing main key gives "(none)" even when modifiers are passed.
            if (main == KeyCode.None) { if (CoreLog.Due(nameof(KeyCaptureRules) + ".ShortcutText:72", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".ShortcutText:72", 2.0, nameof(KeyCaptureRules) + ".ShortcutText: returns \"(none)\" (line 72)"); return "(none)"; }
            List<string> parts = new List<string>();
            if (modifiers != null)
            {
                // Modifiers come first, in their list order, and the main key last, so [LeftShift]
                // with Alpha1 gives "LeftShift + 1".
                foreach (KeyCode modifier in modifiers) parts.Add(KeyName(modifier));
            }
            parts.Add(KeyName(main));
            string text = string.Join(" + ", parts.ToArray());
            if (CoreLog.Due(nameof(KeyCaptureRules) + ".ShortcutText:76", 2.0)) ModLog.Every(nameof(KeyCaptureRules) + ".ShortcutText:76", 2.0, nameof(KeyCaptureRules) + ".ShortcutText: returns " + CoreLog.Shown(text) + " (line 76)");
            return text;
        }
    }
}
