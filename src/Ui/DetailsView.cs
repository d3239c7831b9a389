/*
 * Builds a UI Toolkit element that lists titled groups of label/value rows, with an optional third
 * column for a maximum value. Build walks the groups and hands each one to AddGroup, which adds a
 * heading and then checks whether any row in that group has a maximum. Only in that case does it
 * add a column header, and that same flag decides each row's cell layout in StatRow. All cells
 * come from Cell, which gives a label either a fixed width or lets it stretch over the leftover
 * space. Row counts flow back up so Build can write one verbose log line.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// A labelled value, with an optional maximum - for example "k" "+42%", "k_max" "+59%".
    internal sealed class DetailRow
    {
        internal readonly string Label;
        internal readonly string Value;
        internal readonly string MaxValue;

        /// <summary>
        /// Null arguments become empty strings, so HasMax, ToString and the cells built from a row
        /// never see null.
        /// </summary>
        internal DetailRow(string label, string value, string maxValue = "")
        {
            Label = label ?? "";
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        /// <summary>
        /// A row counts as having a maximum only when the text is non-empty, so passing "" or null
        /// both mean "no maximum column for this row".
        /// </summary>
        internal bool HasMax { get { return MaxValue.Length > 0; } }

        /// <summary>
        /// For example label "k", value "+42%", max "+59%" gives "k = +42% -&gt; +59%".
        /// </summary>
        public override string ToString() { return Label + " = " + Value + (HasMax ? " -> " + MaxValue : ""); }
    }

    /// A titled block of stat rows - a mod, an item, a recipe.
    internal sealed class DetailGroup
    {
        internal readonly string Title;
        internal readonly List<DetailRow> Rows = new List<DetailRow>();

        internal DetailGroup(string title) { Title = title ?? ""; }

        /// <summary>
        /// Returns the row it appended so a caller can keep it; rows are rendered in the order they
        /// were added.
        /// </summary>
        internal DetailRow Add(string label, string value, string maxValue = "")
        {
            var row = new DetailRow(label, value, maxValue);
            Rows.Add(row);
            return row;
        }

        public override string ToString() { return Title + " (" + Rows.Count + " rows)"; }
    }

    /// <summary>
    /// Renders DetailGroups as aligned rows. A group with any maxima gets a column header above its rows,
    /// and each row that has a maximum shows it in its own column.
    /// </summary>
    internal static class DetailsView
    {
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;

        /// <summary>qualityHeader and maxQualityHeader are whatever the caller's language says they are.</summary>
        internal static VisualElement Build(IList<DetailGroup> groups, string qualityHeader, string maxQualityHeader)
        {
            var box = new VisualElement { name = "fensaro-details" };
            // flexShrink 0 keeps the box at its content size instead of being squeezed by a
            // parent.
            box.style.flexShrink = 0;

            int rows = 0;
            // A null group list yields an empty box and a log count of zero groups.
            if (groups != null)
            {
                foreach (var g in groups)
                {
                    rows += AddGroup(box, g, qualityHeader, maxQualityHeader);
                }
            }

            UiLog.Verbose("DetailsView: " + (groups != null ? groups.Count : 0) + " group(s), " + rows + " row(s)");
            return box;
        }

        private static int AddGroup(VisualElement box, DetailGroup g, string qualityHeader, string maxQualityHeader)
        {
            box.Add(UiControls.Heading(g.Title));

            bool blockHasMax = false;
            // The scan stops at the first row with a maximum; one such row is enough to switch the
            // whole group to the three-column layout.
            foreach (var r in g.Rows)
            {
                if (r.HasMax) { blockHasMax = true; break; }
            }

            if (blockHasMax)
            {
                // Groups without any maxima get no header row, since there would be no maximum
                // column to label.
                box.Add(ColumnHeader(qualityHeader, maxQualityHeader));
            }

            int rows = 0;
            foreach (var r in g.Rows)
            {
                box.Add(StatRow(r, blockHasMax));
                rows++;
            }

            UiLog.Verbose("DetailsView.AddGroup: '" + g.Title + "' " + rows + " row(s)");
            return rows;
        }

        private static VisualElement ColumnHeader(string q, string max)
        {
            var row = RowBox();
            // The empty first cell has the label width, so the two header texts sit over the value
            // and maximum columns: 210, then 140, then 140.
            row.Add(Cell("", LabelWidth, UiKit.TextDim, 18));
            row.Add(Cell(q ?? "", ValueWidth, UiKit.TextDim, 18));
            row.Add(Cell(max ?? "", ValueWidth, UiKit.TextDim, 18));
            return row;
        }

        private static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            var rowEl = RowBox();
            rowEl.Add(Cell(row.Label, LabelWidth, UiKit.TextDim, 22));
            // Inside a group with maxima, a row that has a maximum gets a fixed 140-wide value
            // cell so its maximum lines up under the header. Every other row passes -1, which
            // makes the value cell stretch.
            rowEl.Add(Cell(row.Value, (blockHasMax && row.HasMax) ? ValueWidth : -1, UiKit.Text, 22));
            if (blockHasMax && row.HasMax)
            {
                rowEl.Add(Cell(row.MaxValue, ValueWidth, UiKit.Gold, 22));
            }
            return rowEl;
        }

        private static VisualElement RowBox()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0,
                    marginTop = 2,
                    marginBottom = 2,
                }
            };
        }

        private static Label Cell(string content, float width, Color color, float size)
        {
            var lab = UiKit.Label(content, size, color, false);
            lab.style.whiteSpace = WhiteSpace.Normal;
            // A negative width means "no fixed width": the label grows and shrinks instead.
            if (width >= 0f)
            {
                lab.style.width = width;
                lab.style.flexShrink = 0;
            }
            else
            {
                lab.style.flexGrow = 1;        // a cell without a width takes whatever is left
                lab.style.flexShrink = 1;
            }
            return lab;
        }
    }
}
