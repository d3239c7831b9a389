using System;
using System.Collections.Generic;
using FenriRo.Common;
using UnityEngine;

namespace FenriRo.Features.Hub.Infrastructure
{
    // The one place that captures a key for the player's own settings: a
    // config hot-key and, with modifiers, a mod's action shortcut. While a
    // capture runs, Blocks tells the other key owners to stay away, and it
    // stays true for the rest of the frame the capture ended in.
    internal static class KeyCapture
    {
        // The physical modifiers, in the fixed order the captured shortcut
        // is written with.
        static readonly KeyCode[] Modifiers = { KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        // Every key the Input API can name.
        static readonly KeyCode[] AllKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        /// <summary>
        /// A non-null _done is the single marker that a capture is active.
        /// </summary>
        static Action<KeyCode, List<KeyCode>> _done;
        static Action _cancelled;
        static bool _withModifiers;
        /// <summary>
        /// A value of -1 never matches Time.frameCount, so no frame counts as a start or end frame
        /// before the first capture.
        /// </summary>
        static int _startFrame = -1;
        static int _endFrame = -1;

        internal static bool Active { get { return _done != null; } }

        // The key owners read this: during the capture AND the frame its
        // end landed on.
        internal static bool Blocks { get { return Active || _endFrame == Time.frameCount; } }

        // One capture at a time: a new capture replaces a running one (the
        // replaced one's cancel runs, its done never fires).
        internal static void Begin(bool withModifiers, Action<KeyCode, List<KeyCode>> done, Action cancelled)
        {
            // The replaced capture's cancel callback runs before the new callbacks are stored, so
            // it cannot cancel the new one.
            Cancel("another capture started");

            _withModifiers = withModifiers;
            _done = done;
            _cancelled = cancelled;
            // The start frame is recorded so the key press that started the capture, for example a
            // click or Enter on a button, is not captured itself.
            _startFrame = Time.frameCount;
            ModLog.Verbose("KeyCapture: waiting for a " + (withModifiers ? "shortcut" : "key"));
        }

        // Also the hook for page teardown (a disposed page must not
        // receive its capture's result).
        internal static bool Cancel(string why)
        {
            if (!Active) return true;

            Action onCancel = _cancelled;
            // The state is cleared before the callback runs, so a callback may begin a new capture
            // without that capture being wiped.
            Clear();

            ModLog.Verbose("KeyCapture: cancelled (" + why + ")");
            if (onCancel != null) onCancel();
            // False when onCancel started a new capture.
            return !Active;
        }

        // Frame-driven from the owner's Tick. Presses in the frame the capture
        // begins in are ignored. Returns true when the capture ended this frame.
        internal static bool Tick()
        {
            // An inactive capture, or any press in the frame the capture began in, is ignored.
            if (!Active || Time.frameCount == _startFrame) return false;

            // Keys down THIS frame, Escape included (see KeyCaptureRules).
            List<KeyCode> pressed = new List<KeyCode>();
            // Every KeyCode is polled each frame, hundreds of values, but only while a capture is
            // active.
            foreach (KeyCode k in AllKeys)
                if (k != KeyCode.None && Input.GetKeyDown(k) && !pressed.Contains(k)) pressed.Add(k);
            // A frame with no new press never ends the capture; holding modifiers alone keeps
            // waiting.
            if (pressed.Count == 0) return false;

            List<KeyCode> held = new List<KeyCode>();
            foreach (KeyCode m in Modifiers)
                if (Input.GetKey(m)) held.Add(m);

            KeyCode main;
            List<KeyCode> modifiers;
            CaptureStep step = KeyCaptureRules.Decide(pressed, held, _withModifiers, out main, out modifiers);
            if (step == CaptureStep.Waiting) return false;

            // The callbacks are copied before Clear, which nulls them and stamps the end frame so
            // Blocks stays true for this frame.
            Action<KeyCode, List<KeyCode>> done = _done;
            Action cancelled = _cancelled;
            Clear();

            if (step == CaptureStep.Cancelled)
            {
                ModLog.Verbose("KeyCapture: Escape - the setting stays");
                if (cancelled != null) cancelled();
            }
            else
            {
                ModLog.Verbose("KeyCapture: " + KeyCaptureRules.ShortcutText(main, modifiers));
                if (done != null) done(main, modifiers);
            }

            return true;
        }

        static void Clear()
        {
            _done = null;
            _cancelled = null;
            // Stamping the end frame keeps the Escape or the hub key that ended the capture from
            // also closing a window in the same frame.
            _endFrame = Time.frameCount;
        }
    }
}
