/*
 * Builds a vertical scroll area from plain UI Toolkit elements: a clipping viewport, an absolutely
 * positioned content element shifted up by a private offset, and a side bar whose thumb mirrors
 * that offset. The wheel, thumb drag, track click, ScrollBy and ScrollTo all write the offset and
 * then call Clamp. Clamp bounds the offset to the overflow height, applies it as the content's
 * top, and shows, hides and sizes the bar. Geometry-change callbacks rerun Clamp, so the offset
 * stays valid when the viewport or content is resized.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui;

/// <summary>
/// A scroll area with its own scroll bar: the viewport clips, the content is moved by an
/// offset, and the thumb can be dragged or the track clicked. The mouse wheel scrolls too.
/// </summary>
public sealed class UiScroll
{
    private const float BarWidth = 8f;
    private const float WheelStep = 60f;
    private const float MinThumb = 28f;

    // Root is what goes into the page and gets the flex; viewport clips; content is moved
    // by the offset through the style so layout stays clean.
    public readonly VisualElement Root;
    public readonly VisualElement Content;
    private readonly VisualElement _viewport;
    private readonly VisualElement _bar;
    private readonly VisualElement _thumb;
    private readonly string _name;
    private float _offset;

    public UiScroll(string name)
    {
        _name = name;
        Root = new VisualElement { name = "fensaro-scroll", userData = this };
        Root.style.flexDirection = FlexDirection.Row;
        Root.style.flexGrow = 1f;
        Root.style.flexShrink = 1f;
        Root.style.minHeight = 40f;

        _viewport = new VisualElement();
        _viewport.style.flexGrow = 1f;
        _viewport.style.flexShrink = 1f;
        _viewport.style.overflow = Overflow.Hidden;
        Root.Add(_viewport);

        Content = new VisualElement();
        Content.style.position = Position.Absolute;
        Content.style.left = 0f;
        Content.style.right = 0f;
        Content.style.top = 0f;
        // Content stacks vertically.
        Content.style.flexDirection = FlexDirection.Column;
        _viewport.Add(Content);

        _bar = new VisualElement();
        _bar.style.width = BarWidth;
        _bar.style.flexShrink = 0f;
        _bar.style.marginLeft = 4f;
        _bar.style.marginRight = 4f;
        _bar.style.marginTop = 6f;
        _bar.style.marginBottom = 6f;
        _bar.style.backgroundColor = UiKit.Track;
        UiKit.Radius(_bar, 4f);

        _thumb = new VisualElement();
        _thumb.style.position = Position.Absolute;
        _thumb.style.left = 0f;
        _thumb.style.right = 0f;
        _thumb.style.top = 0f;
        _thumb.style.height = MinThumb;
        _thumb.style.backgroundColor = UiKit.GoldDim;
        UiKit.Radius(_thumb, 4f);
        _thumb.RegisterCallback<PointerEnterEvent>(_ =>
            _thumb.style.backgroundColor = UiKit.Gold);
        _thumb.RegisterCallback<PointerLeaveEvent>(_ =>
            _thumb.style.backgroundColor = UiKit.GoldDim);
        _bar.Add(_thumb);
        Root.Add(_bar);

        // Re-clamp whenever the viewport or the content changes size.
        _viewport.RegisterCallback<GeometryChangedEvent>(_ => Clamp());
        Content.RegisterCallback<GeometryChangedEvent>(_ => Clamp());
        Root.RegisterCallback<WheelEvent>(e =>
        {
            // Each unit of wheel delta moves 20 px (60 / 3), so a delta of 3 scrolls 60 px.
            // Stopping propagation keeps an enclosing scroll area from scrolling as well.
            ScrollBy(e.delta.y * WheelStep / 3f);
            e.StopPropagation();
        });

        Drag();
    }

    private float ContentH => Content.layout.height;
    private float ViewH => _viewport.layout.height;
    /// <summary>
    /// Overflow height, for example content 500 and view 300 gives 200. It is 0 when the content
    /// fits or layout is not resolved yet (NaN), which pins the offset to the top.
    /// </summary>
    private float Max { get { float m = ContentH - ViewH; return (m > 0f && !float.IsNaN(m)) ? m : 0f; } }

    /// <summary>Scroll by a pixel delta; clamped.</summary>
    public void ScrollBy(float d)
    {
        _offset += d;
        Clamp();
    }

    /// <summary>Absolute scroll position (0 = top).</summary>
    public void ScrollTo(float y)
    {
        _offset = y;
        Clamp();
    }

    private void Clamp()
    {
        float max = Max;
        _offset = Mathf.Clamp(_offset, 0f, max);
        Content.style.top = -_offset;
        // The bar appears only with more than half a pixel of overflow. Before the bar has a
        // layout height, the thumb is left as it is until a later geometry change reruns this.
        bool need = max > 0.5f;
        _bar.style.display = need ? DisplayStyle.Flex : DisplayStyle.None;
        if (!need) return;
        float barH = _bar.layout.height;
        if (float.IsNaN(barH) || barH <= 0f) return;
        // The thumb size follows the visible fraction, with MinThumb as the floor. With bar 200,
        // view 300 and content 600 the thumb is 100 high. At an offset of 150 out of a max of 300,
        // its top is (200 - 100) * 0.5 = 50.
        float thumbH = Mathf.Max(MinThumb, barH * ViewH / Mathf.Max(1f, ContentH));
        _thumb.style.height = thumbH;
        _thumb.style.top = (barH - thumbH) * (max > 0f ? _offset / max : 0f);
    }

    private void Drag()
    {
        bool dragging = false;
        float startY = 0f;
        float startOffset = 0f;
        _thumb.RegisterCallback<PointerDownEvent>(e =>
        {
            // Only the primary button starts a drag. Pointer capture keeps move and up events on
            // the thumb after the pointer leaves it.
            if (e.button != 0) return;
            dragging = true;
            startY = e.position.y;
            startOffset = _offset;
            _thumb.CapturePointer(e.pointerId);
            e.StopPropagation();
        });
        _thumb.RegisterCallback<PointerMoveEvent>(e =>
        {
            if (!dragging) return;
            // The drag maps pointer travel across the free track room onto the whole scroll range,
            // measured from the offset at press time. For example, with room 100 and Max 300, a 10
            // px move scrolls 30 px. Nothing moves when the thumb nearly fills the bar.
            float room = _bar.layout.height - _thumb.layout.height;
            if (room > 1f)
                ScrollTo(startOffset + (e.position.y - startY) / room * Max);
        });
        _thumb.RegisterCallback<PointerUpEvent>(e =>
        {
            if (!dragging) return;
            dragging = false;
            _thumb.ReleasePointer(e.pointerId);
            UiLog.Verbose($"UiScroll '{_name}': dragged to {_offset:0} of {Max:0}");
        });
        // A click on the track jumps by most of a viewport height.
        _bar.RegisterCallback<PointerDownEvent>(e =>
        {
            // Presses that bubble up from the thumb, such as non-primary buttons, are ignored
            // here.
            if (e.target != _bar) return;
            ScrollBy(e.localPosition.y < _thumb.layout.y ? -ViewH * .9f : ViewH * .9f);
        });
    }
}
