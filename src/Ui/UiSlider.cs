/*
 * Implements a horizontal slider: a track with a fill and handle, optional clickable snap marks
 * under it, and a text box to its right. A pointer press on the hit band captures the pointer, and
 * each press or move maps the x position to a value. Mark clicks, gamepad steps registered through
 * UiPad, and committed typed text all go through Set. Set clamps the value, skips values
 * approximately equal to the current one, redraws through Show and then fires the change callback.
 * SetValueWithoutNotify and SetRange update Value and redraw without firing it, and _editing stops
 * Show from overwriting the box while it has focus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>
    /// A draggable slider: a minimum, a maximum, and an editable value - a track with a handle, and the value
    /// sits in an input box at the right where it can be typed.
    /// </summary>
    public sealed class UiSlider
    {
        /// The host element - place anywhere.
        public readonly VisualElement Root;

        /// <summary>
        /// Invoked only from Set, and only when the clamped value differs from the current one; it
        /// may be null.
        /// </summary>
        private readonly Action<float> _changed;
        /// <summary>
        /// Used for every displayed number and passed to UiControls.PadStep when stepping with a
        /// gamepad.
        /// </summary>
        private readonly string _format;

        private readonly VisualElement _hit;             // the track plus its generous hit band - the grab area
        private readonly VisualElement _fill;
        private readonly VisualElement _handle;
        private readonly VisualElement _marks;
        private readonly TextField _input;

        private bool _editing;                           // true while the box has focus, so we do not fight the typing
        private bool _enabled = true;

        /// <summary>
        /// min and max are the bounds, marks are optional fractions in 0..1 drawn under the track that snap on a
        /// click (e.g. 0, 0.25, 0.5, 0.75, 1 for quarter steps). value is clamped into range.
        /// </summary>
        public UiSlider(float min, float max, float value, string format, Action<float> changed, IList<float> marks = null)
        {
            if (UiLog.On) { UiLog.Verbose($"UiSlider({min}..{max}, {format})"); }

            _format = format;
            _changed = changed;
            // Swapped bounds are normalised, so (10, 0) gives Min 0 and Max 10.
            Min = Mathf.Min(min, max);
            Max = Mathf.Max(min, max);

            Root = new VisualElement();
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.alignItems = Align.Center;
            Root.style.flexShrink = 0;
            Root.style.minHeight = 34;

            var row = new VisualElement();
            row.style.flexGrow = 1;
            row.style.marginRight = 10;
            // The band is 24 high while the track is 6, so a press slightly above or below the
            // thin track still lands on _hit.
            _hit = new VisualElement();                         // the hit area: the track plus padding above and below
            _hit.style.height = 24;
            _hit.style.justifyContent = Justify.Center;
            // The track, fill and handle ignore picking, so pointer events reach _hit and the x
            // position is measured relative to the band.
            var track = new VisualElement();                    // the track itself - never receives picks
            track.pickingMode = PickingMode.Ignore;
            track.style.height = 6;
            UiKit.Radius(track, 3);
            track.style.backgroundColor = UiKit.Track;
            UiKit.Borders(track, 1, UiKit.Border);
            _hit.Add(track);

            _fill = new VisualElement();
            _fill.pickingMode = PickingMode.Ignore;
            _fill.style.position = Position.Absolute;
            _fill.style.left = 0;
            _fill.style.top = 0;
            _fill.style.bottom = 0;
            _fill.style.backgroundColor = UiKit.GoldDim;
            UiKit.Radius(_fill, 3);
            track.Add(_fill);

            _handle = new VisualElement();
            _handle.pickingMode = PickingMode.Ignore;
            _handle.style.position = Position.Absolute;
            // With a 24-high band and a 16-high handle, a top of 4 centres it vertically: (24 -
            // 16) / 2 = 4. The -8 left margin centres the handle on its percentage position.
            _handle.style.top = 4;
            _handle.style.width = 16;
            _handle.style.height = 16;
            _handle.style.marginLeft = -8;
            UiKit.Radius(_handle, 8);
            _handle.style.backgroundColor = UiKit.Gold;
            UiKit.Borders(_handle, 1, UiKit.OnDark);
            _hit.Add(_handle);

            row.Add(_hit);

            _marks = new VisualElement();
            // The marks row collapses to zero height when no marks are given, so it takes no
            // space.
            _marks.style.height = (marks != null && marks.Count > 0) ? 16 : 0;
            _marks.style.flexShrink = 0;
            row.Add(_marks);

            Root.Add(row);

            if (marks != null)
            {
                // Fractions outside 0..1 are clamped, so such marks sit at the ends of the track.
                foreach (float f in marks)
                    AddMark(Mathf.Clamp01(f));
            }

            _input = new TextField();
            _input.maxLength = 8;
            _input.style.width = 90;
            _input.style.flexShrink = 0;
            _input.style.marginLeft = 0;
            _input.style.marginRight = 0;
            _input.style.marginTop = 0;
            _input.style.marginBottom = 0;

            // Styles the inner input element found by its USS class, falling back to the TextField
            // itself if the query finds nothing.
            VisualElement inner = _input.Q(null, TextField.inputUssClassName) ?? _input;
            inner.style.backgroundColor = UiKit.Track;
            inner.style.color = UiKit.ValueColor;
            inner.style.fontSize = 19;
            UiKit.Borders(inner, 1, UiKit.Border);
            UiKit.Radius(inner, 4);
            UiKit.Pad(inner, 5, 8);
            // Setting _editing on focus keeps Show from replacing text that is still being typed.
            _input.RegisterCallback<FocusInEvent>(e => { _editing = true; UiKit.Borders(inner, 1, UiKit.Gold); });
            // Leaving the box commits whatever was typed, after clearing _editing so Show can
            // write the formatted value back.
            _input.RegisterCallback<FocusOutEvent>(e => { _editing = false; UiKit.Borders(inner, 1, UiKit.Border); Commit(); });
            _input.RegisterCallback<KeyDownEvent>(e =>
            {
                // Enter commits at once; StopPropagation keeps the key from reaching parent
                // handlers, and Blur then drops focus.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    e.StopPropagation();
                    _editing = false;
                    Commit();
                    _input.Blur();
                }
            });
            Root.Add(_input);

            _hit.RegisterCallback<PointerDownEvent>(Press);
            // Moves change the value only while _hit holds this pointer's capture, that is between
            // Press and Release.
            _hit.RegisterCallback<PointerMoveEvent>(e => { if (_hit.HasPointerCapture(e.pointerId)) FromX(e.localPosition.x); });
            _hit.RegisterCallback<PointerUpEvent>(Release);

            // The starting value is clamped directly, so the callback is not fired during
            // construction.
            Value = Mathf.Clamp(value, Min, Max);
            // Registers three callbacks with UiPad on Root: one focuses the input, one steps by an
            // integer amount, and one returns a description that includes the current value and
            // whether the slider is disabled.
            UiPad.Mark<VisualElement>(Root,
                () => { FocusInput(); },
                (int d) => PadBy(d),
                (() => { return "Slider " + Text(Value) + (_enabled ? "" : " (disabled)"); }));

            // Paints the fill, handle and text for the starting value.
            Show();
        }

        /// The value, always inside Min..Max.
        public float Value { get; private set; }

        public float Min { get; private set; }
        public float Max { get; private set; }

        /// A disabled slider still shows its value but ignores input.
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                // Opacity only dims the slider; typing is blocked by isReadOnly, and the pointer,
                // mark, gamepad and focus paths each check _enabled themselves.
                Root.style.opacity = value ? 1f : 0.45f;
                _input.isReadOnly = !value;
            }
        }

        private void Press(PointerDownEvent e)
        {
            if (!_enabled)
            {
                UiLog.Verbose("UiSlider: press ignored (disabled)");
                return;
            }

            // Capturing the pointer keeps move and up events coming to _hit even when the pointer
            // leaves the band, so a drag continues past the ends.
            _hit.CapturePointer(e.pointerId);
            FromX(e.localPosition.x);
            e.StopPropagation();
        }

        private void Release(PointerUpEvent e)
        {
            if (_hit.HasPointerCapture(e.pointerId))
            {
                _hit.ReleasePointer(e.pointerId);
                UiLog.Verbose($"UiSlider: set to {Text(Value)}");
            }
            else
            {
                UiLog.Verbose("UiSlider: release without capture ignored");
            }
        }

        private void FocusInput()
        {
            if (UiLog.On)
            {
                UiLog.Verbose($"UiSlider.FocusInput(enabled={_enabled})");
            }

            if (_enabled)
            {
                _input.Focus();
            }
        }

        private void PadBy(float d)
        {
            if (UiLog.On) { UiLog.Verbose($"UiSlider.PadBy({d})"); }
            if (_enabled)
            {
                // The step is d times PadStep, and Set clamps the result; for example, stepping
                // down at Min leaves the value unchanged and fires no callback.
                Set(Value + d * UiControls.PadStep(Min, Max, _format));
                UiLog.Verbose($"UiSlider: set to {Text(Value)} (gamepad)");
            }
        }

        private void AddMark(float fraction)
        {
            // a small round dot under the track, hover lights it.
            var mark = new VisualElement();                        // a mark: a small dot under the track that snaps the value when clicked
            mark.style.position = Position.Absolute;
            mark.style.top = 0;
            mark.style.width = 20;
            mark.style.height = 16;
            mark.style.marginLeft = -10;
            // A mark is 20 wide with a -10 margin, so it is centred on its fraction; 0.25 puts its
            // centre at 25% of the track.
            mark.style.left = Length.Percent(fraction * 100f);
            mark.style.alignItems = Align.Center;
            mark.style.justifyContent = Justify.Center;
            var dot = new VisualElement();
            dot.pickingMode = PickingMode.Ignore;
            dot.style.width = 8;
            dot.style.height = 8;
            UiKit.Radius(dot, 4);
            dot.style.backgroundColor = UiKit.TextDim;

            mark.Add(dot);
            mark.RegisterCallback<PointerEnterEvent>(e => { dot.style.backgroundColor = UiKit.Gold; });
            mark.RegisterCallback<PointerLeaveEvent>(e => { dot.style.backgroundColor = UiKit.TextDim; });
            mark.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button (0) snaps, and only while the slider is enabled.
                if (e.button != 0 || !_enabled)
                {
                    if (UiLog.On) { UiLog.Verbose("UiSlider.AddMark: returns (line 94)"); }
                    return;
                }

                // Stopping propagation keeps the press from also being handled as a press on an
                // ancestor.
                e.StopPropagation();
                UiLog.Verbose($"UiSlider: mark {(fraction * 100f).ToString("0", CultureInfo.InvariantCulture)}% clicked");
                // For example, with Min 0, Max 200 and fraction 0.25, the value snaps to 50.
                Set(Mathf.Lerp(Min, Max, fraction));
            });
            _marks.Add(mark);
        }

        /// <summary>
        /// Invariant culture always writes '.' as the decimal point, which matches what Commit
        /// parses.
        /// </summary>
        private string Text(float v) { UiLog.Verbose($"UiSlider.Text returns"); return v.ToString(_format, CultureInfo.InvariantCulture); }

        private void Show()
        {
            if (UiLog.On) { UiLog.Verbose("UiSlider.Show()"); }

            // An empty range (Min equal to Max) shows as 0 rather than calling InverseLerp. For
            // example, with range 0..10 and Value 2.5 the fraction is 0.25, so the fill and handle
            // sit at 25%.
            float fraction = Max > Min ? Mathf.InverseLerp(Min, Max, Value) : 0f;
            _fill.style.width = Length.Percent(fraction * 100f);
            _handle.style.left = Length.Percent(fraction * 100f);

            // never overwrite the box while the user is typing into it
            if (!_editing)
            {
                _input.SetValueWithoutNotify(Text(Value));
            }
        }

        private void Set(float v)
        {
            if (UiLog.On) { UiLog.Verbose("UiSlider.Set(v=" + UiLog.Shown(v) + ")"); }

            float clamped = Mathf.Clamp(v, Min, Max);

            // Values approximately equal to the current one still redraw, which resets the text
            // box, but they do not fire the callback.
            if (Mathf.Approximately(clamped, Value))
            {
                Show();
                if (UiLog.On) { UiLog.Verbose("UiSlider.Set: returns (line 117)"); }
                return;
            }

            Value = clamped;
            Show();
            _changed?.Invoke(Value);
        }

        private void FromX(float x)
        {
            UiLog.Verbose("UiSlider.FromX");

            // the hit band spans the full track width regardless of the handle's size
            float width = _hit.resolvedStyle.width;
            // Before layout the resolved width is NaN or 0, so this check fails and a press leaves
            // the value unchanged.
            if (width > 1f)
            {
                // For example, x = 75 on a 300-wide band gives 0.25, which maps to 25 on a 0..100
                // range; Clamp01 pins drags beyond either end to Min or Max.
                Set(Mathf.Lerp(Min, Max, Mathf.Clamp01(x / width)));
            }
        }

        private void Commit()
        {
            // Accepts a comma as the decimal separator and strips any trailing run of 'm', 'x',
            // '°' and spaces, so "2,5x" parses as 2.5.
            string raw = (_input.value ?? "").Trim().Replace(',', '.').TrimEnd('m', 'x', '°', ' ');

            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                Set(v);
                UiLog.Verbose($"UiSlider: typed {Text(Value)}");
                return;
            }

            UiLog.Verbose($"UiSlider: input '{_input.value}' is not a number, kept {Text(Value)}");
            // Unparseable text is discarded: Show writes the current value back into the box.
            Show();
        }

        /// <summary>Set the value without firing _changed - for restoring state. The value is clamped to the bounds.</summary>
        public bool SetValueWithoutNotify(float v)
        {
            if (UiLog.On) { UiLog.Verbose("UiSlider.SetValueWithoutNotify(v=" + UiLog.Shown(v) + ")"); }

            // Clamps like Set but never fires the callback, and it always redraws.
            Value = Mathf.Clamp(v, Min, Max);
            Show();

            bool ok = Mathf.Approximately(Value, Mathf.Clamp(v, Min, Max));
            if (UiLog.On) { UiLog.Verbose("UiSlider.SetValueWithoutNotify: returns " + UiLog.Shown(ok) + " (line 138)"); }
            return ok;
        }

        /// <summary>
        /// Replace the bounds - for a value that only knows its range once it gets resolved. The current value is
        /// re-clamped into the new range.
        /// </summary>
        public bool SetRange(float min, float max)
        {
            if (UiLog.On)
            {
                UiLog.Verbose($"UiSlider.SetRange(min={UiLog.Shown(min)}, max={UiLog.Shown(max)})");
            }

            // Bounds are normalised as in the constructor, and the current value is re-clamped
            // without a callback. For example, a value of 80 becomes 50 under a new range of
            // 0..50.
            Min = Mathf.Min(min, max);
            Max = Mathf.Max(min, max);
            Value = Mathf.Clamp(Value, Min, Max);
            Show();

            bool ok = Value >= Min && Value <= Max;
            if (UiLog.On) { UiLog.Verbose("UiSlider.SetRange: returns " + UiLog.Shown(ok) + " (line 148)"); }
            return ok;
        }
    }
}
