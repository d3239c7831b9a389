using System;
using System.Collections.Generic;

namespace FenriRo.Ui
{
    /// <summary>
    /// The pure maths behind a paged view: which row each child sits on, how many rows a page holds,
    /// and what the scroll distance is in between. Pages are cut on row boundaries, so a page never
    /// splits a row.
    /// </summary>
    internal static class TabPaging
    {
        /// <summary>How many whole rows of wrapped content fit in one panel before it pages.</summary>
        public const int MaxRows = 2;

        /// <summary>
        /// The tops of the panel's rows, in reading order. A child whose top lies within
        /// <paramref name="tolerance"/> of the current row's top belongs to that row, so two children on
        /// one row share a top, two rows never do.
        /// </summary>
        public static float[] RowTops(IList<float> childTops, float tolerance)
        {
            List<float> tops = new List<float>();
            if (childTops == null)
            {
                return tops.ToArray();
            }
            foreach (float top in childTops)
            {
                // Rows are grouped against the first top of the current row, not the previous
                // child, so a slow drift over the tolerance starts a new row. Input is assumed to
                // be in reading order.
                if (tops.Count == 0 || top - tops[tops.Count - 1] > tolerance)
                {
                    tops.Add(top);
                }
                else if (top < tops[tops.Count - 1])
                {
                    // A child slightly above its row's recorded top lowers that top, so the row
                    // starts at its highest child. Example: tops 10, 8 with tolerance 4 give one
                    // row at 8.
                    tops[tops.Count - 1] = Math.Min(tops[tops.Count - 1], top);
                }
            }
            return tops.ToArray();
        }

        /// <summary>Which row child <paramref name="index"/> sits on, -1 if it is not a child.</summary>
        public static int RowOf(IList<float> childTops, float tolerance, int index)
        {
            if (childTops == null || index < 0 || index >= childTops.Count)
            {
                return -1;
            }
            List<float> rows = new List<float>();
            // Only the children up to the index are grouped, so later children cannot move this
            // one's row.
            for (int i = 0; i <= index; i++)
            {
                rows.Add(childTops[i]);
            }
            return RowTops(rows, tolerance).Length - 1;
        }

        /// <summary>True when the panel is taller than <see cref="MaxRows"/> rows and so must page.</summary>
        public static bool Needed(int rowCount)
        {
            return rowCount > MaxRows;
        }

        /// <summary>The lowest row the top of a page may start on: the last page is still full.</summary>
        public static int MaxTop(int rowCount)
        {
            // Example: 5 rows give a highest top of 3, so the last page shows rows 3 and 4; with 2
            // rows or fewer it is 0.
            return Math.Max(0, rowCount - MaxRows);
        }

        /// <summary>A requested page top clamped into what the panel can show.</summary>
        public static int Clamp(int top, int rowCount)
        {
            return Math.Max(0, Math.Min(top, MaxTop(rowCount)));
        }

        /// <summary>The page one click either way from <paramref name="top"/>, clamped.</summary>
        public static int Step(int top, int delta, int rowCount)
        {
            return Clamp(top + delta, rowCount);
        }

        /// <summary>
        /// The page top that brings <paramref name="row"/> into view while adding as little motion as
        /// possible: a row already on the page is left where it is.
        /// </summary>
        public static int Reveal(int row, int top, int rowCount)
        {
            // Example: row 4 with top 1 gives 3, scrolling just enough to show it as the lower
            // row; row 2 with top 1 stays at 1.
            return Clamp(Math.Max(Math.Min(top, row), row - MaxRows + 1), rowCount);
        }

        /// <summary>
        /// The scroll distance, in panel pixels, that puts the first visible row's top at the panel's
        /// top edge - a whole row, so a page never shows half of one.
        /// </summary>
        public static float Offset(float[] rowTops, int top)
        {
            if (rowTops == null || rowTops.Length == 0)
            {
                return 0f;
            }
            int clamped = Math.Max(0, Math.Min(top, rowTops.Length - 1));
            // Measured from the first row's top, so any padding above the content adds no scroll.
            return rowTops[clamped] - rowTops[0];
        }

        /// <summary>
        /// The panel height for a page: the span from the first visible row's top to where the row after
        /// the page begins, so exactly two rows show and nothing of a third peeks through. The last page
        /// ends at the content's real extent.
        /// </summary>
        public static float ViewHeight(float[] rowTops, float contentHeight, int top)
        {
            if (rowTops == null || rowTops.Length == 0)
            {
                return contentHeight;
            }
            int first = Math.Max(0, Math.Min(top, rowTops.Length - 1));
            // past is the first row not on the page; when the page reaches the last row, the
            // content height ends it instead.
            int past = first + MaxRows;
            float end = past < rowTops.Length ? rowTops[past] : contentHeight;
            return Math.Max(0f, end - rowTops[first]);
        }

        /// <summary>
        /// Where a scroll-bar thumb starts along its track, 0..1: the first visible row over the row
        /// count. Together with <see cref="ThumbLength"/> the last page reaches the track's end.
        /// </summary>
        public static float ThumbStart(int rowCount, int top)
        {
            // Example: 5 rows at top 3 start the thumb at 0.6; with a length of 0.4 it ends
            // exactly at 1.
            return rowCount > 0 ? (float)Clamp(top, rowCount) / rowCount : 0f;
        }

        /// <summary>The thumb's share of the track: the window over the row count, never above 1.</summary>
        public static float ThumbLength(int rowCount)
        {
            // With no rows the divisor is held at 1, so the length is 1 and never divides by zero.
            return Math.Min(1f, (float)MaxRows / Math.Max(1, rowCount));
        }
    }
}
