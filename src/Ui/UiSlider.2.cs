using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui;

/// <summary>
/// A horizontal slider built from plain elements.
///
/// Anatomy: a track with its own markers layer, no native tick marks. The gold fill and
/// round handle are what mark the position. Beside it sits a typing field: type a number,
/// Enter (or leaving the field) sets that value and moves the handle too.
/// </summary>
public sealed class UiSlider
{
    // Track geometry & colours stay together so the hit-testing maths cannot drift from
    // the drawing.
    public readonly VisualElement Root;
    private readonly VisualElement _hit;
    private readonly VisualElement _fill;
    private readonly VisualElement _handle;
    private readonly VisualElement _marks;
    private readonly TextField _input;
    private readonly string _format;
    private readonly System.Action<float> _changed;
    private float _min;
    private float _max;
    private float _value;
    private bool _editing;

    public float Value => _value;
    public float Min => _min;
    public float Max => _max;

    // Disabled look: dimmed; pointer input is ignored and the field is read-only.
    private bool _enabled = true;

    /// <param name="min">Lower bound.</param>
    /// <param name="max">Upper bound.</param>
    /// <param name="value">Initial value, clamped into [min,max].</param>
    /// <param name="format">Number format for the readout, 'N0' or 'N2' style.</param>
    /// <param name="changed">Called with the new value after every change (not per redraw).</param>
    /// <param name="marks">Fractions 0..1 of markers drawn under the track, e.g. the default position.</param>
    public UiSlider(float min, float max, float value, string format,
        System.Action<float> changed, IList<float> marks = null)
    {
        _format = format;
        _changed = changed;
        // Swapped bounds are accepted; min and max are ordered so clamping and lerping stay valid.
        _min = Mathf.Min(min, max);
        _max = Mathf.Max(min, max);
        Root = new VisualElement();
        Root.style.flexDirection = FlexDirection.Row;
        Root.style.alignItems = Align.Center;
        Root.style.flexShrink = 0f;  // Yoga's default shrink is 1
        Root.style.minHeight = 34f;

        // The track hit-zone: slider is the whole control, the input box is aside of it.
        var col = new VisualElement();
        col.style.flexGrow = 1f;
        col.style.marginRight = 10f;
        _hit = new VisualElement();
        _hit.style.height = 24f;
        _hit.style.justifyContent = Justify.Center;
        var track = new VisualElement { pickingMode = PickingMode.Ignore };
        track.style.height = 6f;
        UiKit.Radius(track, 3f);
        track.style.backgroundColor = UiKit.Track;
        UiKit.Borders(track, 1f, UiKit.Border);
        _hit.Add(track);

        _fill = new VisualElement { pickingMode = PickingMode.Ignore };
        _fill.style.position = Position.Absolute;
        _fill.style.left = 0f;
        _fill.style.top = 0f;
        _fill.style.bottom = 0f;
        _fill.style.backgroundColor = UiKit.GoldDim;
        UiKit.Radius(_fill, 3f);
        track.Add(_fill);

        _handle = new VisualElement { pickingMode = PickingMode.Ignore };
        _handle.style.position = Position.Absolute;
        _handle.style.top = 4f;
        _handle.style.width = 16f;
        _handle.style.height = 16f;
        _handle.style.marginLeft = -8f;
        UiKit.Radius(_handle, 8f);
        _handle.style.backgroundColor = UiKit.Gold;
        UiKit.Borders(_handle, 1f, UiKit.OnDark);
        _hit.Add(_handle);
        col.Add(_hit);

        // The markers layer under the track: dots you can click to jump to that position.
        _marks = new VisualElement();
        // The markers row takes no height when there are no marks, so the control stays compact.
        _marks.style.height = marks != null && marks.Count > 0 ? 16f : 0f;
        _marks.style.flexShrink = 0f;
        col.Add(_marks);
        Root.Add(col);

        if (marks != null)
            foreach (var frac in marks)
                AddMark(Mathf.Clamp01(frac));

        // The input box beside the track.
        _input = new TextField { maxLength = 8 };
        _input.style.width = 90f;
        _input.style.flexShrink = 0f;
        _input.style.marginLeft = 0f;
        _input.style.marginRight = 0f;
        _input.style.marginTop = 0f;
        _input.style.marginBottom = 0f;
        // Styling goes on the inner input element when it exists, falling back to the field
        // itself.
        var inner = _input.Q(null, TextField.inputUssClassName) ?? (VisualElement)_input;
        inner.style.backgroundColor = UiKit.Track;
        inner.style.color = UiKit.ValueColor;
        inner.style.fontSize = 19f;
        UiKit.Borders(inner, 1f, UiKit.Border);
        UiKit.Radius(inner, 4f);
        UiKit.Pad(inner, 5f, 8f);
        _input.RegisterCallback<FocusInEvent>(_ =>
        {
            // While editing, Show does not overwrite the field, so typing is not replaced by
            // redraws.
            _editing = true;
            UiKit.Borders(inner, 1f, UiKit.Gold);
        });
        _input.RegisterCallback<FocusOutEvent>(_ =>
        {
            _editing = false;
            UiKit.Borders(inner, 1f, UiKit.Border);
            // Leaving the field commits as Enter does; after Enter, the Blur leads here again and
            // Commit runs a second time with the same text.
            Commit();
        });
        _input.RegisterCallback<KeyDownEvent>(e =>
        {
            // Enter sets the value and lets go of the field.
            if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
            e.StopPropagation();
            _editing = false;
            Commit();
            _input.Blur();
        });
        Root.Add(_input);

        // One handler covers click and drag; capture keeps the drag alive past the edge.
        _hit.RegisterCallback<PointerDownEvent>(e =>
        {
            if (!_enabled) return;
            _hit.CapturePointer(e.pointerId);
            // Handle position comes from the pointer x over the hit-zone width, so a plain click
            // jumps there.
            FromX(e.localPosition.x);
            e.StopPropagation();
        });
        _hit.RegisterCallback<PointerMoveEvent>(e =>
        {
            // Only a press that began on this hit-zone drives moves, because capture is checked
            // instead of a flag.
            if (_hit.HasPointerCapture(e.pointerId))
                FromX(e.localPosition.x);
        });
        _hit.RegisterCallback<PointerUpEvent>(e =>
        {
            if (!_hit.HasPointerCapture(e.pointerId)) return;
            _hit.ReleasePointer(e.pointerId);
            UiLog.Verbose($"UiSlider: set to {Text(_value)}");
        });

        _value = Mathf.Clamp(value, _min, _max);
        Show();
    }

