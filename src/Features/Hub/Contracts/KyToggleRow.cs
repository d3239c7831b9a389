/*
 * Toggle row holding its starting on/off state and the callback for changes; the callback is
 * stored as given and may be null.
 */
using System;
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyToggleRow : KyRow
    {
        internal KyToggleRow(string label, bool on, Action<bool> changed) : base(label)
        {
            ModLog.Every("KyToggleRow.KyToggleRow:9", 2d, "KyToggleRow.KyToggleRow");
            On = on;
            Changed = changed;
        }

        public bool On { get; private set; }
        public Action<bool> Changed { get; private set; }
    }
}
