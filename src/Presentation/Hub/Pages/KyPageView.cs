/*
 * Renders a page description into a UIElements tree and keeps it current on a timer. Host owns a
 * render closure that calls the page builder, then either rebuilds the whole tree through
 * Fill/AddRow or only rewrites table texts through UpdateTexts. The two paths share the closure's
 * recorded state string and its list of tracked labels. AddTable and TextCell fill that list in
 * the same order that TextsOf later yields texts, so both must keep walking sections, rows,
 * headers and cells in the same sequence.
 */
using System;
using System.Collections.Generic;
using FenriRo.Core;
using FenriRo.Common;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Domain;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Presentation.Hub.Pages
{
    /// <summary>
    /// Renders a <see cref="KyPage"/> from the plain data its builder produced into a UIElements
    /// tree. Rebuilds only when <see cref="PageRules.NeedsRebuild"/> says so; otherwise the
    /// table texts are updated in place.
    /// </summary>
    internal static class KyPageView
    {
        /// <summary>
        /// Fixed pixel widths shared by value and columns lines so their label and value cells line
        /// up vertically.
        /// </summary>
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;

        /// <summary>
        /// Returns the host element with the first render already done; refreshMs sets the
        /// re-render period, floored at 250 ms.
        /// </summary>
        internal static VisualElement Host(Func<KyPage> build, int refreshMs)
        {
            var host = new VisualElement { name = "fensaro-page" };
            host.style.flexShrink = 0f;
            // Closure state shared by every render: the page state last built (null means nothing
            // is recorded) and the labels whose texts can be rewritten in place.
            string shown = null;
            List<Label> live = null;

            // Declared before it is assigned so the rebuild action created inside the lambda can
            // call render again.
            Action render = null;
            render = () =>
            {
                KyPage page;
                // A throwing builder is logged and the render is skipped, so the tree from the
                // last successful render stays on screen.
                try { page = build(); }
                catch (Exception ex) { ModLog.Warn($"{nameof(KyPageView)}: the page builder threw {ex.GetType().Name}: {ex.Message}"); return; }
                if (page == null)
                {
                    ModLog.Every("KyPageView.Host:45", 2d, "KyPageView.Host returns");
                    return;
                }
                // When no rebuild is needed, only the tracked table labels are refreshed; controls
                // such as toggles and sliders keep their current values.
                if (!PageRules.NeedsRebuild(shown, page.State))
                {
                    UpdateTexts(live, page);
                    if (CoreLog.On) ModLog.Verbose("KyPageView.Host: returns (line 35)");
                    return;
                }
                host.Clear();
                // A null state is recorded as an empty string, so it stays distinct from the null
                // that means no state is recorded.
                shown = page.State ?? "";
                live = new List<Label>();
                // The rebuild action handed to rows clears the recorded state before rendering, so
                // the next NeedsRebuild call is made with null as the shown state.
                Fill(host, page, rebuild: () => { shown = null; render(); }, live: live);
                // Fonts are scaled after the whole tree is filled, so every newly created element
                // is covered.
                ConfigPage.ScaleFonts(host);
            };
            render();

            // The period is at least 250 ms; for example, refreshMs = 100 gives Max(250, 100) =
            // 250 ms, while 1000 stays 1000 ms.
            var tick = host.schedule.Execute(UiLog.Wrap(render)).Every(System.Math.Max(250, refreshMs));
            // The timer pauses while the host is off a panel and resumes when it is attached
            // again, so a hidden page calls no builder.
            host.RegisterCallback<DetachFromPanelEvent>(_ => tick.Pause());
            host.RegisterCallback<AttachToPanelEvent>(_ => tick.Resume());
            if (CoreLog.On) ModLog.Verbose("KyPageView.Host: returns " + CoreLog.Shown(host) + " (line 46)");
            return host;
        }

        /// <summary>
        /// Walks the sections in order and adds a heading only when the section title is not empty.
        /// </summary>
        static void Fill(VisualElement host, KyPage page, Action rebuild, List<Label> live)
        {
            if (CoreLog.On) ModLog.Verbose("KyPageView.Fill(page=" + CoreLog.Shown(page) + ")");
            foreach (var section in page.Sections)
            {
                if (section.Title.Length > 0) host.Add(UiControls.Heading(section.Title));
                foreach (var row in section.Rows) AddRow(host, row, rebuild: rebuild, live: live);
            }
        }

        /// <summary>
        /// Dispatches on the row's runtime type; unmatched row types add nothing. A missing
        /// Changed, Clicked or Chosen callback is skipped rather than called.
        /// </summary>
        static void AddRow(VisualElement host, KyRow row, Action rebuild, List<Label> live)
        {
            if (CoreLog.On) ModLog.Verbose("KyPageView.AddRow(row=" + CoreLog.Shown(row) + ")");
            switch (row)
            {
                // Toggle, slider and text edits only invoke the row callback; unlike buttons and
                // choices they do not request a rebuild.
                case KyToggleRow r:    host.Add(UiControls.Toggle(r.Label, r.On, v => { if (r.Changed != null) r.Changed(v); })); break;
                case KySliderRow r:    host.Add(UiControls.Row(r.Label, UiControls.Slider(r.Min, r.Max, r.Value, r.Format, v => { if (r.Changed != null) r.Changed(v); }))); break;
                case KyTextRow r:      host.Add(UiControls.Row(r.Label, UiControls.TextField(r.Value, r.MaxLength, t => { if (r.Changed != null) r.Changed(t); }))); break;
                case KyListRow r:      AddList(host, r); break;
                case KyHostedRow r:    AddHosted(host, r); break;
                case KyColumnsRow r:   host.Add(ColumnsLine(r)); break;
                case KyTableRow r:     AddTable(host, r, rebuild: rebuild, live: live); break;
                case KyValueRow r:     host.Add(ValueLine(r)); break;
                case KyNoteRow r:      host.Add(UiControls.Note(r.Label)); break;
                case KyChoiceRow r:    host.Add(ChoiceLine(r, rebuild)); break;
                // After the click handler runs, the page is rebuilt, so anything the click changed
                // appears at once.
                case KyButtonRow r:    host.Add(UiControls.Button(r.Label, () => { if (r.Clicked != null) r.Clicked(); rebuild(); })); break;
                default: break;
            }
        }

        /// <summary>
        /// Adds the element made by the row's Build delegate. A null delegate, a null result or an
        /// exception adds nothing, and the exception is logged.
        /// </summary>
        static void AddHosted(VisualElement host, KyHostedRow h)
        {
            if (CoreLog.On) ModLog.Verbose("KyPageView.AddHosted(h=" + CoreLog.Shown(h) + ")");
            VisualElement content = null;
            try { content = h.Build != null ? h.Build() : null; }
            catch (Exception ex) { ModLog.Warn($"{nameof(KyPageView)}: a hosted element threw {ex.GetType().Name}: {ex.Message}"); }
            if (content != null) host.Add(content);
        }

        /// <summary>
        /// Yields the texts of every table row across all sections, in the same order the labels
        /// were tracked during the last full build.
        /// </summary>
        static IEnumerable<string> TextsOf(KyPage page)
        {
            if (CoreLog.On) ModLog.Verbose("KyPageView.TextsOf(page=" + CoreLog.Shown(page) + ")");
            foreach (var section in page.Sections)
                foreach (var row in section.Rows)
                    if (row is KyTableRow t) foreach (var s in TableTexts(t)) yield return s;
        }

        /// <summary>
        /// Header texts come first, then text-kind cells line by line; dropdown and button cells
        /// yield nothing because they are not tracked.
        /// </summary>
        static IEnumerable<string> TableTexts(KyTableRow t)
        {
            if (CoreLog.On) ModLog.Verbose("KyPageView.TableTexts(t=" + CoreLog.Shown(t) + ")");
            foreach (var h in t.Headers) yield return h;
            foreach (var cells in t.Cells) foreach (var c in cells) if (c.Kind == KyCell.Kinds.Text) yield return c.Text;
        }

        /// <summary>
        /// Pairs the page's texts with the tracked labels by position. This only lines up when the
        /// table layout matches the last build.
        /// </summary>
        static void UpdateTexts(List<Label> live, KyPage page)
        {
            if (CoreLog.On) ModLog.Verbose("KyPageView.UpdateTexts(live=" + CoreLog.Shown(live) + ", page=" + CoreLog.Shown(page) + ")");
            // Null before the first successful build; there is nothing to update yet.
            if (live == null)
            {
                if (CoreLog.On) ModLog.Verbose("KyPageView.UpdateTexts: returns (line 91)");
                return;
            }
            int i = 0;
            foreach (var s in TextsOf(page))
            {
                // Texts beyond the tracked labels are dropped. If there are fewer texts than
                // labels, the extra labels keep their old text.
                if (i >= live.Count)
                {
                    if (CoreLog.On) ModLog.Verbose("KyPageView.UpdateTexts: returns (line 95)");
                    return;
                }
                // Only labels whose text actually differs are written.
                if (live[i].text != s) live[i].text = s;
                i++;
            }
        }

        /// <summary>
        /// Adds the list label as a dimmed full-width line when it is not empty, then one bulleted
        /// full-width line per item.
        /// </summary>
        static void AddList(VisualElement host, KyListRow list)
        {
            if (CoreLog.Due("KyPageView.AddList", 2d))
                ModLog.Every("KyPageView.AddList", 2d, "KyPageView.AddList(host=" + CoreLog.Shown(host) + ", list=" + CoreLog.Shown(list) + ")");
            if (list.Label.Length > 0) host.Add(Cell(list.Label, -1f, UiKit.TextDim));
            foreach (var item in list.Items) host.Add(Cell("• " + item, -1f, UiKit.Text));
        }

        /// <summary>
        /// A columns line: an empty label cell, then the Value and MaxValue cells at the same
        /// fixed widths as a value row, so the columns line up across lines.
        /// </summary>
        static VisualElement ColumnsLine(KyColumnsRow row)
        {
            if (CoreLog.Due("KyPageView.ColumnsLine", 2d))
                ModLog.Every("KyPageView.ColumnsLine", 2d, "KyPageView.ColumnsLine(row=" + CoreLog.Shown(row) + ")");
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.FlexStart;
            line.style.flexShrink = 0f;
            line.style.marginTop = 2f;
            line.style.marginBottom = 2f;
            line.Add(Cell("", LabelWidth, UiKit.TextDim));
            line.Add(Cell(row.Value, ValueWidth, UiKit.TextDim));
            line.Add(Cell(row.MaxValue, ValueWidth, UiKit.TextDim));
            if (CoreLog.Due("KyPageView.ColumnsLine:188", 2d))
                ModLog.Every("KyPageView.ColumnsLine:188", 2d, "KyPageView.ColumnsLine: returns " + CoreLog.Shown(line) + " (line 188)");
            return line;
        }

        /// <summary>
        /// Lays out label, value and optional max value. Without a max value, the value cell grows
        /// to fill the rest of the line. With one, it holds ValueWidth and the max value sits
        /// beside it in gold.
        /// </summary>
        static VisualElement ValueLine(KyValueRow row)
        {
            if (CoreLog.Due("KyPageView.ValueLine", 2d))
                ModLog.Every("KyPageView.ValueLine", 2d, "KyPageView.ValueLine(row=" + CoreLog.Shown(row) + ")");
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.FlexStart;
            line.style.flexShrink = 0f;
            line.style.marginTop = 2f;
            line.style.marginBottom = 2f;
            bool hasMax = row.MaxValue.Length > 0;
            line.Add(Cell(row.Label, LabelWidth, UiKit.TextDim));
            line.Add(Cell(row.Value, hasMax ? ValueWidth : -1f, UiKit.Text));
            if (hasMax) line.Add(Cell(row.MaxValue, ValueWidth, UiKit.Gold));
            if (CoreLog.Due("KyPageView.ValueLine:201", 2d))
                ModLog.Every("KyPageView.ValueLine:201", 2d, "KyPageView.ValueLine: returns " + CoreLog.Shown(line) + " (line 201)");
            return line;
        }

        // A non-negative width fixes the cell at that many pixels; otherwise the cell grows to
        // fill the rest of the line.
        static Label Cell(string text, float width, Color color)
        {
            if (CoreLog.Due("KyPageView.Cell", 2d))
                ModLog.Every("KyPageView.Cell", 2d, "KyPageView.Cell(text=" + CoreLog.Shown(text) + ", width=" + CoreLog.Shown(width) + ", color=" + CoreLog.Shown(color) + ")");
            // Cell text is 22 and is allowed to wrap, so long text grows the cell taller instead
            // of spilling past its width.
            var l = UiKit.Label(text, 22f, color);
            l.style.whiteSpace = WhiteSpace.Normal;
            if (width >= 0f) { l.style.width = width; l.style.flexShrink = 0f; }
            else { l.style.flexGrow = 1f; l.style.flexShrink = 1f; }
            if (CoreLog.Due("KyPageView.Cell:211", 2d))
                ModLog.Every("KyPageView.Cell:211", 2d, "KyPageView.Cell: returns " + CoreLog.Shown(l) + " (line 211)");
            return l;
        }

        /// <summary>
        /// Builds a labelled dropdown whose entries are the choice ids. Picking one calls Chosen
        /// with the id and then rebuilds the page.
        /// </summary>
        static VisualElement ChoiceLine(KyChoiceRow row, Action rebuild)
        {
            if (CoreLog.Due("KyPageView.ChoiceLine", 2d))
                ModLog.Every("KyPageView.ChoiceLine", 2d, "KyPageView.ChoiceLine(row=" + CoreLog.Shown(row) + ", rebuild=" + CoreLog.Shown(rebuild) + ")");
            var ids = new List<string>();
            foreach (var c in row.Choices) ids.Add(c.Id);
            var texts = new Dictionary<string, string>();
            // When ids repeat, the last text for an id wins, while the id list keeps every
            // occurrence.
            foreach (var c in row.Choices) texts[c.Id] = c.Text;
            // The selection falls back to the first id when row.Selected is not among the choices,
            // and to an empty string when there are no choices.
            string current = ids.Count > 0 ? ids[0] : "";
            var selected = ids.Contains(row.Selected) ? row.Selected : current;
            var drop = UiControls.Dropdown(ids, selected,
                id => { ModLog.Every("KyPageView.ChoiceLine:664", 2d, "KyPageView.ChoiceLine returns"); return texts.TryGetValue(id, out var text) ? text : id; },
                id => { if (row.Chosen != null) row.Chosen(id); rebuild(); });
            var result = UiControls.Row(row.Label, drop);
            if (CoreLog.Due("KyPageView.ChoiceLine:222", 2d))
                ModLog.Every("KyPageView.ChoiceLine:222", 2d, "KyPageView.ChoiceLine: returns " + CoreLog.Shown(result) + " (line 222)");
            return result;
        }

        /// <summary>
        /// Emits an optional header line, then one line per cell list. Header labels and text cells
        /// are appended to live in display order, which UpdateTexts relies on.
        /// </summary>
        static void AddTable(VisualElement host, KyTableRow table, Action rebuild, List<Label> live)
        {
            if (CoreLog.Due("KyPageView.AddTable", 2d))
                ModLog.Every("KyPageView.AddTable", 2d, "KyPageView.AddTable(host=" + CoreLog.Shown(host) + ", table=" + CoreLog.Shown(table) + ", rebuild=" + CoreLog.Shown(rebuild) + ", live=" + CoreLog.Shown(live) + ")");
            if (table.Headers.Count > 0)
            {
                var head = Line();
                // Each header takes its column's fixed width and is tracked, so header texts can
                // also change without a rebuild.
                for (int i = 0; i < table.Headers.Count; i++) head.Add(Track(Cell(table.Headers[i], ColWidth(i), UiKit.TextDim), live));
                host.Add(head);
            }
            foreach (var cells in table.Cells)
            {
                var line = Line();
                // The column index picks the width, so column 0 is wider than the rest on every
                // line.
                for (int i = 0; i < cells.Count; i++) line.Add(CellElement(cells[i], i, rebuild: rebuild, live: live));
                host.Add(line);
            }
        }

        /// <summary>
        /// A table line centres its cells vertically, unlike value lines, which align to the top.
        /// </summary>
        static VisualElement Line()
        {
            if (CoreLog.Due("KyPageView.Line", 2d))
                ModLog.Every("KyPageView.Line", 2d, "KyPageView.Line()");
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.Center;
            line.style.flexShrink = 0f;
            line.style.marginTop = 3f;
            line.style.marginBottom = 3f;
            if (CoreLog.Due("KyPageView.Line:124", 2d))
                ModLog.Every("KyPageView.Line:124", 2d, "KyPageView.Line: returns " + CoreLog.Shown(line) + " (line 124)");
            return line;
        }

        // Column widths are fixed in pixels so a table's columns line up from line to line.
        static float ColWidth(int column)
        {
            ModLog.Every("KyPageView.ColWidth:353", 2d, "KyPageView.ColWidth returns");
            // Column 0 is 170 px; every other column is 100 px, so for example a three-column line
            // is 170 + 100 + 100 px before margins.
            return column == 0 ? 170f : 100f;
        }

        /// <summary>
        /// Appends the label to the tracked list and returns it unchanged. Its position in the list
        /// is its position for in-place updates.
        /// </summary>
        static Label Track(Label l, List<Label> live)
        {
            live.Add(l);
            ModLog.Every("KyPageView.Track:359", 2d, "KyPageView.Track returns");
            return l;
        }

        /// <summary>Renders a table cell — text, a dropdown, or a button.</summary>
        static VisualElement CellElement(KyCell c, int column, Action rebuild, List<Label> live)
        {
            if (CoreLog.Due("KyPageView.CellElement", 2d))
                ModLog.Every("KyPageView.CellElement", 2d, "KyPageView.CellElement(c=" + CoreLog.Shown(c) + ", column=" + CoreLog.Shown(column) + ", rebuild=" + CoreLog.Shown(rebuild) + ", live=" + CoreLog.Shown(live) + ")");
            // Text and Drop are checked explicitly; any other kind falls through to a button.
            if (c.Kind == KyCell.Kinds.Text)
            {
                var text = TextCell(c, column, live);
                if (CoreLog.Due("KyPageView.CellElement:138", 2d))
                    ModLog.Every("KyPageView.CellElement:138", 2d, "KyPageView.CellElement: returns " + CoreLog.Shown(text) + " (line 138)");
                return text;
            }
            if (c.Kind == KyCell.Kinds.Drop)
            {
                var drop = DropCell(c, rebuild);
                if (CoreLog.Due("KyPageView.CellElement:147", 2d))
                    ModLog.Every("KyPageView.CellElement:147", 2d, "KyPageView.CellElement: returns " + CoreLog.Shown(drop) + " (line 147)");
                return drop;
            }
            var button = ButtonCell(c, rebuild);
            if (CoreLog.Due("KyPageView.CellElement:167", 2d))
                ModLog.Every("KyPageView.CellElement:167", 2d, "KyPageView.CellElement: returns " + CoreLog.Shown(button) + " (line 167)");
            return button;
        }

        // The text cell is Cell() at the column's fixed width, tracked so its text can be
        // updated in place.
        static VisualElement TextCell(KyCell c, int column, List<Label> live)
        {
            if (CoreLog.On) ModLog.Verbose($"{nameof(KyPageView)}.TextCell(c={CoreLog.Shown(c)}, column={column})");
            var l = Cell(c.Text, ColWidth(column), UiKit.Text);
            // Rich text is only enabled for cells marked rich; other cells keep the label's
            // default.
            if (c.IsRich) l.enableRichText = true;
            var label = Track(l, live);
            if (CoreLog.On) ModLog.Verbose($"{nameof(KyPageView)}.TextCell: returns " + CoreLog.Shown(label));
            return label;
        }

        // A dropdown inside a table cell. It holds its width so the line's cells still line up.
        static VisualElement DropCell(KyCell c, Action rebuild)
        {
            if (CoreLog.On) ModLog.Verbose($"{nameof(KyPageView)}.DropCell(c={CoreLog.Shown(c)})");
            var ids = new List<string>();
            foreach (var ch in c.Choices) ids.Add(ch.Id);
            var texts = new Dictionary<string, string>();
            foreach (var ch in c.Choices) texts[ch.Id] = ch.Text;
            string current = ids.Count > 0 ? ids[0] : "";
            var selected = ids.Contains(c.Selected) ? c.Selected : current;
            var drop = UiControls.Dropdown(ids, selected,
                id => { ModLog.Every("KyPageView.DropCell:455", 2d, "KyPageView.DropCell returns"); return texts.TryGetValue(id, out var t) ? t : id; },
                id => { if (c.Chosen != null) c.Chosen(id); rebuild(); });
            drop.style.width = 180f;
            drop.style.flexShrink = 0f;
            drop.style.marginRight = 4f;
            if (CoreLog.On) ModLog.Verbose($"{nameof(KyPageView)}.DropCell: returns " + CoreLog.Shown(drop));
            return drop;
        }

        // A button inside a table cell, held at 90px so the table's columns keep lining up.
        // When the cell has a confirm text, the click becomes Yes/No in the same spot.
        static VisualElement ButtonCell(KyCell c, Action rebuild)
        {
            if (CoreLog.On) ModLog.Verbose($"{nameof(KyPageView)}.ButtonCell(c={CoreLog.Shown(c)})");

            // The box is cleared and refilled in place, so swapping between the normal and confirm
            // views keeps its position in the line.
            var box = new VisualElement();
            box.style.flexDirection = FlexDirection.Row;
            box.style.alignItems = Align.Center;
            box.style.flexShrink = 0f;

            // Declared early so the No button's handler can refer to normal and restore the single
            // button.
            Action normal = null;
            // The confirmed action runs the cell's Clicked callback, if there is one, and then
            // rebuilds the page.
            Action act = () =>
            {
                if (c.Clicked != null) c.Clicked();
                rebuild();
            };
            normal = () =>
            {
                box.Clear();
                // With an empty confirm text the button runs the action directly; otherwise the
                // first click only swaps in the confirm view.
                box.Add(Sized(UiControls.Button(c.Text, c.ConfirmText.Length == 0 ? act : (Action)(() =>
                {
                    box.Clear();
                    // The confirm prompt grows to fill the space, followed by a primary Yes that
                    // runs the action and a No that restores the normal button.
                    box.Add(Cell(c.ConfirmText, -1f, UiKit.Text));
                    box.Add(Sized(UiControls.Button(c.YesText, act, primary: true)));
                    box.Add(Sized(UiControls.Button(c.NoText, normal)));
                    // Fonts are scaled again after each swap because the new buttons and label
                    // have just been created.
                    ConfigPage.ScaleFonts(box);
                }))));
                ConfigPage.ScaleFonts(box);
            };
            normal();
            if (CoreLog.On) ModLog.Verbose($"{nameof(KyPageView)}.ButtonCell: returns " + CoreLog.Shown(box));
            return box;
        }

        /// <summary>
        /// Fixes a button at 90 px with a 4 px right margin and stops it from shrinking, so button
        /// cells hold their width.
        /// </summary>
        static Button Sized(Button b)
        {
            b.style.width = 90f;
            b.style.flexShrink = 0f;
            b.style.marginRight = 4f;
            ModLog.Every("KyPageView.Sized:526", 2d, "KyPageView.Sized returns");
            return b;
        }
    }
}
