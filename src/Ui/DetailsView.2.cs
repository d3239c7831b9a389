using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    // The body of a mod's Details pane. What is shown comes from the groups the mod has
    // registered with its grid; this class only knows how to arrange them. Each group is a
    // title and its rows, with a column header above every group that has a max column.
    //
    // Labels and values sit in fixed-width cells, so they line up on the same left edges
    // from row to row.
    internal static class DetailsView
    {
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;

        internal static VisualElement Build(System.Collections.Generic.IList<DetailGroup> groups, string qualityHeader, string maxQualityHeader)
        {
            // No flex height: the parent is a vertical scroll, and giving the view a flex height
            // would hand it a fixed box and clip the groups that do not fit. The body scrolls.
            VisualElement root = new VisualElement { name = "fensaro-details" };
            // Without this the scroll could squeeze the view to its own height; keeping shrink at
            // zero lets the full list overflow and scroll.
            root.style.flexShrink = 0f;
            int rows = 0;
            if (groups != null)
            {
                foreach (DetailGroup g in groups)
                {
                    root.Add(UiControls.Heading(g.Title));

                    // A max column is shown for the whole group when any one of its rows has a
                    // max, so the header and every row agree on it.
                    bool hasMax = false;
                    foreach (DetailRow r in g.Rows)
                    {
                        if (r.HasMax) { hasMax = true; break; }
                    }

                    // Groups with no max get no header at all; their rows use a single growing
                    // value cell.
                    if (hasMax) root.Add(ColumnHeader(qualityHeader, maxQualityHeader));

                    foreach (DetailRow r in g.Rows)
                    {
                        root.Add(StatRow(r, hasMax));
                        rows++;
                    }
                }
            }
            // Groups with no rows still count here, since the group count comes from the list and
            // the row count from what was added.
            UiLog.Verbose("DetailsView: " + (groups != null ? groups.Count : 0) + " group(s), " + rows + " row(s)");
            return root;
        }

        private static VisualElement ColumnHeader(string q, string max)
        {
            VisualElement h = RowBox();
            // An empty cell of label width keeps the two header titles over the value and max
            // columns.
            h.Add(Cell("", LabelWidth, UiKit.TextDim, 18f));
            h.Add(Cell(q ?? "", ValueWidth, UiKit.TextDim, 18f));
            h.Add(Cell(max ?? "", ValueWidth, UiKit.TextDim, 18f));
            return h;
        }

        private static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            VisualElement r = RowBox();
            r.Add(Cell(row.Label, LabelWidth, UiKit.TextDim, 22f));
            // A value is fixed width only when the max cell follows it. Otherwise it grows to fill
            // the row, so a row without a max in a group with one still starts its value under the
            // header.
            r.Add(Cell(row.Value, blockHasMax && row.HasMax ? ValueWidth : -1f, UiKit.Text, 22f));
            if (blockHasMax && row.HasMax) r.Add(Cell(row.MaxValue, ValueWidth, UiKit.Gold, 22f));
            return r;
        }

        private static VisualElement RowBox()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0f,
                    marginTop = 2f,
                    marginBottom = 2f,
                }
            };
        }

        // A cell of the given width, so it starts where the matching header cell starts;
        // -1 means let it grow.
        private static Label Cell(string content, float width, Color color, float size)
        {
            Label l = UiKit.Label(content, size, color, false);
            // Normal wrapping lets long text take more lines inside its fixed width instead of
            // pushing later cells to the right.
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
    }
}
