/*
 * Builds a vertical scroller from plain elements: a clipping viewport holds absolutely positioned
 * content, and that content's top is set to minus one offset, next to a bar with a thumb. Wheel
 * turns, thumb drags and bar clicks all change that offset through ScrollBy or ScrollTo, and both
 * of these end in Clamp. Clamp also runs whenever the viewport or content changes geometry, which
 * keeps the offset within 0..Max and moves the thumb to match. Root carries the instance in
 * userData, so UiPad can find the scroller by walking up from any element.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>
    ///     A scrolling column: a clipping viewport with absolutely positioned content, its
    ///     own bar and thumb, wheel scrolling and thumb dragging. Put everything into
    ///     Content and add Root to the layout; the offset is clamped whenever the geometry
    ///     changes, and the bar hides while there is nothing to scroll.
    /// </summary>
    public sealed class UiScroll
    {
        /// <summary>
        ///     Bar geometry.
        /// </summary>
        private const float BarWidth = 8f;

        /// <summary>
        /// A wheel delta is multiplied by WheelStep / 3, so a delta of 3 scrolls 60 pixels.
        /// </summary>
        private const float WheelStep = 60f;
        /// <summary>
        /// The thumb's floor height, so it stays grabbable when the content is far taller than the
        /// view.
        /// </summary>
        private const float MinThumb = 28f;

        public readonly VisualElement Content;
        public readonly VisualElement Root;

        private readonly string _name;
        private readonly VisualElement _viewport;
        private readonly VisualElement _bar;
        private readonly VisualElement _thumb;
        /// <summary>
        /// Pixels scrolled down from the top of the content. Clamp holds it within 0..Max.
        /// </summary>
        private float _offset;

        public UiScroll(string name)
        {
            if (UiLog.On) UiLog.Verbose($"UiScroll.UiScroll(name={UiLog.Shown(name)})");
            _name = name;
            // UiPad.Scroll looks the scroller up by this name and userData when no UiScroll sits
            // above the target.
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
            // Absolute positioning lets the content take its children's height rather than the
            // viewport's, so ContentH can exceed ViewH while the viewport clips the overflow.
            Content.style.position = Position.Absolute;
            Content.style.left = 0;
            Content.style.right = 0;
            Content.style.top = 0;
            Content.style.flexDirection = FlexDirection.Column;
            _viewport.Add(Content);

            _bar = new VisualElement();
            _bar.style.width = new StyleLength(BarWidth);
            _bar.style.flexShrink = 0f;
            _bar.style.marginLeft = 4f;
            _bar.style.marginRight = 4f;
            _bar.style.marginTop = 6f;
            _bar.style.marginBottom = 6f;
            _bar.style.backgroundColor = UiKit.Track;
            UiKit.Radius(_bar, BarWidth / 2f);

            _thumb = new VisualElement();
            _thumb.style.position = Position.Absolute;
            _thumb.style.left = 0;
            _thumb.style.right = 0;
            _thumb.style.top = 0;
            _thumb.style.height = MinThumb;
            _thumb.style.backgroundColor = UiKit.GoldDim;
            UiKit.Radius(_thumb, BarWidth / 2f);
            _thumb.RegisterCallback<PointerEnterEvent>(e => _thumb.style.backgroundColor = UiKit.Gold);
            _thumb.RegisterCallback<PointerLeaveEvent>(e => _thumb.style.backgroundColor = UiKit.GoldDim);
            _bar.Add(_thumb);
            Root.Add(_bar);

            // Re-clamping on resize pulls the offset back when the content shrinks or the viewport
            // grows.
            _viewport.RegisterCallback<GeometryChangedEvent>(e => Clamp());
            Content.RegisterCallback<GeometryChangedEvent>(e => Clamp());

            Root.RegisterCallback<WheelEvent>(e =>
            {
                // Stopping the event keeps enclosing scrollers from also taking the same wheel
                // turn.
                ScrollBy(e.delta.y * WheelStep / 3f);
                e.StopPropagation();
            });

            Drag();
        }

        private float ContentH
        {
            get { return Content.layout.height; }
        }

        private float ViewH
        {
            get { return _viewport.layout.height; }
        }

        private float Max
        {
            get
            {
                float m = ContentH - ViewH;
                // The difference is NaN before the first layout and negative when the content
                // fits. Both cases give 0.
                return m > 0f && !float.IsNaN(m) ? m : 0f;
            }
        }

        public void ScrollBy(float d)
        {
            UiLog.Verbose("UiScroll.ScrollBy");
            _offset += d;
            Clamp();
        }

        public void ScrollTo(float y)
        {
            UiLog.Verbose("UiScroll.ScrollTo");
            _offset = y;
            Clamp();
        }

        /// <summary>
        ///     Bring an element into view, keeping a small margin to the viewport's edges.
        ///     Compares world bounds of the element and the viewport.
        /// </summary>
        public void Reveal(VisualElement element)
        {
            if (element == null) { if (UiLog.On) UiLog.Verbose($"UiScroll.Reveal: returns (line 75) - inputs (element={element})"); return; }
            Rect v = _viewport.worldBound;
            Rect t = element.worldBound;
            if (float.IsNaN(v.height) || float.IsNaN(t.height)) { if (UiLog.On) UiLog.Verbose($"UiScroll.Reveal: returns (line 78) - inputs (element={element})"); return; }
            const float Margin = 12f;
            // Example: viewport yMax 500 and element yMax 520 give ScrollBy(520 - 500 + 12), which
            // is 32. The else branch handles an element above the top edge in the same way.
            if (t.yMax > v.yMax - Margin) ScrollBy(t.yMax - v.yMax + Margin);
            else if (t.yMin < v.yMin + Margin) ScrollBy(t.yMin - v.yMin - Margin);
            if (UiLog.On) UiLog.Verbose("UiScroll '" + _name + "': revealed '" + element.name + "' (offset " + _offset.ToString("0") + " of " + Max.ToString("0") + ")");
        }

        private void Clamp()
        {
            if (UiLog.On) UiLog.Verbose("UiScroll.Clamp()");
            float max = Max;
            _offset = Mathf.Clamp(_offset, 0f, max);
            Content.style.top = -_offset;
            // Overflow below half a pixel counts as nothing to scroll, so rounding does not show
            // the bar.
            bool needs = max > 0.5f;
            _bar.style.display = needs ? DisplayStyle.Flex : DisplayStyle.None;
            if (!needs) { if (UiLog.On) UiLog.Verbose("UiScroll.Clamp: returns (line 93)"); return; }
            float barH = _bar.layout.height;
            // Before the bar has a layout, its height is NaN or 0, and the thumb keeps its last
            // size and place.
            if (float.IsNaN(barH) || barH <= 0f) { if (UiLog.On) UiLog.Verbose("UiScroll.Clamp: returns (line 95)"); return; }
            // Example: bar 200, view 200, content 800 give a thumb of 50. Content of 4000 gives
            // 10, which is raised to 28. Max(1, …) avoids dividing by zero.
            float th = Mathf.Max(MinThumb, barH * ViewH / Mathf.Max(1f, ContentH));
            _thumb.style.height = th;
            // The thumb's top moves over bar minus thumb in proportion to offset / max. Max is
            // above 0.5 here, so the division is defined.
            _thumb.style.top = (barH - th) * (_offset / max);
        }

        private void Drag()
        {
            // These locals are shared by the three pointer handlers through their closures and
            // hold one drag's starting point.
            bool dragging = false;
            float startY = 0f, startOffset = 0f;
            _thumb.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                dragging = true;
                startY = e.position.y;
                startOffset = _offset;
                // Capturing the pointer keeps move and up events coming when the pointer leaves
                // the thumb.
                _thumb.CapturePointer(e.pointerId);
                e.StopPropagation();
            });
            _thumb.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (dragging) DragTo(startOffset, startY, e.position.y);
            });
            _thumb.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!dragging) return;
                dragging = false;
                _thumb.ReleasePointer(e.pointerId);
                UiLog.Verbose("UiScroll '" + _name + "': dragged to " + _offset.ToString("0") + " of " + Max.ToString("0"));
            });
            _bar.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only clicks on the bar itself page the content, by 90% of the view height toward
                // the side that was clicked. Clicks on the thumb are ignored.
                if (e.target != _bar) return;
                ScrollBy(e.localPosition.y < _thumb.layout.y ? -ViewH * 0.9f : ViewH * 0.9f);
            });
        }

        /// <summary>
        ///     Thumb travel = bar height − thumb height, so dragging the thumb across its full
        ///     travel covers the full scroll range (<see cref="Max"/>).
        /// </summary>
        private void DragTo(float startOffset, float startY, float y)
        {
            if (UiLog.On) UiLog.Verbose($"UiScroll.DragTo(y={y})");
            // Example: bar 200 and thumb 50 give a travel of 150. With Max 600, a 75-pixel drag
            // adds 300 to the offset. Travel of 1 or less skips the move, which avoids a near-zero
            // divisor.
            float travel = _bar.layout.height - _thumb.layout.height;
            if (travel > 1f) ScrollTo(startOffset + (y - startY) / travel * Max);
        }
    }
}
