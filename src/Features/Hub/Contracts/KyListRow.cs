/*
 * Row carrying a titled list of strings. A null list becomes an empty one, and a given list is
 * kept by reference, not copied.
 */
using System.Collections.Generic;
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyListRow : KyRow
    {
        internal KyListRow(string title, IList<string> items) : base(title)
        {
            ModLog.Every("KyListRow.KyListRow:9", 2d, "KyListRow.KyListRow");
            Items = items ?? new List<string>();
        }

        public IList<string> Items { get; private set; }
    }
}
