/*
 * Table row with a header list and a list of cell lists. It has no label, and null inputs become
 * empty lists, so Headers and Cells are never null.
 */
using System.Collections.Generic;
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyTableRow : KyRow
    {
        internal KyTableRow(IList<string> headers, IList<IList<KyCell>> cells) : base("")
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KyTableRow.KyTableRow(headers=" + global::FenriRo.Core.CoreLog.Shown(headers) + ")");
            }
            Headers = headers ?? new List<string>();
            Cells = cells ?? new List<IList<KyCell>>();
        }

        public IList<string> Headers { get; private set; }
        public IList<IList<KyCell>> Cells { get; private set; }
    }
}