    private void AddMark(float fraction)
    {
        // Absolute placement inside the markers row: that is how the track and its
        // decoration sit on the same x.
        var m = new VisualElement();
        m.style.position = Position.Absolute;
        m.style.top = 0f;
        m.style.width = 20f;
        m.style.height = 16f;
        // The negative margin of half the width centres the 20 px hit box on its fraction.
        m.style.marginLeft = -10f;
        m.style.left = Length.Percent(fraction * 100f);
        m.style.alignItems = Align.Center;
        m.style.justifyContent = Justify.Center;
        var dot = new VisualElement { pickingMode = PickingMode.Ignore };
        dot.style.width = 8f;
        dot.style.height = 8f;
        UiKit.Radius(dot, 4f);
        dot.style.backgroundColor = UiKit.TextDim;
        m.Add(dot);
        // Hover highlight on the dot.
        m.RegisterCallback<PointerEnterEvent>(_ => dot.style.backgroundColor = UiKit.Gold);
        m.RegisterCallback<PointerLeaveEvent>(_ => dot.style.backgroundColor = UiKit.TextDim);
        m.RegisterCallback<PointerDownEvent>(e =>
        {
            if (e.button != 0 || !_enabled) return;
            e.StopPropagation();
            UiLog.Verbose($"UiSlider: mark {(fraction * 100f).ToString("0", CultureInfo.InvariantCulture)}% clicked");
            // A mark at fraction 0.5 on range 10..30 sets 20.
            Set(Mathf.Lerp(_min, _max, fraction));
        });
        _marks.Add(m);
    }

    private string Text(float v) => v.ToString(_format, CultureInfo.InvariantCulture);

    private void Show()
    {
        // A zero-width range shows the fill and handle at the start instead of dividing by zero.
        float f = _max > _min ? Mathf.InverseLerp(_min, _max, _value) : 0f;
        _fill.style.width = Length.Percent(f * 100f);
        _handle.style.left = Length.Percent(f * 100f);
        if (!_editing) _input.SetValueWithoutNotify(Text(_value));
    }

    private void Set(float v)
    {
        float nv = Mathf.Clamp(v, _min, _max);
        // An unchanged value only redraws and does not fire changed, so repeated drag events at
        // one spot stay quiet.
        if (Mathf.Approximately(nv, _value)) { Show(); return; }
        _value = nv;
        Show();
        _changed?.Invoke(_value);
    }

    private void FromX(float x)
    {
        float w = _hit.resolvedStyle.width;
        // Before layout the width can be 0 or NaN; the press is then ignored.
        if (w > 1f) Set(Mathf.Lerp(_min, _max, Mathf.Clamp01(x / w)));
    }

    private void Commit()
    {
        // Commas count as decimal points, and trailing m, x, degree signs or spaces are dropped so
        // a typed unit still parses.
        var t = (_input.value ?? "").Trim().Replace(',', '.').TrimEnd('m', 'x', '°', ' ');
        if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
        {
            Set(v); // also clamps
            UiLog.Verbose($"UiSlider: typed {Text(_value)}");
            return;
        }
        UiLog.Verbose($"UiSlider: input '{_input.value}' is not a number, kept {Text(_value)}");
        // Invalid text is replaced by the current value, so the field never keeps something
        // unparsed.
        Show(); // shows the kept value in the input again
    }

    /// <summary>Sets the value from the outside without firing 'changed'.</summary>
    public bool SetValueWithoutNotify(float v)
    {
        _value = Mathf.Clamp(v, _min, _max);
        Show();
        // Compares the stored value to the same clamp of v, so as written this returns true.
        return Mathf.Approximately(_value, Mathf.Clamp(v, _min, _max));
    }

    /// <summary>New range; the current value is clamped into it.</summary>
    public bool SetRange(float min, float max)
    {
        _min = Mathf.Min(min, max);
        _max = Mathf.Max(min, max);
        _value = Mathf.Clamp(_value, _min, _max);
        Show();
        // The value has just been clamped into the new range, so this returns true.
        return _value >= _min && _value <= _max;
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            Root.style.opacity = value ? 1f : .45f;
            // Read-only blocks typing, but focus out and Enter still call Commit, which is not
            // gated on _enabled.
            _input.isReadOnly = !value;
        }
    }
}
