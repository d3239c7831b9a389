using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    // The FenriRo window. Two grids: mods on the top row, the open mod's tabs on the
    // second. The body is the open tab's page, or one line saying the mod has none yet.
    internal sealed class HubView : IDisposable
    {
        internal const float WindowWidth = 874f;

        // Subtracted from 5% of the screen width to get the window's right offset.
        internal const float ShiftRight = 76f;

        // Upper bound of the window's width, as a percentage of its parent.
        internal const float WindowMaxPercent = 69f;

        internal const float PageFontScale = 0.65f;

        private const float UnderW = 3f;   // Thickness of the line under the selected tab.
        private const float TabEdge = 6f;  // Vertical padding of a tab.
        /// <summary>
        /// Reserved halo padding; not read in the code shown.
        /// </summary>
        private const float HaloPad = 2f;
        private const float BorderW = 2f;
        private const float PadH = 14f;
        private const float TextX = 24f;   // Where every line begins in the header and the body.

        private static readonly Color NameGold = new Color32(243, 173, 84, 255);
        private static readonly Color SelectedFill = new Color32(15, 44, 94, 255);

        private readonly HubModel _model;
        private readonly Func<string, string> _text;
        private readonly Func<string, string, VisualElement> _page;
        private readonly UiScroll _body;

        // The mod row and the tab row.
        private readonly TabRows _row1;
        private readonly TabRows _row2;

        private readonly Action _onChanged;

        private string _shownMod;
        private string _shownTab;
        private bool _built;

        // The window itself, handed to whoever hosts it.
        internal VisualElement Root { get; private set; }

        internal HubView(
            HubModel model,
            Func<string, string> text,
            Func<string, string, VisualElement> page,
            Action onClose)
        {
            _model = model;
            _text = text;
            _page = page;

            // The window creates the scroll body and hands it back through _body, which every page
            // is drawn into.
            Root = UiKit.Window(text("fenriro_hub_title"), "", onClose, out _body);
            Widen();

            // Opaque rather than the panel's translucent tone, so what is behind the window
            // does not print through.
            Root.style.backgroundColor = new StyleColor(new Color(UiKit.Panel.r, UiKit.Panel.g, UiKit.Panel.b, 1f));

            // Assumes the window's first child is its header; the rows strip goes in at index 1
            // below it.
            VisualElement head = Root[0];
            Label headLabel = head.Q<Label>();
            if (headLabel != null) headLabel.style.color = NameGold;

            // Only this window's own header: a tighter inset than the default.
            head.style.paddingTop = 6f;
            head.style.paddingBottom = 6f;
            head.style.paddingLeft = TextX;

            _body.Content.style.paddingLeft = TextX;

            // A strip wrapping the two rows and their rules.
            VisualElement strip = new VisualElement { name = "fensaro-hub-rows" };
            strip.style.flexShrink = 0f;
            strip.style.marginLeft = 6f;
            strip.style.marginRight = 6f;
            strip.style.marginTop = 8f;

            _row1 = new TabRows("fensaro-hub-row1");
            _row2 = new TabRows("fensaro-hub-row2");
            strip.Add(_row1.Root);
            strip.Add(Rule("fensaro-hub-line"));
            strip.Add(_row2.Root);
            strip.Add(Rule("fensaro-hub-page-line"));

            // Into the window's stack right after the header and before the body.
            Root.Insert(1, strip);

            // Bind the handler to a field so Dispose can unsubscribe it exactly once.
            _onChanged = Rebuild;
            // Subscribed before the first Rebuild so later registrations redraw the rows. Dispose
            // removes the same delegate.
            _model.Changed += _onChanged;
            Rebuild();

            UiLog.Verbose("HubView: built, " + _model.ModCount + " mod(s), "
                + "selected " + _model.SelectedMod + " / " + _model.SelectedTab);
        }

        // Distance of the window's right edge from the screen edge: 5% of the screen width
        // less ShiftRight, clamped at zero so a narrow screen is not pushed off it.
        internal static float RightOffset(float screenWidth)
        {
            // Example: a 1920 px screen gives 96 − 76 = 20 px; screens under 1520 px clamp to 0.
            float v = screenWidth * 0.05f - ShiftRight;
            return v > 0f ? v : 0f;
        }

        // Sizes and places the window. The frame width is read from UiKit.Root when it has
        // been laid out, and falls back to Screen.width otherwise.
        private void Widen()
        {
            float frame = UiKit.Root != null ? UiKit.Root.resolvedStyle.width : float.NaN;
            // Before layout the width reads as NaN, and under 100 px it is treated as not laid out
            // yet; the screen width stands in for both.
            if (float.IsNaN(frame) || frame < 100f) frame = Screen.width;

            Root.style.width = WindowWidth;
            Root.style.maxWidth = UnityEngine.UIElements.Length.Percent(WindowMaxPercent);
            Root.style.right = RightOffset(frame);

            UiLog.Verbose("HubView: window " + WindowWidth.ToString("0") + " px wide (15% more), "
                + "right side " + RightOffset(frame).ToString("0") + " px from the screen edge "
                + "(screen " + frame.ToString("0") + " px)");
        }

        // Refreshes whatever page is open without touching the grid or the selection.
        // A no-op until the first selection has been shown.
        internal void Refresh()
        {
            // Before the first Rebuild there is no shown pair, so there is nothing to redraw.
            if (!_built) return;
            ShowPage(_shownMod, _shownTab);
            UiLog.Verbose("HubView: page refreshed");
        }

        public void Dispose()
        {
            _model.Changed -= _onChanged;
            UiLog.Verbose("HubView: disposed");
        }

        // The thin gold line under each grid.
        private static VisualElement Rule(string name)
        {
            return new VisualElement
            {
                name = name,
                style =
                {
                    height = 2f,
                    backgroundColor = UiKit.Gold,
                    marginTop = 2f,
                    marginBottom = 6f,
                    flexShrink = 0f,
                }
            };
        }

        private void Rebuild()
        {
            string mod = _model.SelectedMod;
            string tab = _model.SelectedTab;

            // Both rows are redrawn from the model on every change. Nothing is patched in place.
            _row1.Clear();
            foreach (string guid in _model.ModGuids())
            {
                // Each button's click handler captures its own GUID.
                string g = guid;   // Closures capture per-iteration, but this keeps it obvious.
                // Size 24 for mods and 21 for tabs makes the top row larger than the tab row.
                _row1.Add(Tab(_model.ModTitle(g), g == mod, 24, false, () => _model.SelectMod(g)), g == mod);
            }

            _row2.Clear();
            if (mod != null)
            {
                foreach (string id in _model.TabIds(mod))
                {
                    string tabId = id;
                    _row2.Add(Tab(_model.TabTitle(mod, tabId), tabId == tab, 21, true,
                        () => _model.SelectTab(tabId)), tabId == tab);
                }
            }

            // Only the grids were redrawn. A move that keeps the same page open, which is
            // what a tab click on the mod you are already on amounts to, leaves it alone.
            if (_built && mod == _shownMod && tab == _shownTab)
            {
                UiLog.Verbose("HubView: rows redrawn, page stays " + mod + " / " + tab);
                return;
            }

            // Set before ShowPage so Refresh works from now on, including with a null mod showing
            // the empty note.
            _built = true;
            _shownMod = mod;
            _shownTab = tab;
            ShowPage(mod, tab);
        }

        // The page's line over its body: a note at a smaller size, flush with the body's top.
        private static Label PageLine(string text)
        {
            Label l = UiControls.Note(text);
            l.style.fontSize = 11.7f;
            l.style.marginTop = 0f;
            l.style.marginBottom = 2f;
            return l;
        }

        private void ShowPage(string mod, string tab)
        {
            VisualElement body = _body.Content;
            body.Clear();

            // The page is built first, so the heading line and the fallback note both depend on
            // whether a page came back.
            VisualElement page = mod == null ? null : _page(mod, tab);

            // A line above the page saying whose page this is.
            if (mod != null)
                body.Add(PageLine(string.Format(_text("fenriro_hub_page_of"), _model.ModTitle(mod), _model.TabTitle(mod, tab))));

            // A null page shows one note: no mod at all, or a mod whose tab has nothing to show.
            body.Add(page != null ? page : UiControls.Note(_text(mod == null ? "fenriro_hub_empty" : "fenriro_hub_page_empty")));

            // Top of the new page, not wherever the last one had been scrolled to.
            _body.ScrollTo(0f);

            UiLog.Verbose("HubView: page " + (mod ?? "(no mod)") + " / " + (tab ?? "-") + (page != null ? " built" : " empty"));
        }

        // A tab: text over a flat fill, with the underline under it when it is the selected one.
        // A Button rather than a bare Label, so the whole padded box takes the click instead of
        // only the glyphs.
        private static VisualElement Tab(string title, bool selected, int size, bool boxed, Action pick)
        {
            Button b = new Button(pick) { text = title };
            b.style.fontSize = size;
            b.style.color = NameGold;

            // A tab may shrink below its text; what does not fit is cut off with an ellipsis.
            b.style.flexShrink = 1f;
            // With a zero minimum width the button can shrink below its text, so the ellipsis can
            // appear.
            b.style.minWidth = 0f;
            b.style.maxWidth = UnityEngine.UIElements.Length.Percent(100f);
            b.style.overflow = Overflow.Hidden;
            b.style.textOverflow = TextOverflow.Ellipsis;
            b.style.whiteSpace = WhiteSpace.NoWrap;
            b.style.marginLeft = 0f;
            b.style.marginRight = 6f;
            b.style.marginTop = 3f;
            b.style.marginBottom = 3f;
            b.style.backgroundColor = selected ? SelectedFill : Color.clear;

            UiKit.Pad(b, TabEdge, PadH);
            UiKit.Radius(b, 0f);
            // No frame of its own.
            UiKit.Borders(b, 0f, Color.clear);

            // Every tab reserves the underline, so selecting one does not change its size.
            b.style.borderBottomWidth = UnderW;
            b.style.borderBottomColor = selected ? UiKit.TabColor : Color.clear;

            // Hover previews the underline only on unselected tabs. The selected tab keeps its
            // own, and the row is rebuilt on selection anyway.
            if (!selected)
            {
                b.RegisterCallback<PointerEnterEvent>(_ => b.style.borderBottomColor = UiKit.TabColor);
                b.RegisterCallback<PointerLeaveEvent>(_ => b.style.borderBottomColor = Color.clear);
            }

            return b;
        }
    }
}
