using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui {
  // Keeps a wrapping tab strip inside the panel width: when the tabs need more than one
  // line, trailing line(s) hide under a clipped viewport and a pager appears beside it
  // ([<] number [>]) to page through the lines. The number is the top (first shown)
  // line, 1-based out of Rows. Buttons are the row height so it aligns with the tabs.
  internal sealed class TabRows {
    /// <summary>
    /// Tabs whose tops differ by up to 6 px count as one row. Layout gives fractional positions, so
    /// requiring exact equality would split one row into several.
    /// </summary>
    private const float RowTolerance = 6f; // px - tabs are fractional; exact equality splits one row
    private const float BarW = 4f;
    private const float PagerW = 28f;
    private const float Gap = 6f; // just enough room between the bar/pager and the tabs
    private const float Square = 26f; // ▲ and ▼ each get their own square cell

    private readonly VisualElement _bar = new VisualElement { name = "fensaro-tabrows-bar" };
    private readonly VisualElement _content = new VisualElement { name = "fensaro-tabrows-content" };
    private readonly Label _number;
    private readonly VisualElement _pager = new VisualElement { name = "fensaro-tabrows-pager" };
    private readonly List<VisualElement> _tabs = new List<VisualElement>();
    private readonly VisualElement _thumb = new VisualElement { name = "fensaro-tabrows-thumb" };
    private readonly VisualElement _view = new VisualElement { name = "fensaro-tabrows-view" };

    /// <summary>
    /// -1 means no tab is selected. Reflow only reveals a row when this is 0 or more.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Set by Add when a tab is selected and cleared by the next Reflow that can lay the tabs out.
    /// The selected tab's line is brought into view once, and the pager is never overridden
    /// afterwards.
    /// </summary>
    private bool _revealPending;

    internal TabRows(string name) {
      Root = new VisualElement { name = name };
      Root.style.flexDirection = FlexDirection.Row;
      Root.style.flexShrink = 0f;
      Root.style.alignItems = Align.FlexStart;
      // The view is the tab block, wrapped - so its height is its whole height.
      _view.style.flexGrow = 1f;
      _view.style.flexShrink = 1f;
      _view.style.overflow = Overflow.Hidden;
      _content.style.flexDirection = FlexDirection.Row;
      _content.style.flexWrap = Wrap.Wrap;
      _content.style.alignItems = Align.FlexStart;
      // Without shrink 0 the clipped view would squeeze the content to its own height. The hidden
      // lines would then not keep their rows under the clip.
      _content.style.flexShrink = 0f;
      _view.Add(_content);
      // The scrollbar goes beside the tabs, sized to the tab block: with one row of tabs it
      // is not displayed at all (the line is not drawn and it takes no room).
      _bar.style.width = BarW;
      _bar.style.marginLeft = Gap;
      _bar.style.marginTop = 2f;
      _bar.style.display = DisplayStyle.None;
      _bar.style.flexShrink = 0f;
      UiKit.Radius(_bar, 2f);
      _bar.style.backgroundColor = UiKit.Track;
      _thumb.style.position = Position.Absolute;
      _thumb.style.left = 0f;
      _thumb.style.right = 0f;
      UiKit.Radius(_thumb, 2f);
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
      // Reflow only changes the view's height and the content's translate, neither of which alters
      // the content's own rect.
      _content.RegisterCallback<GeometryChangedEvent>(_ => Reflow());
      Root.RegisterCallback<WheelEvent>(OnWheel);
    }

    internal VisualElement Root { get; }

    internal int Top { get; private set; }

    internal int Rows { get; private set; }

    /// <summary>
    /// Top and a pending reveal are kept. The next Reflow clamps Top for whatever rows the new tabs
    /// make.
    /// </summary>
    internal void Clear() {
      _content.Clear();
      _tabs.Clear();
      _selected = -1;
    }

    internal void Add(VisualElement tab, bool selected) {
      if (selected) {
        // The index is taken before the tab is appended, so it is this tab's position in _tabs. If
        // several tabs are added as selected, the last one wins.
        _selected = _tabs.Count;
        _revealPending = true;
      }
      _tabs.Add(tab);
      _content.Add(tab);
    }

    // The rows come from the tabs' own layout rects: translate is a paint transform and
    // does not move what GeometryChanged reports, so no feedback loop is possible.
    private void Reflow() {
      // A tab that has not been laid out yet reports NaN.
      var tops = _tabs.Select(t => t.layout.y).Where(y => !float.IsNaN(y)).ToList();
      // No tabs, or any tab without a rect, gives 0 rows, which hides the pager and the bar.
      if (tops.Count != _tabs.Count || tops.Count == 0) { // not laid out yet - leave it be
        SetRows(0);
        return;
      }
      float[] rows = TabPaging.RowTops(tops, RowTolerance);
      SetRows(rows.Length);
      // A switch changes which line the tab is on; show it. After that the pager is free
      // to be used independently.
      if (_revealPending && _selected >= 0) {
        _revealPending = false;
        Top = TabPaging.Reveal(TabPaging.RowOf(tops, RowTolerance, _selected), Top, Rows);
      }
      // Runs after a reveal and after Move too, so Top is always fitted to the current row count.
      Top = TabPaging.Clamp(Top, Rows);
      bool needed = TabPaging.Needed(Rows);
      // -1 is never used as a height: ShowPaging sets Auto when paging is off.
      float h = needed ? TabPaging.ViewHeight(rows, _content.layout.height, Top) : -1f;
      _content.style.translate = new Translate(0, -TabPaging.Offset(rows, Top));
      ShowPaging(needed, h);
    }

    private void SetRows(int rows) {
      Rows = rows;
      if (!TabPaging.Needed(rows)) ShowPaging(false, -1f);
    }

    // While paging, the viewport gets the height worked out for the shown rows, so the
    // hidden lines stay under the clip.
    private void ShowPaging(bool on, float viewHeight) {
      _view.style.height = on ? viewHeight : new StyleLength(StyleKeyword.Auto);
      _bar.style.display = _pager.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
      // Turning paging off puts Top back at 0. The strip then starts again at the first line the
      // next time it needs paging.
      if (!on) { Top = 0; return; }
      // The bar's 2 px top margin plus this 4 px shortfall keep it inside the view. For example, a
      // 60 px view gives a 56 px bar.
      _bar.style.height = viewHeight - 4f;
      // ThumbStart and ThumbLength are fractions of the bar, hence the scaling by 100 for
      // percentages.
      _thumb.style.top = Length.Percent(100f * TabPaging.ThumbStart(Rows, Top));
      _thumb.style.height = Length.Percent(100f * TabPaging.ThumbLength(Rows));
      // Top is 0-based; the number shown is 1-based.
      _number.text = (Top + 1).ToString();
    }

    private void Move(int delta) {
      int next = TabPaging.Step(Top, delta, Rows);
      // When Step leaves Top unchanged, there is no reflow and no log.
      if (next == Top) return;
      Top = next;
      // Changing Top alone produces no GeometryChanged, so the layout is redone here.
      Reflow();
      UiLog.Verbose("TabRows: top line " + Top + " of " + Rows);
    }

    private void OnWheel(WheelEvent e) {
      // With a single line the wheel event is left alone and propagates to the parents.
      if (!TabPaging.Needed(Rows)) return;
      // Wheel down (positive y) moves to a later line. The event is stopped so it does not also
      // scroll an enclosing view.
      Move(e.delta.y > 0f ? 1 : -1);
      e.StopPropagation();
    }

    // A solid triangle in the menu's gold.
    private static void DrawTriangle(MeshGenerationContext ctx, Rect r, bool up) {
      // Before layout the rect is empty, and nothing is drawn.
      if (r.width < 1f || r.height < 1f) return;
      // A 12×8 px triangle centred in the element, in its local coordinates.
      float w = 12f, h = 8f, cx = r.width * 0.5f, cy = r.height * 0.5f;
      var p = ctx.painter2D;
      p.fillColor = UiKit.Gold;
      p.BeginPath();
      if (up) {
        p.MoveTo(new Vector2(cx - w * 0.5f, cy + h * 0.5f));
        p.LineTo(new Vector2(cx + w * 0.5f, cy + h * 0.5f));
        p.LineTo(new Vector2(cx, cy - h * 0.5f));
      } else {
        p.MoveTo(new Vector2(cx - w * 0.5f, cy - h * 0.5f));
        p.LineTo(new Vector2(cx + w * 0.5f, cy - h * 0.5f));
        p.LineTo(new Vector2(cx, cy + h * 0.5f));
      }
      p.ClosePath();
      p.Fill();
    }

    // A square navigation button. ▲/▼ are drawn as vector triangles, not font glyphs.
    private VisualElement Arrow(int delta) {
      var b = new Button(() => Move(delta));
      b.style.fontSize = 18f;
      b.style.color = UiKit.Gold;
      b.style.backgroundColor = Color.clear;
      b.style.flexShrink = 0f;
      b.style.marginLeft = b.style.marginRight = b.style.marginTop = b.style.marginBottom = 0f;
      b.style.width = Square;
      b.style.height = Square;
      b.style.justifyContent = Justify.Center;
      b.style.alignItems = Align.Center;
      // The drawing is its own full-size child with no picking, so it never takes the
      // button's hover.
      var tri = new VisualElement { pickingMode = PickingMode.Ignore };
      tri.style.position = Position.Absolute;
      tri.style.left = tri.style.right = tri.style.top = tri.style.bottom = 0f;
      // delta < 0 draws the up triangle, so the first button (added with -1) moves to the previous
      // line.
      tri.generateVisualContent += ctx => DrawTriangle(ctx, tri.contentRect, delta < 0);
      b.Add(tri);
      UiKit.Pad(b, 0f, 0f);
      UiKit.Radius(b, 4f);
      UiKit.Borders(b, 1f, UiKit.Border);
      b.RegisterCallback<PointerEnterEvent>(e => {
        UiKit.Borders(b, 1f, UiKit.TabColor);
        b.style.backgroundColor = UiKit.PanelHover;
      });
      b.RegisterCallback<PointerLeaveEvent>(e => {
        UiKit.Borders(b, 1f, UiKit.Border);
        b.style.backgroundColor = Color.clear;
      });
      return b;
    }
  }
}
