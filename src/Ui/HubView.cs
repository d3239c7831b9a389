using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    // Core's one tabbed window, drawn from a HubModel. Core hosts many independent mods, so the window
    // has two rows: one tab per mod on top, and, under a rule, that mod's own tabs with its page
    // below. Every model change redraws both rows; the page is rebuilt only when the shown mod or tab
    // changes. The owner disposes the view, which drops its model subscription.
    //
    // The page is whatever the page callback builds for the chosen mod and tab. It may return null;
    // the window then shows an empty-page note instead.
    internal sealed class HubView : IDisposable
    {
        private const float UnderW = 3f;            // tab underline width
        private const float TabEdge = 6f;           // tab bar's side inset (margin-left/right)
        private const float HaloPad = 2f;
        private const float BorderW = 2f;
        private const float PadH = 14f;
        private const float TextX = 24f;

        private static readonly Color NameGold = new Color32(243, 173, 84, 255);
        private static readonly Color SelectedFill = new Color32(15, 44, 94, 255);
        private readonly UiScroll _body;

        private readonly HubModel _model;
        private readonly Action _onChanged;
        private readonly Func<string, string, VisualElement> _page;
        private readonly TabRows _row1;
        private readonly TabRows _row2;
        private readonly Func<string, string> _text;

        private bool _built;
        private string _shownMod;
        private string _shownTab;

        internal HubView(HubModel model,
                         Func<string, string> text,
                         Func<string, string, VisualElement> page,
                         Action onClose)
        {
            _model = model;
            _text = text;
            _page = page;
            // UiKit.Window hands back the scroll body through the out parameter.
            Root = UiKit.Window(text("fenriro_hub_title"), "", onClose, out _body);
            Widen();
            // The hub's own header: an opaque panel, a gold title and a slim bar.
            Root.style.backgroundColor = new Color(UiKit.Panel.r, UiKit.Panel.g, UiKit.Panel.b, 1f);
            VisualElement header = Root[0];
            Label title = header.Q<Label>();
            if (title != null) title.style.color = NameGold;
            header.style.paddingTop = 6f;
            header.style.paddingBottom = 6f;
            header.style.paddingLeft = TextX;
            // The header text and the page content share one left edge.
            _body.Content.style.paddingLeft = TextX;

            // The two tab rows sit between the header and the body.
            VisualElement tabs = new VisualElement { name = "fensaro-hub-rows" };
            tabs.style.flexShrink = 0f;
            tabs.style.marginLeft = TabEdge;
            tabs.style.marginRight = TabEdge;
            tabs.style.marginTop = 8f;

            // Row one -- one tab per mod.
            _row1 = new TabRows("fensaro-hub-row1");
            _row2 = new TabRows("fensaro-hub-row2");
            tabs.Add(_row1.Root);
            tabs.Add(Rule("fensaro-hub-line"));
            // Row two -- the chosen mod's own tabs.
            tabs.Add(_row2.Root);
            tabs.Add(Rule("fensaro-hub-page-line"));
            Root.Insert(1, tabs);

            // The delegate is kept so that Dispose unsubscribes the same handler.
            _onChanged = Rebuild;
            _model.Changed += _onChanged;
            // The first Rebuild always builds a page, because _built is still false.
            Rebuild();
            UiLog.Verbose("HubView: built, " + _model.ModCount + " mod(s), selected "
                + _model.SelectedMod + " / " + _model.SelectedTab);
        }

        // The window root, which the owner shows and hides.
        internal VisualElement Root { get; }

        public void Dispose()
        {
            _model.Changed -= _onChanged;
            UiLog.Verbose("HubView: disposed");
        }

        // Distance of the window's right side from the screen edge: 5% of the screen width less
        // ShiftRight, never below zero.
        internal static float RightOffset(float screenWidth)
        {
            // Example: a 1920 px screen gives 96 − 76 = 20 px. Any screen narrower than 1520 px
            // clamps the offset to 0.
            float offset = screenWidth * 0.05f - ShiftRight;
            return offset > 0f ? offset : 0f;
        }

        // How far the window is moved toward the right screen edge, and the cap on its width.
        internal const float ShiftRight = 76f;
        internal const float WindowMaxPercent = 69f;

        // Font scale for the hub's page text, a step below the kit sizes.
        internal const float PageFontScale = 0.65f;

        private void Widen()
        {
            float screen = UiKit.Root != null ? UiKit.Root.resolvedStyle.width : float.NaN;
            // Before layout the root width reads NaN. A width under 100 px is also treated as
            // unresolved, and Screen.width is used instead.
            if (float.IsNaN(screen) || screen < 100f) screen = Screen.width;
            Root.style.width = WindowWidth;
            Root.style.maxWidth = Length.Percent(WindowMaxPercent);
            Root.style.right = RightOffset(screen);
            UiLog.Verbose("HubView: window " + WindowWidth.ToString("0") + " px wide (15% more), "
                + "right side " + RightOffset(screen).ToString("0") + " px from the screen edge "
                + "(screen " + screen.ToString("0") + " px)");
        }

        // Repaint the page in place for the shown mod and tab.
        internal void Refresh()
        {
            // Before the first Rebuild there is no shown page to repaint.
            if (!_built) return;
            ShowPage(_shownMod, _shownTab);
            UiLog.Verbose("HubView: page refreshed");
        }

        private static VisualElement Rule(string name)
        {
            return new VisualElement { name = name, style =
            {
                height = 2f, backgroundColor = UiKit.Gold, marginTop = 2f, marginBottom = 6f,
                flexShrink = 0f
            } };
        }

        private void Rebuild()
        {
            string mod = _model.SelectedMod;
            string tab = _model.SelectedTab;
            // Both rows are recreated on every Changed, so captions and selection styling never go
            // stale. Only the page is spared.
            _row1.Clear();
            foreach (string guid in _model.ModGuids())
            {
                // Per-iteration copy captured by the click handler.
                string keep = guid;
                _row1.Add(Tab(_model.ModTitle(keep), keep == mod, 24,
                    () => { _model.SelectMod(keep); }), keep == mod);
            }
            _row2.Clear();
            if (mod != null)
                foreach (string id in _model.TabIds(mod))
                {
                    string keep = id;
                    _row2.Add(Tab(_model.TabTitle(mod, keep), keep == tab, 21,
                        () => { _model.SelectTab(keep); }), keep == tab);
                }

            // With the selection unchanged the page object is kept, so it keeps its scroll
            // position and any state it holds.
            if (_built && mod == _shownMod && tab == _shownTab)
            {
                UiLog.Verbose("HubView: rows redrawn, page stays " + mod + " / " + tab);
                return;
            }
            _built = true;
            _shownMod = mod;
            _shownTab = tab;
            ShowPage(mod, tab);
        }

        // A dim line above the page: which mod and page the window is showing.
        private static Label PageLine(string text)
        {
            Label line = UiControls.Note(text);
            line.style.fontSize = 11.7f;
            line.style.marginTop = 0f;
            line.style.marginBottom = 2f;
            return line;
        }

        private void ShowPage(string mod, string tab)
        {
            VisualElement page = _body.Content;
            page.Clear();
            // With no mod the page callback is not called, and the window shows the hub-empty
            // note.
            VisualElement content = mod == null ? null : _page(mod, tab);
            if (mod != null)
                page.Add(PageLine(string.Format(_text("fenriro_hub_page_of"), _model.ModTitle(mod),
                    _model.TabTitle(mod, tab))));
            if (content != null)
                page.Add(content);
            else
                page.Add(UiControls.Note(_text(mod == null
                    ? "fenriro_hub_empty" : "fenriro_hub_page_empty")));
            // Each page opens at the top.
            _body.ScrollTo(0f);
            UiLog.Verbose("HubView: page " + (mod ?? "(no mod)") + " / " + (tab ?? "-")
                + (content != null ? " built" : " empty"));
        }

        // A tab button that may shrink to its row's width, its caption clipped with an ellipsis.
        private static VisualElement Tab(string title, bool selected, int size, Action pick)
        {
            Button tab = new Button(pick) { text = title };
            UiPad.Mark(tab, pick, null, () => "Tab '" + title + "'" + (selected ? " (selected)" : ""));
            tab.style.fontSize = size;
            tab.style.color = NameGold;
            tab.style.flexShrink = 1f;
            // A zero minimum width lets the button shrink below its text so the ellipsis can show.
            // The 100% cap keeps a long caption inside the row.
            tab.style.minWidth = 0f;
            tab.style.maxWidth = Length.Percent(100f);
            tab.style.overflow = Overflow.Hidden;
            tab.style.textOverflow = TextOverflow.Ellipsis;
            tab.style.whiteSpace = WhiteSpace.NoWrap;
            tab.style.marginLeft = 0f;
            tab.style.marginRight = TabEdge;
            tab.style.marginTop = 3f;
            tab.style.marginBottom = 3f;
            // No boxed tabs: the selected tab gets a fill, the others none.
            tab.style.backgroundColor = selected ? SelectedFill : Color.clear;
            UiKit.Pad(tab, 6f, PadH);
            // Square corners.
            UiKit.Radius(tab, 0f);
            // No box outline; only the bottom edge is drawn.
            UiKit.Borders(tab, 0f, Color.clear);
            // Underline: shown on the selected tab, and on the others while hovered.
            tab.style.borderBottomWidth = UnderW;
            tab.style.borderBottomColor = selected ? UiKit.TabColor : Color.clear;
            // These hover handlers are never swapped when the selection changes. Rebuild recreates
            // every button, so each one's selected state is fixed for its lifetime.
            if (!selected)
            {
                tab.RegisterCallback<PointerEnterEvent>(e =>
                    { tab.style.borderBottomColor = UiKit.TabColor; });
                tab.RegisterCallback<PointerLeaveEvent>(e =>
                    { tab.style.borderBottomColor = Color.clear; });
            }
            return tab;
        }

        internal const float WindowWidth = 874f;
    }
}
