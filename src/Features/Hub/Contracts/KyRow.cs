/*
 * Base for every row type; the private protected constructor limits subclasses to this assembly,
 * and a null label becomes empty.
 */
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public abstract class KyRow
    {
        private protected KyRow(string label)
        {
            ModLog.Every("KyRow.KyRow:7", 2d, "KyRow.KyRow");
            Label = label ?? "";
        }

        public string Label { get; private set; }
    }
}
