/*
 * Text input row holding a starting value, a length limit and a change callback.
 */
using System;
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyTextRow : KyRow
    {
        internal KyTextRow(string label, string value, int maxLength, Action<string> changed) : base(label)
        {
            ModLog.Every("KyTextRow.KyTextRow:9", 2d, "KyTextRow.KyTextRow");
            Value = value ?? "";
            // Any maxLength below 1 becomes 64: 0 or -3 give 64, while 1 stays 1.
            MaxLength = maxLength < 1 ? 64 : maxLength;
            Changed = changed;
        }

        public string Value { get; private set; }
        public int MaxLength { get; private set; }
        public Action<string> Changed { get; private set; }
    }
}
