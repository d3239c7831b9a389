/*
 * Slider row data: range, starting value, display format and change callback, normalized once in
 * the constructor.
 */
using System;
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KySliderRow : KyRow
    {
        internal KySliderRow(string label, float min, float max, float value, string format, Action<float> changed) : base(label)
        {
            if (global::FenriRo.Core.CoreLog.Due("KySliderRow.KySliderRow", 2d))
            {
                ModLog.Every("KySliderRow.KySliderRow", 2d, "KySliderRow.KySliderRow(label=" + global::FenriRo.Core.CoreLog.Shown(label) + ", min=" + global::FenriRo.Core.CoreLog.Shown(min) + ", max=" + global::FenriRo.Core.CoreLog.Shown(max) + ", value=" + global::FenriRo.Core.CoreLog.Shown(value) + ", format=" + global::FenriRo.Core.CoreLog.Shown(format) + ")");
            }
            Min = min;
            // Keeps the range from being inverted: min 5 with max 1 stores Max 5. Value is not
            // clamped into the range.
            Max = max < min ? min : max;
            Value = value;
            // A null or empty format falls back to 0.##, which as a .NET custom numeric format
            // shows at most two decimals, so 3.14159 becomes 3.14.
            Format = string.IsNullOrEmpty(format) ? "0.##" : format;
            Changed = changed;
        }

        public float Min { get; private set; }
        public float Max { get; private set; }
        public float Value { get; private set; }
        public string Format { get; private set; }
        public Action<float> Changed { get; private set; }
    }
}
