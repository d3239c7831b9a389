/*
 * Label/value row with an optional maximum. A null value or maximum becomes an empty string, so
 * readers can test for empty instead of null.
 */
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyValueRow : KyRow
    {
        internal KyValueRow(string label, string value, string maxValue) : base(label)
        {
            ModLog.Every("KyValueRow.KyValueRow:7", 2d, "KyValueRow.KyValueRow");
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        public string Value { get; private set; }
        public string MaxValue { get; private set; }
    }
}
