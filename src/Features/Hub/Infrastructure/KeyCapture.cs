using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Hub.Domain;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Infrastructure
{
    /// <summary>
    /// Listening for one pressed key or shortcut, for the config panel.
    /// Reads Input.GetKeyDown for the press, with Input.GetKey for the
    /// modifiers that are held.
    /// Blocks covers an active capture and the frame it ends, so the hub
    /// shortcut and the pad combo ignore input meanwhile and do not fire
    /// on the keys being captured.
    /// </summary>
    internal static class KeyCapture
    {
        /// <summary>
        /// The enum has aliases that share a value, so the list can yield the same key twice.
        /// ReadPressed filters the duplicates.
        /// </summary>
        private static readonly KeyCode[] AllKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
        private static readonly List<KeyCode> Pressed = new List<KeyCode>(8);
        private static readonly List<KeyCode> Held = new List<KeyCode>(6);
        /// <summary>
        /// Both sides of each modifier count.
        /// </summary>
        private static readonly KeyCode[] Modifiers = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        private static Action<KeyCode, List<KeyCode>> _done;
        private static Action _cancelled;
        private static bool _withModifiers;
        /// <summary>
        /// -1 means no such frame yet.
        /// </summary>
        private static int _startFrame = -1;
        private static int _endFrame = -1;

        /// <summary>
        /// Capture is active exactly while a done callback is stored. Begin with a null done never
        /// becomes active.
        /// </summary>
        internal static bool Active => _done != null;

        /// <summary>
        /// Active, or in the frame capture ended: a key of that frame must
        /// not count again for another reader.
        /// </summary>
        internal static bool Blocks => Active || _endFrame == Time.frameCount;

        internal static void Begin(bool withModifiers, Action<KeyCode, List<KeyCode>> done, Action cancelled)
        {
            // A running capture's cancel callback fires before the new callbacks are stored.
            Cancel("another capture started");
            _withModifiers = withModifiers;
            _done = done;
            _cancelled = cancelled;
            // The press that started the capture, in this frame, is not taken as the captured key.
            _startFrame = Time.frameCount;
            ModLog.Verbose("KeyCapture: waiting for a " + (withModifiers ? "shortcut" : "key"));
        }

        /// <summary>Drop any listening; the cancel callback runs.</summary>
        internal static bool Cancel(string why)
        {
            if (!Active) { if (CoreLog.Due("KeyCapture.Cancel:49", 2.0)) ModLog.Every("KeyCapture.Cancel:49", 2.0, "KeyCapture.Cancel: returns true (line 49)"); return true; }
            // Callbacks are copied, then state is cleared before invoking. A callback may start a
            // new capture, and "stopped" then reads false.
            Action cancelled = _cancelled;
            Clear();
            ModLog.Verbose("KeyCapture: cancelled (" + why + ")");
            cancelled?.Invoke();
            bool stopped = !Active;
            if (CoreLog.Due("KeyCapture.Cancel:54", 2.0))
                ModLog.Every("KeyCapture.Cancel:54", 2.0, "KeyCapture.Cancel: returns " + CoreLog.Shown(stopped) + " (line 54)");
            return stopped;
        }

        /// <summary>Look for the key. True in the frame a capture finishes.</summary>
        internal static bool Tick()
        {
            // Nothing counts in the frame capture began.
            if (!Active || Time.frameCount == _startFrame) { if (CoreLog.Due("KeyCapture.Tick:60", 2.0)) ModLog.Every("KeyCapture.Tick:60", 2.0, "KeyCapture.Tick: returns false (line 60)"); return false; }

            // The lists are reused every frame instead of allocated.
            ReadPressed(Pressed);
            if (Pressed.Count == 0) // no key this frame: keep listening
            {
                if (CoreLog.Due("KeyCapture.Tick:65", 2.0)) ModLog.Every("KeyCapture.Tick:65", 2.0, "KeyCapture.Tick: returns false (line 65)");
                return false;
            }

            // Modifiers are read only in a frame where some key went down.
            ReadHeld(Held);
            KeyCode main;
            List<KeyCode> mods;
            CaptureStep step = KeyCaptureRules.Decide(Pressed, Held, _withModifiers, out main, out mods);
            // No usable key yet: keep listening.
            if (step == CaptureStep.Waiting) { if (CoreLog.Due("KeyCapture.Tick:73", 2.0)) ModLog.Every("KeyCapture.Tick:73", 2.0, "KeyCapture.Tick: returns false (line 73)"); return false; }

            Finish(step, main, mods);
            if (CoreLog.Due("KeyCapture.Tick:87", 2.0))
                ModLog.Every("KeyCapture.Tick:87", 2.0, "KeyCapture.Tick: returns true (line 87)");
            return true;
        }

        private static void ReadPressed(List<KeyCode> pressed)
        {
            if (CoreLog.Due("KeyCapture.ReadPressed", 2.0))
                ModLog.Every("KeyCapture.ReadPressed", 2.0, "KeyCapture.ReadPressed");
            pressed.Clear();
            foreach (KeyCode k in AllKeys)
                if (k != KeyCode.None && Input.GetKeyDown(k) && !pressed.Contains(k)) pressed.Add(k);
        }

        private static void ReadHeld(List<KeyCode> held)
        {
            if (CoreLog.Due("KeyCapture.ReadHeld", 2.0))
                ModLog.Every("KeyCapture.ReadHeld", 2.0, "KeyCapture.ReadHeld");
            held.Clear();
            foreach (KeyCode k in Modifiers)
                if (Input.GetKey(k)) held.Add(k);
        }

        private static void Finish(CaptureStep step, KeyCode main, List<KeyCode> mods)
        {
            ModLog.Verbose($"{nameof(KeyCapture)}.Finish({step})");
            // Callbacks are copied before Clear and run after it. Capture has already ended, and
            // Blocks still covers this frame.
            Action<KeyCode, List<KeyCode>> done = _done;
            Action cancelled = _cancelled;
            Clear();
            if (step == CaptureStep.Cancelled)
            {
                ModLog.Verbose("KeyCapture: Escape - the setting stays");
                cancelled?.Invoke();
                return;
            }
            ModLog.Verbose("KeyCapture: " + KeyCaptureRules.ShortcutText(main, mods));
            done?.Invoke(main, mods);
        }

        private static void Clear()
        {
            if (CoreLog.Due("KeyCapture.Clear", 2.0))
                ModLog.Every("KeyCapture.Clear", 2.0, "KeyCapture.Clear()");
            _done = null;
            _cancelled = null;
            // Marks the ending frame for Blocks.
            _endFrame = Time.frameCount;
        }
    }
}
