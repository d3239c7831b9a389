using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>
    /// The tabs of a window on all the lines they wrap to, in the space those
    /// lines take, and on one line at a time when that space is not enough.
    ///
    /// A pager arrow click or a wheel notch scrolls one line, the bar at the side
    /// shows where the visible part is, and the number between the arrows is the
    /// top line.
    /// </summary>
    internal sealed class TabRows
    {
        /// <summary>
        /// Tab tops within this many pixels of each other count as one line, so tabs of slightly
        /// different heights do not split a line.
        /// </summary>
        private const float RowTolerance = 6f;
        private const float BarW = 4f;
        private const float PagerW = 28f;
        private const float Gap = 6f;
        private const float Square = 26f;

        internal VisualElement Root { get; private set; }

        private readonly VisualElement _view = new VisualElement { name = "fensaro-tabrows-view" };
        private readonly VisualElement _content = new VisualElement { name = "fensaro-tabrows-content" };
        private readonly VisualElement _bar = new VisualElement { name = "fensaro-tabrows-bar" };
        private readonly VisualElement _thumb = new VisualElement { name = "fensaro-tabrows-thumb" };
        private readonly VisualElement _pager = new VisualElement { name = "fensaro-tabrows-pager" };
        /// <summary>
        /// Shows the top line as a 1-based number, so line index 0 reads "1".
        /// </summary>
        private readonly Label _number;
        private readonly List<VisualElement> _tabs = new List<VisualElement>();

        private int _top;
        private int _rows;
        /// <summary>
        /// -1 means no tab is selected, and the selected line is then never revealed.
        /// </summary>
        private int _selected = -1;
        /// <summary>
        /// Set when a selected tab is added and cleared by the first Reflow that can place it, so a
        /// reveal happens once per build and never again after wheel or arrow moves.
        /// </summary>
        private bool _revealPending;

        internal TabRows(string name)
        {
            Root = new VisualElement { name = name };
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.flexShrink = 0f;
            Root.style.alignItems = Align.FlexStart;

            _view.style.flexGrow = 1f;
            _view.style.flexShrink = 1f;
            _view.style.overflow = Overflow.Hidden;

            _content.style.flexDirection = FlexDirection.Row;
            _content.style.flexWrap = Wrap.Wrap;
            _content.style.alignItems = Align.FlexStart;
            _content.style.flexShrink = 0f;
            _view.Add(_content);

            _bar.style.width = BarW;
            _bar.style.marginLeft = Gap;
            _bar.style.marginTop = 2f;
            _bar.style.display = DisplayStyle.None;
            _bar.style.flexShrink = 0f;
            _bar.Radius(2f);
            _bar.style.backgroundColor = UiKit.Track;

            _thumb.style.position = Position.Absolute;
            _thumb.style.left = 0f;
            _thumb.style.right = 0f;
            _thumb.Radius(2f);
            _thumb.style.backgroundColor = UiKit.GoldDim;
            _bar.Add(_thumb);

            _pager.style.width = PagerW;
            _pager.style.marginLeft = Gap;
            _pager.style.alignItems = Align.Center;
            _pager.style.display = DisplayStyle.None;
            _pager.style.flexShrink = 0f;

            _number = UiKit.Label("1", 18f, UiKit.TextDim, false);
            _number.style.unityTextAlign = TextAnchor.MiddleCenter;

            _pager.Add(Arrow(-1));
            _pager.Add(_number);
            _pager.Add(Arrow(1));

            Root.Add(_view);
            Root.Add(_bar);
            Root.Add(_pager);

            // The flow renders on its first layout pass, so nothing has a position yet
            // when the tabs are added. Read them back once they have one, and again on
            // every resize of the strip.
            _content.RegisterCallback<GeometryChangedEvent>(_ => Reflow());
            // The wheel is caught on the whole strip, not just the view, so turning it over the
            // bar or the pager pages too.
            Root.RegisterCallback<WheelEvent>(OnWheel);
        }

        internal int Top { get { return _top; } }
        internal int Rows { get { return _rows; } }

        /// <summary>
        /// The top line and the row count are left as they are; the next layout pass recomputes
        /// both from the new tabs.
        /// </summary>
        internal void Clear()
        {
            _content.Clear();
            _tabs.Clear();
            _selected = -1;
        }

        /// <summary>
        /// When more than one tab is added as selected, the last of them wins.
        /// </summary>
        internal void Add(VisualElement tab, bool selected)
        {
            if (selected)
            {
                _selected = _tabs.Count;
                _revealPending = true;
            }
            _tabs.Add(tab);
            _content.Add(tab);
        }

        private void Reflow()
        {
            // A tab that has not been laid out yet reports NaN for its y, and is dropped here so
            // the count check below can catch it.
            var tops = _tabs.Select(t => t.layout.y).Where(y => !float.IsNaN(y)).ToList();
            if (tops.Count != _tabs.Count || tops.Count == 0)
            {
                // Laid out, but some tab has no position. Treat it as one line.
                SetRows(0);
                return;
            }

            float[] rowTops = TabPaging.RowTops(tops, RowTolerance);
            SetRows(rowTops.Length);

            // Only on the first layout after building: a tab that was clicked must stay
            // reachable there, and a wheel over the pager must not pull it back.
            if (_revealPending && _selected >= 0)
            {
                _revealPending = false;
                // Moves the top only as far as needed to bring the selected tab's line into view,
                // keeping the current top if that line is already visible.
                _top = TabPaging.Reveal(TabPaging.RowOf(tops, RowTolerance, _selected), _top, _rows);
            }
            // Clamped on every pass, because a resize can lower the row count below the current
            // top.
            _top = TabPaging.Clamp(_top, _rows);

            bool show = TabPaging.Needed(_rows);
            // -1 is a placeholder that ShowPaging ignores when paging is off.
            float viewHeight = show ? TabPaging.ViewHeight(rowTops, _content.layout.height, _top) : -1f;

            // Shifts the wrapped content up so the top line sits at the top of the view, while the
            // view's hidden overflow crops the lines above it.
            _content.style.translate = new StyleTranslate(new Translate(0f, -TabPaging.Offset(rowTops, _top)));
            ShowPaging(show, viewHeight);
        }

        /// <summary>Single line: no content height to bind, nothing to scroll, nothing to page.</summary>
        private void SetRows(int rows)
        {
            // When paging is still needed, the caller recomputes the top and the view height after
            // this.
            _rows = rows;
            if (!TabPaging.Needed(rows))
            {
                ShowPaging(false, -1f);
            }
        }

        private void ShowPaging(bool on, float viewHeight)
        {
            // With paging off the view goes back to auto height, so every wrapped line shows.
            _view.style.height = on ? new StyleLength(viewHeight) : new StyleLength(StyleKeyword.Auto);
            _bar.style.display = _pager.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (!on)
            {
                // Hiding the pager also resets the top to the first line, so a later return of
                // paging starts there.
                _top = 0;
                return;
            }

            // 4 px less than the view, matching the bar's 2 px top margin at each end. For
            // example, a 60 px view gives a 56 px bar.
            _bar.style.height = viewHeight - 4f;
            // ThumbStart and ThumbLength are fractions of the bar, so 100 times each gives a
            // percent.
            _thumb.style.top = Length.Percent(100f * TabPaging.ThumbStart(_rows, _top));
            _thumb.style.height = Length.Percent(100f * TabPaging.ThumbLength(_rows));
            _number.text = (_top + 1).ToString();
        }

        /// <summary>
        /// Called with -1 or +1 by the arrows and the wheel; the top stays within the row range.
        /// </summary>
        private void Move(int delta)
        {
            int moved = TabPaging.Step(_top, delta, _rows);
            if (moved == _top)
            {
                return; // already on the first or last row
            }
            _top = moved;
            // Reflow redraws the translate, the thumb and the number for the new top.
            Reflow();
            UiLog.Verbose("TabRows: top line " + _top + " of " + _rows);
        }

        private void OnWheel(WheelEvent e)
        {
            if (!TabPaging.Needed(_rows))
            {
                return;
            }
            // Only the sign of the delta counts, so one event moves exactly one line whatever its
            // size.
            Move(e.delta.y > 0f ? 1 : -1);
            e.StopPropagation(); // the window under the rows must not scroll as well
        }

        private static void DrawTriangle(MeshGenerationContext ctx, Rect r, bool up)
        {
            // Before the first layout the rect can be empty; drawing then would place the triangle
            // at a wrong centre.
            if (r.width < 1f || r.height < 1f)
            {
                return;
            }
            // The triangle is 12 by 8 px, centred in the element's content rect.
            float w = 12f;
            float h = 8f;
            float cx = r.width * 0.5f;
            float cy = r.height * 0.5f;
            var p = ctx.painter2D;
            p.fillColor = UiKit.Gold;
            p.BeginPath();
            if (up)
            {
                p.MoveTo(new Vector2(cx - w / 2f, cy + h / 2f));
                p.LineTo(new Vector2(cx + w / 2f, cy + h / 2f));
                p.LineTo(new Vector2(cx, cy - h / 2f));
            }
            else
            {
                p.MoveTo(new Vector2(cx - w / 2f, cy - h / 2f));
                p.LineTo(new Vector2(cx + w / 2f, cy - h / 2f));
                p.LineTo(new Vector2(cx, cy + h / 2f));
            }
            p.ClosePath();
            p.Fill();
        }

        private VisualElement Arrow(int delta)
        {
            // A negative delta steps toward the first line and draws an up arrow.
            var b = new Button(() => Move(delta));
            b.style.fontSize = 18f;
            b.style.color = UiKit.Gold;
            b.style.backgroundColor = Color.clear;
            b.style.flexShrink = 0f;
            b.style.marginLeft = 0f;
            b.style.marginRight = 0f;
            b.style.marginTop = 0f;
            b.style.marginBottom = 0f;
            b.style.width = Square;
            b.style.height = Square;
            b.style.justifyContent = Justify.Center;
            b.style.alignItems = Align.Center;

            // The tick is a drawn triangle rather than a font glyph, so it sits centred
            // inside its box.
            var tri = new VisualElement { pickingMode = PickingMode.Ignore };
            tri.style.position = Position.Absolute;
            tri.style.left = 0f;
            tri.style.right = 0f;
            tri.style.top = 0f;
            tri.style.bottom = 0f;
            tri.generateVisualContent += ctx => DrawTriangle(ctx, tri.contentRect, delta < 0);
            b.Add(tri);

            b.Pad(0f, 0f);
            b.Radius(4f);
            b.Borders(1f, UiKit.Border);
            b.RegisterCallback<PointerEnterEvent>(_ =>
            {
                b.Borders(1f, UiKit.TabColor);
                b.style.backgroundColor = UiKit.PanelHover;
            });
            b.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                b.Borders(1f, UiKit.Border);
                b.style.backgroundColor = Color.clear;
            });
            return b;
        }
    }
}
