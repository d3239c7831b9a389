using System;
using System.Collections.Generic;
using FenriRo.Common;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Domain;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Presentation.Hub.Pages
{
    /// <summary>
    /// Draws a hub page. The page is built once; on later refreshes only the
    /// TEXTS of the already-built labels are updated, unless the page's state
    /// asks for a rebuild.
    /// </summary>
    internal static class KyPageView
    {
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;

        /// <summary>
        /// Wraps a page in a host element that draws it once and then re-renders on a timer. The
        /// refresh interval is clamped to at least 250 ms.
        /// </summary>
        internal static VisualElement Host(Func<KyPage> build, int refreshMs)
        {
            var host = new VisualElement { name = "fensaro-page" };
            host.style.flexShrink = 0f;

            string shown = null;
            List<Label> live = null;                       // the labels showing values
            // Declared before it is assigned so that the rebuild callback built inside it can call
            // render again.
            Action render = null;
            render = () =>
            {
                KyPage page;
                try { page = build(); }
                catch (Exception e)
                {
                    // one page misbehaving must never break the hub's shell.
                    ModLog.Warn("KyPageView: the page builder threw " + e.GetType().Name + ": " + e.Message);
                    // The previously drawn page stays on screen, and the next tick tries the
                    // builder again.
                    return;
                }
                // A null page also leaves the current content untouched.
                if (page == null) return;

                // When no rebuild is needed, only the tracked table labels change. Value rows,
                // lists and controls keep the text they were built with until the next rebuild.
                if (!PageRules.NeedsRebuild(shown, page.State))
                {
                    UpdateTexts(live, page);                 // only the numbers
                    return;
                }

                // A null state is stored as the empty string, so once a page has been built, shown
                // is never null unless a rebuild was requested.
                shown = page.State ?? "";
                host.Clear();
                live = new List<Label>();
                // The rebuild callback clears the shown state before rendering. This way the next
                // render is compared against null rather than the last state, so controls can
                // force a full redraw after their change is applied.
                Fill(host, page, () => { shown = null; render(); }, live);
                // Runs after Fill so that every element just added gets scaled.
                ConfigPage.ScaleFonts(host);                 // fonts follow the hub's size
            };

            render();

            // IVisualElementScheduledItem offers Pause/Resume but NO Stop:
            // pausing when detached is the way not to tick pointlessly.
            var tick = host.schedule.Execute(render).Every((long)Math.Max(250, refreshMs));
            // Detaching pauses the timer and reattaching resumes it, so the same host can be shown
            // again later and keep refreshing.
            host.RegisterCallback<DetachFromPanelEvent>(
                e => tick.Pause(), TrickleDown.NoTrickleDown);
            host.RegisterCallback<AttachToPanelEvent>(
                e => tick.Resume(), TrickleDown.NoTrickleDown);
            return host;
        }

        private static void Fill(
            VisualElement host, KyPage page, Action rebuild, List<Label> live)
        {
            foreach (var section in page.Sections)
            {
                if (section.Title.Length > 0)
                    host.Add(UiControls.Heading(section.Title));

                foreach (var row in section.Rows)
                {
                    var valueRow = row as KyValueRow;
                    var noteRow = row as KyNoteRow;
                    var choiceRow = row as KyChoiceRow;
                    var button = row as KyButtonRow;
                    var table = row as KyTableRow;
                    var columnsRow = row as KyColumnsRow;
                    var hostedRow = row as KyHostedRow;
                    var toggleRow = row as KyToggleRow;
                    var sliderRow = row as KySliderRow;
                    var textRow = row as KyTextRow;
                    var listRow = row as KyListRow;

                    // The first matching type wins. If one row class derives from another, the
                    // order of these checks decides how that row is drawn.
                    if (toggleRow != null)
                        host.Add(UiControls.Toggle(toggleRow.Label, toggleRow.On,
                            on => { if (toggleRow.Changed != null) toggleRow.Changed(on); }));
                    else if (sliderRow != null)
                        host.Add(UiControls.Row(sliderRow.Label,
                            UiControls.Slider(sliderRow.Min, sliderRow.Max, sliderRow.Value,
                                sliderRow.Format,
                                v => { if (sliderRow.Changed != null) sliderRow.Changed(v); })));
                    else if (textRow != null)
                        host.Add(UiControls.Row(textRow.Label,
                            UiControls.TextField(textRow.Value, textRow.MaxLength,
                                v => { if (textRow.Changed != null) textRow.Changed(v); })));
                    else if (listRow != null)
                        AddList(host, listRow);
                    else if (hostedRow != null)
                    {
                        VisualElement element = null;
                        // A hosted builder that throws, or that returns null, only drops that row;
                        // the rest of the page is still drawn.
                        try { element = hostedRow.Build != null ? hostedRow.Build() : null; }
                        catch (Exception e) { ModLog.Warn("KyPageView: a hosted element threw " + e.GetType().Name + ": " + e.Message); }
                        if (element != null) host.Add(element);
                    }
                    else if (columnsRow != null)
                        host.Add(ColumnsLine(columnsRow));
                    else if (table != null)
                        AddTable(host, table, rebuild, live);
                    else if (valueRow != null)
                        host.Add(ValueLine(valueRow));
                    else if (noteRow != null)
                        host.Add(UiControls.Note(noteRow.Label));
                    else if (choiceRow != null)
                        host.Add(ChoiceLine(choiceRow, rebuild));
                    else if (button != null)
                        host.Add(UiControls.Button(button.Label,
                            () =>
                            {
                                if (button.Clicked != null) button.Clicked();
                                // The page is rebuilt after every click, even when the row has no
                                // Clicked handler.
                                rebuild();
                            }));
                }
            }
        }

        /// <summary>
        /// The texts the page shows in its tables, in drawing order (each table's
        /// headers, then its text cells row by row). It must match the order in which
        /// Fill creates the tracked labels: only the TEXTS of those labels are updated
        /// later, with no rebuild.
        /// </summary>
        private static IEnumerable<string> TextsOf(KyPage page)
        {
            // This must yield exactly the texts that Fill tracks, and only those. Headers are
            // tracked only when there are any, and only Text cells get labels. Drop and button
            // cells yield nothing here and track nothing there.
            foreach (var section in page.Sections)
            foreach (KyRow row in section.Rows)
            {
                var table = row as KyTableRow;
                if (table == null) continue;
                foreach (string h in table.Headers) yield return h;
                foreach (var cells in table.Cells)
                foreach (KyCell c in cells)
                    if (c.Kind == KyCell.Kinds.Text) yield return c.Text;
            }
        }

        private static void UpdateTexts(List<Label> live, KyPage page)
        {
            if (live == null) return;
            int i = 0;
            foreach (string text in TextsOf(page))
            {
                // If there are more texts than labels, the extra texts wait for a rebuild. If
                // there are fewer, the remaining labels keep their old text.
                if (i >= live.Count) return;            // the layout changed size: wait
                if (live[i].text != text) live[i].text = text;
                i++;
            }
        }

        // =====================================================================

        /// <summary>
        /// A table: an optional header row, then one line per row of cells. Cells
        /// can hold text, buttons and option menus; the live ones rebuild the page
        /// when they change.
        /// </summary>
        private static void AddTable(
            VisualElement host, KyTableRow table, Action rebuild, List<Label> live)
        {
            // Headers are tracked before cells, in column order, which matches the order TextsOf
            // yields them.
            if (table.Headers.Count > 0)
            {
                var head = Line();
                for (int i = 0; i < table.Headers.Count; i++)
                    head.Add(Track(Cell(table.Headers[i], ColWidth(i), UiKit.TextDim), live));
                host.Add(head);
            }

            foreach (var cells in table.Cells)
            {
                var line = Line();
                for (int i = 0; i < cells.Count; i++)
                    line.Add(CellElement(cells[i], i, rebuild, live));
                host.Add(line);
            }
        }

        /// <summary>A table's row, vertically centered.</summary>
        private static VisualElement Line()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    flexShrink = 0f,
                    marginTop = 3f,
                    marginBottom = 3f,
                },
            };
        }

        /// <summary>The column's width; 170 for the first, 100 for the others.</summary>
        private static float ColWidth(int column) { return column == 0 ? 170f : 100f; }

        /// <summary>Remembers a label whose text is updated on refresh.</summary>
        private static Label Track(Label l, List<Label> live)
        {
            live.Add(l);
            return l;
        }

        /// <summary>One cell of a table row, by its kind.</summary>
        private static VisualElement CellElement(
            KyCell c, int column, Action rebuild, List<Label> live)
        {
            if (c.Kind == KyCell.Kinds.Text)
            {
                var l = Cell(c.Text, ColWidth(column), UiKit.Text);
                if (c.IsRich) l.enableRichText = true;
                return Track(l, live);
            }

            if (c.Kind == KyCell.Kinds.Drop)
            {
                var ids = new List<string>();
                var text = new Dictionary<string, string>();
                foreach (var o in c.Choices) { ids.Add(o.Id); text[o.Id] = o.Text; }
                // A selection that is not among the choices falls back to the first choice, or to
                // the empty string when there are no choices.
                string current = ids.Contains(c.Selected) ? c.Selected :
                    (ids.Count > 0 ? ids[0] : "");
                var dd = UiControls.Dropdown(ids, current,
                    id => { string t; return text.TryGetValue(id, out t) ? t : id; },
                    id =>
                    {
                        if (c.Chosen != null) c.Chosen(id);
                        rebuild();
                    });
                dd.style.width = 180f;
                dd.style.flexShrink = 0f;
                dd.style.marginRight = 4f;
                return dd;
            }

            // an action button: when the cell asks for a confirmation, the first
            // click replaces the button with the question and Yes/No buttons;
            // No brings the button back.
            var box = new VisualElement();
            box.style.flexDirection = FlexDirection.Row;
            box.style.alignItems = Align.Center;
            box.style.flexShrink = 0f;

            // Declared before it is assigned so that the No button can point back at it and
            // restore the original button.
            Action normal = null;
            Action act = () => { if (c.Clicked != null) c.Clicked(); rebuild(); };
            normal = () =>
            {
                box.Clear();
                void Punch()
                {
                    // An empty ConfirmText means the first click acts immediately, with no
                    // question asked.
                    if (c.ConfirmText.Length == 0) { act(); return; }
                    box.Clear();
                    box.Add(Cell(c.ConfirmText, -1f, UiKit.Text));
                    box.Add(Sized(UiControls.Button(c.YesText, act, danger: true)));
                    box.Add(Sized(UiControls.Button(c.NoText, normal)));
                    // The confirmation controls are created after the page-wide font scaling, so
                    // they need their own pass.
                    ConfigPage.ScaleFonts(box);
                }
                box.Add(Sized(UiControls.Button(c.Text, Punch)));
                // Runs each time the button is restored, for the same reason.
                ConfigPage.ScaleFonts(box);
            };
            normal();
            return box;
        }

        /// <summary>A cell's button: its little width and its margin, like a cell's.</summary>
        private static Button Sized(Button b)
        {
            b.style.width = 90f;
            b.style.flexShrink = 0f;
            b.style.marginRight = 4f;
            return b;
        }

        /// <summary>A list: its label (optional) and its bulleted items, one per row.</summary>
        private static void AddList(VisualElement host, KyListRow list)
        {
            if (list.Label.Length > 0)
                host.Add(Cell(list.Label, -1f, UiKit.TextDim));
            foreach (string item in list.Items)
                host.Add(Cell("• " + item, -1f, UiKit.Text));
        }

        /// <summary>Three fixed columns: the name column empty and the other two with the data's header.</summary>
        private static VisualElement ColumnsLine(KyColumnsRow row)
        {
            var line = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0f,
                    marginTop = 2f,
                    marginBottom = 2f,
                },
            };
            // The empty first cell has the label width, so the two headers line up above the value
            // and maximum columns of value rows.
            line.Add(Cell("", LabelWidth, UiKit.TextDim));
            line.Add(Cell(row.Value, ValueWidth, UiKit.TextDim));
            line.Add(Cell(row.MaxValue, ValueWidth, UiKit.TextDim));
            return line;
        }

        private static VisualElement ValueLine(KyValueRow row)
        {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            line.style.alignItems = Align.FlexStart;
            line.style.flexShrink = 0f;
            line.style.marginTop = 2f;
            line.style.marginBottom = 2f;

            // Without a maximum, the value cell grows to fill the line.
            bool hasMax = row.MaxValue.Length > 0;
            line.Add(Cell(row.Label, LabelWidth, UiKit.TextDim));
            // WITH a maximum the value is a fixed column: the maxima come out above
            // each other.
            line.Add(Cell(row.Value, hasMax ? ValueWidth : -1f, UiKit.Text));
            if (hasMax) line.Add(Cell(row.MaxValue, ValueWidth, UiKit.Gold));
            return line;
        }

        /// <summary>
        /// A negative width makes the label flexible: it grows and shrinks with the line. A width
        /// of zero or more fixes the label at that width.
        /// </summary>
        private static Label Cell(string text, float width, Color color)
        {
            var l = UiKit.Label(text, 22f, color);
            l.style.whiteSpace = WhiteSpace.Normal;
            if (width >= 0f)
            {
                l.style.width = width;
                l.style.flexShrink = 0f;
            }
            else
            {
                l.style.flexGrow = 1f;
                l.style.flexShrink = 1f;
            }
            return l;
        }

        /// <summary>An option menu: its label and a box showing the selected one.</summary>
        private static VisualElement ChoiceLine(KyChoiceRow row, Action rebuild)
        {
            var ids = new List<string>();
            var text = new System.Collections.Generic.Dictionary<string, string>();
            foreach (KyChoice item in row.Choices)
            {
                ids.Add(item.Id);
                text[item.Id] = item.Text;
            }
            string current = ids.Contains(row.Selected) ? row.Selected :
                (ids.Count > 0 ? ids[0] : "");

            var dd = UiControls.Dropdown(ids, current,
                id => { string t; return text.TryGetValue(id, out t) ? t : id; },
                id =>
                {
                    if (row.Chosen != null) row.Chosen(id);
                    rebuild();                           // the box shows the new one
                });
            return UiControls.Row(row.Label, dd);
        }
    }
}
