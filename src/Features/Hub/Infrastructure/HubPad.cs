using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Core;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Domain;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Infrastructure
{
    /// <summary>
    /// Controller input for the open FenriRo windows.
    /// D-pad/stick: move the focus. A: press it. B: close an open list, else the top window.
    /// LB/RB: the previous/next tab. LT/RT: the previous/next mod.
    /// Right stick: scroll.
    /// The hub toggles on a configurable combo (default LT+LB+Back).
    /// Shoulders and triggers act on release, and not at all while the
    /// combo's LT+LB are held, so opening the hub never steps a tab or mod.
    /// ZInput can miss button presses between frames, so repeat is read
    /// from held time - see "Repeats".
    /// </summary>
    internal static class HubPad
    {
        /// <summary>
        /// Index order must match the PadDir enum (Up, Down, Left, Right), because Repeats casts
        /// the index to PadDir to name the command. Either the d-pad or the left stick counts for a
        /// direction.
        /// </summary>
        private static readonly string[][] DirButtons = new string[][]
        {
            new[] { "JoyDPadUp",    "JoyLStickUp" },
            new[] { "JoyDPadDown",  "JoyLStickDown" },
            new[] { "JoyDPadLeft",  "JoyLStickLeft" },
            new[] { "JoyDPadRight", "JoyLStickRight" },
        };

        // Held time per direction, read with GetButton every frame.
        private static readonly float[] Held = new float[4];
        /// <summary>
        /// Seconds of held time, compared against time summed from unscaledDeltaTime.
        /// </summary>
        private const float RepeatDelay = 0.35f;
        private const float RepeatInterval = 0.12f;

        /// <summary>
        /// Scroll units per second at full stick. At full deflection and a 0.016 s frame, one frame
        /// scrolls 14.4.
        /// </summary>
        private const float ScrollSpeed = 900f;
        /// <summary>
        /// The open list's element name. Scope looks it up under UiKit.Root, and Back compares
        /// against it to tell a list from a window.
        /// </summary>
        private const string DropdownName = "fensaro-dropdown";

        private static VisualElement _focus;
        /// <summary>
        /// A width of 0 means there is no last place. Revalidate then picks the first control
        /// instead of the nearest.
        /// </summary>
        private static Rect _lastBox;

        /// <summary>
        /// Set while LT+LB are held together, or when the combo fires. It clears only once both are
        /// released, and shoulder and trigger releases are ignored while it is set.
        /// </summary>
        private static bool _comboTouched;
        private static string[] _comboHeld = new string[0];
        // Combo cache: parsed only when the config text changes, not every frame.
        private static string _comboText;
        /// <summary>
        /// Read with GetButtonDown. The _comboHeld buttons are read with GetButton.
        /// </summary>
        private static string _comboPress;

        internal static bool Tick()
        {
            // Runs before the open-window check so the combo can open the hub while no window is
            // open.
            bool comboUsed = CheckCombo();
            // No window open or a key being captured: the mode switches off, so the
            // game's buttons work again.
            if (!KyWindows.Stack.AnyOpen || KeyCapture.Blocks)
            {
                // Clears focus, the ring and the direction held times once no window is open.
                Forget();
                if (CoreLog.On)
                    ModLog.Every("HubPad.Tick:41", 2.0, $"HubPad.Tick: returns {comboUsed} (line 41)");
                return comboUsed;
            }

            // Unscaled, so repeat and scroll keep their pace when the game's time scale is slowed
            // or zero.
            float dt = Time.unscaledDeltaTime;
            bool acted = Repeats(dt);

            if (ZInput.GetButtonDown("JoyButtonA")) { Command("a"); acted = true; }
            if (ZInput.GetButtonDown("JoyButtonB")) { Command("b"); acted = true; }
            acted |= Shoulders();

            float stickY = ZInput.GetJoyRightStickY();
            // Dead zone: the stick must pass 0.25 before it scrolls.
            if (Math.Abs(stickY) > 0.25f)
            {
                // Stick up gives a positive Y and so a negative delta. At full up with dt 0.016
                // the delta is -14.4.
                UiPad.Scroll(Scope(), _focus, -stickY * ScrollSpeed * dt);
                acted = true;
            }
            // The mark shows only while the pad is the input device.
            bool padUsed = ZInput.IsGamepadActive();
            // Prune/re-derive focus only while the pad is the input device.
            if (padUsed) Revalidate();
            // Passing null hides the mark while the pad is not the active device.
            UiPad.Ring(padUsed ? _focus : null);
            // One line per active pad tick, rate-limited to one per 2 s.
            if (acted && CoreLog.Due("HubPad.Tick", 2.0))
                ModLog.Every("HubPad.Tick", 2.0, "HubPad.Tick: gamepad used, focus " + UiPad.Describe(_focus));
            return acted;
        }

        /// <summary>
        /// Hold the direction past the delay and it fires every interval.
        /// Letting go of the direction resets its held time.
        /// </summary>
        private static bool Repeats(float dt)
        {
            bool acted = false;
            for (int i = 0; i < 4; i++)
            {
                float held = Held[i];
                // The floor keeps the held time growing on a zero-dt frame. A held direction then
                // never reads as 0, and 0 means released.
                Held[i] = Pressed(DirButtons[i]) ? held + Math.Max(dt, 0.0001f) : 0f;
                // Gets both the previous and the new held time, so the rule can detect when a
                // delay or interval boundary is crossed.
                if (PadRules.RepeatFires(held, Held[i], RepeatDelay, RepeatInterval))
                {
                    // The lower-cased enum name ("up", "down", "left", "right") must match the
                    // cases in Command.
                    Command(((PadDir)i).ToString().ToLowerInvariant());
                    acted = true;
                }
            }
            if (CoreLog.Due("HubPad.Repeats", 2.0))
                ModLog.Every("HubPad.Repeats", 2.0, $"HubPad.Repeats: returns {acted}");
            return acted;
        }

        private static bool Pressed(string[] buttons)
        {
            if (CoreLog.On)
                ModLog.Every("HubPad.Pressed", 2.0, $"HubPad.Pressed(buttons={buttons})");
            bool any = false;
            // Uses the non-short-circuit |= so every listed button is read.
            foreach (string b in buttons) any |= ZInput.GetButton(b);
            if (CoreLog.On)
                ModLog.Every("HubPad.Pressed:67", 2.0, $"HubPad.Pressed: returns {any} (line 67)");
            return any;
        }

        /// <summary>
        /// LB/RB step the tabs, LT/RT the mods, each on release. Once LT and
        /// LB were held together (the hub combo) none of them steps anything
        /// until both are let go again.
        /// </summary>
        private static bool Shoulders()
        {
            if (CoreLog.On)
                ModLog.Every("HubPad.Shoulders", 2.0, "HubPad.Shoulders()");
            bool trigger = ZInput.GetButton("JoyLTrigger");
            bool bumper = ZInput.GetButton("JoyLBumper");
            // Set before the release checks below. If LB is let go while LT is still held, nothing
            // steps.
            if (trigger & bumper) _comboTouched = true;
            bool acted = false;
            if (!_comboTouched)
            {
                if (ZInput.GetButtonUp("JoyLBumper")) { Command("lb"); acted = true; }
                if (ZInput.GetButtonUp("JoyRBumper")) { Command("rb"); acted = true; }
                if (ZInput.GetButtonUp("JoyLTrigger")) { Command("lt"); acted = true; }
                if (ZInput.GetButtonUp("JoyRTrigger")) { Command("rt"); acted = true; }
            }
            // Cleared after the release checks. In the frame the last of LT/LB comes up, that
            // release is still ignored.
            if (!trigger && !bumper) _comboTouched = false;
            if (CoreLog.On)
                ModLog.Every("HubPad.Shoulders:85", 2.0, $"HubPad.Shoulders: returns {acted} (line 85)");
            return acted;
        }

        /// <summary>
        /// The hub shortcut - configurable ("JoyLTrigger+JoyLBumper+JoyBack" by default,
        /// "None" turns it off): all the hold buttons held, the press with GetButtonDown.
        /// </summary>
        private static bool CheckCombo()
        {
            // When the setting is missing, the default combo applies.
            string text = ModSettings.HubPadCombo != null ? ModSettings.HubPadCombo.Value : "JoyLTrigger+JoyLBumper+JoyBack";
            // "None", compared case-insensitively, disables the combo. While a key capture blocks
            // input, the captured keys cannot toggle the hub.
            if (!enabled() || KeyCapture.Blocks || !ComboPressed(text))
            {
                if (CoreLog.On)
                    ModLog.Every("HubPad.CheckCombo:93", 2.0, "HubPad.CheckCombo: returns False (line 93)");
                return false;
            }
            // Stops the LT/LB releases that follow the combo from stepping a tab or mod.
            _comboTouched = true;
            bool opened = HubHost.Toggle("gamepad combo");
            ModLog.Info("HubPad: gamepad combo " + text + " - hub " + (opened ? "opened" : "closed"));
            // Returns true whether the hub opened or closed.
            return true;

            bool enabled() => !string.Equals(text, "None", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ComboPressed(string text)
        {
            // Ordinal comparison, so even a change only in letter case parses the text again.
            if (!string.Equals(text, _comboText, StringComparison.Ordinal))
            {
                // The parse result is not checked. Whatever the out values hold is used for the
                // reads below.
                PadRules.TryParseCombo(text, out _comboHeld, out _comboPress);
                _comboText = text;
                ModLog.Verbose("HubPad: combo '" + text + "' = hold " + string.Join(" + ", _comboHeld) + ", press " + _comboPress);
            }
            bool pressed = ZInput.GetButtonDown(_comboPress);
            // With no hold buttons, the press alone decides.
            foreach (string b in _comboHeld) pressed &= ZInput.GetButton(b);
            if (CoreLog.On)
                ModLog.Every("HubPad.ComboPressed:115", 2.0, $"HubPad.ComboPressed: returns {pressed} (line 115)");
            return pressed;
        }

        /// <summary>Test-agent hook: the combo press, straight.</summary>
        internal static bool ComboForTests()
        {
            // Same as a real combo: the following LT/LB releases must not step anything.
            _comboTouched = true;
            bool opened = HubHost.Toggle("gamepad combo (test hook)");
            ModLog.Info("HubPad: combo (test hook) - hub " + (opened ? "opened" : "closed"));
            return opened;
        }

        // --- focus -------------------------------------------------------

        /// <summary>The window the cursor works in: an open list, else the top window.</summary>
        private static VisualElement Scope()
        {
            if (CoreLog.On)
                ModLog.Every("HubPad.Scope", 2.0, "HubPad.Scope()");
            // An open list takes priority over the front window. With no root, the front window is
            // used.
            VisualElement dropdown = UiKit.Root?.Q(DropdownName);
            VisualElement scope = dropdown ?? KyWindows.FrontElement();
            if (CoreLog.On)
                ModLog.Every("HubPad.Scope:133", 2.0, $"HubPad.Scope: returns {scope} (line 133)");
            return scope;
        }

        /// <summary>
        /// One pad command, no ZInput reads. This is what runs for the
        /// buttons; the test agent calls the same thing. Returns what
        /// happened: the command and the focus after it.
        /// </summary>
        internal static string Command(string cmd)
        {
            // A null command becomes empty and falls to the unknown-command warning.
            cmd = (cmd ?? "").Trim().ToLowerInvariant();
            VisualElement scope = Scope();
            // Returns before Revalidate, so focus is left unchanged when no window is open.
            if (scope == null) { ModLog.Verbose("HubPad.Command(" + cmd + "): no FenriRo window open"); return cmd + ": no window"; }
            // Revalidate before the command so it acts on a live element. Revalidate after it to
            // adopt a control when the command cleared or closed the focus.
            Revalidate();

            switch (cmd)
            {
                case "up": Move(PadDir.Up); break;
                case "down": Move(PadDir.Down); break;
                case "left":
                    // A control that can adjust takes left/right as a value change. Moving happens
                    // only if Adjust returns false.
                    if (UiPad.CanAdjust(_focus) && UiPad.Adjust(_focus, -1)) break;
                    Move(PadDir.Left); break;
                case "right":
                    if (UiPad.CanAdjust(_focus) && UiPad.Adjust(_focus, 1)) break;
                    Move(PadDir.Right); break;
                case "a": UiPad.Submit(_focus); break;
                case "b": Back(scope); break;
                case "lb": StepTab(-1); break;
                case "rb": StepTab(1); break;
                case "lt": StepMod(-1); break;
                case "rt": StepMod(1); break;
                // Fixed steps for command callers. The live stick scrolls by held time instead.
                case "rsup": UiPad.Scroll(scope, _focus, -120f); break;
                case "rsdown": UiPad.Scroll(scope, _focus, 120f); break;
                default:
                    ModLog.Warn("HubPad.Command: unknown command '" + cmd + "' (up, down, left, right, a, b, lb, rb, lt, rt, rsup, rsdown)");
                    break;
            }
            Revalidate();
            UiPad.Ring(_focus);
            string result = cmd + ": focus " + UiPad.Describe(_focus);
            ModLog.Verbose("HubPad.Command: " + result);
            return result;
        }

        internal static string FocusText()
        {
            Revalidate();
            ModLog.Every("HubPad.FocusText:354", 2.0, "HubPad.FocusText returns");
            return UiPad.Describe(_focus);
        }

        private static void Move(PadDir dir)
        {
            if (CoreLog.On)
                ModLog.Every("HubPad.Move", 2.0, $"HubPad.Move(dir={dir})");
            List<VisualElement> all = UiPad.Targets(Scope());
            var boxes = new List<PadBox>(all.Count);
            foreach (VisualElement element in all)
            {
                Rect r = element.worldBound;
                boxes.Add(new PadBox(r.x, r.y, r.width, r.height));
            }
            // IndexOf gives -1 when the focus is not among the targets. A negative result clears
            // the focus, and the Revalidate in Command re-adopts one.
            int next = PadRules.Next(boxes, all.IndexOf(_focus), dir);
            SetFocus(next >= 0 ? all[next] : null, dir.ToString());
        }

        /// <summary>B closes an open list first, else the top window.</summary>
        private static void Back(VisualElement scope)
        {
            if (scope.name == DropdownName)
            {
                // Removing the list element closes it. Clearing the focus lets Revalidate pick the
                // control nearest the last place in the window below.
                scope.RemoveFromHierarchy();
                ModLog.Verbose("HubPad: B closed the open list");
                _focus = null;
                ModLog.Every("HubPad.Back:383", 2.0, "HubPad.Back returns");
                return;
            }
            KyWindows.CloseTop("gamepad B");
            _focus = null;
        }

        /// <summary>LB/RB: one configured tab left/right. Only in the hub.</summary>
        private static void StepTab(int step)
        {
            string guid = KyHub.Model.SelectedMod;
            // SelectedMod must be non-null before its tabs can be asked for.
            if (KyWindows.Stack.Top != "hub" || guid == null)
            {
                ModLog.Verbose("HubPad: tab switch - the hub is not in front");
                return;
            }
            string id = PadRules.Step(KyHub.Model.TabIds(guid), KyHub.Model.SelectedTab, step);
            bool changed = id != null && KyHub.Model.SelectTab(id);
            ModLog.Verbose($"HubPad: tab {(step < 0 ? "left" : "right")} -> '{id}' (changed {changed})");
            // Focus is reset only when the tab actually changed, since the controls shown differ.
            if (changed) _focus = null;
        }

        /// <summary>LT/RT: the previous/next mod. Only in the hub.</summary>
        private static void StepMod(int step)
        {
            if (KyWindows.Stack.Top != "hub")
            {
                ModLog.Verbose("HubPad: mod switch - the hub is not in front");
                return;
            }
            string guid = PadRules.Step(KyHub.Model.ModGuids(), KyHub.Model.SelectedMod, step);
            bool changed = guid != null && KyHub.Model.SelectMod(guid);
            ModLog.Verbose($"HubPad: mod {(step < 0 ? "left" : "right")} -> '{guid}' (changed {changed})");
            if (changed) _focus = null; // the grid belongs to the selected mod
        }

        // --- internals ---------------------------------------------------

        /// <summary>
        /// Keep the focus valid and follow where the window goes (scrolling,
        /// a hub tab switch). A lost focus moves to the control nearest its
        /// last place, or to the first control when there is none.
        /// </summary>
        private static void Revalidate()
        {
            if (CoreLog.On)
                ModLog.Every("HubPad.Revalidate", 2.0, "HubPad.Revalidate()");
            VisualElement scope = Scope();
            if (scope == null) { Forget(); if (CoreLog.On) ModLog.Every("HubPad.Revalidate:213", 2.0, "HubPad.Revalidate: returns (line 213)"); return; }

            List<VisualElement> all = UiPad.Targets(scope);
            if (_focus != null && all.Contains(_focus))
            {
                // Refreshed on every pass, so a scrolled or moved focus keeps an up-to-date last
                // place.
                _lastBox = _focus.worldBound;
                if (CoreLog.On)
                    ModLog.Every("HubPad.Revalidate:215", 2.0, "HubPad.Revalidate: returns (line 215)");
                return;
            }
            // The last place is kept, so controls that appear later adopt the one nearest it.
            if (all.Count == 0) { _focus = null; if (CoreLog.On) ModLog.Every("HubPad.Revalidate:216", 2.0, "HubPad.Revalidate: returns (line 216)"); return; }

            var boxes = new List<PadBox>(all.Count);
            foreach (VisualElement element in all)
            {
                Rect r = element.worldBound;
                boxes.Add(new PadBox(r.x, r.y, r.width, r.height));
            }
            // Example: if the last box was centred at (100, 40), the control whose centre is
            // closest to that point is adopted. With no last place, PadRules.First decides.
            int adopt = _lastBox.width > 0 ? Nearest(boxes, _lastBox) : PadRules.First(boxes);
            SetFocus(all[adopt], _lastBox.width > 0 ? "nearest to the last place" : "first control");
        }

        private static int Nearest(List<PadBox> boxes, Rect at)
        {
            if (CoreLog.On)
                ModLog.Every("HubPad.Nearest", 2.0, $"HubPad.Nearest(boxes={boxes}, at={at})");
            // Callers pass a non-empty list, so index 0 is always valid. Distances stay squared
            // because only their order matters. On a tie the earlier box wins.
            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < boxes.Count; i++)
            {
                float dx = boxes[i].CenterX - at.center.x, dy = boxes[i].CenterY - at.center.y;
                float d = dx * dx + dy * dy;
                if (d < bestDist) { bestDist = d; best = i; }
            }
            if (CoreLog.On)
                ModLog.Every("HubPad.Nearest:233", 2.0, $"HubPad.Nearest: returns {best} (line 233)");
            return best;
        }

        private static void SetFocus(VisualElement target, string why)
        {
            // No reveal, no last-place update and no log when the focus is unchanged.
            if (ReferenceEquals(target, _focus))
            {
                if (CoreLog.On)
                    ModLog.Every("HubPad.SetFocus:238", 2.0, $"HubPad.SetFocus: returns (line 238) - inputs (target={target}, why={why})");
                return;
            }
            _focus = target;
            if (target != null)
            {
                UiPad.Reveal(target);
                _lastBox = target.worldBound;
            }
            ModLog.Verbose("HubPad: focus -> " + UiPad.Describe(target) + " (" + why + ")");
        }

        private static void Forget()
        {
            // Already cleared: skips the log line that would otherwise repeat every frame while no
            // window is open.
            if (_focus == null && _lastBox.width <= 0f) { if (CoreLog.On) ModLog.Every("HubPad.Forget:246", 2.0, "HubPad.Forget: returns (line 246)"); return; }
            _focus = null;
            _lastBox = default;
            // Resetting held times stops a direction still held at close from repeating at once
            // when a window reopens.
            for (int i = 0; i < Held.Length; i++) Held[i] = 0f;
            UiPad.Ring(null);
            ModLog.Verbose("HubPad: no FenriRo window open - gamepad focus cleared");
        }
    }
}
