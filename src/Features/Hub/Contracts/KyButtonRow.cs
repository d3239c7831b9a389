using System;
using ModLog = FenriRo.Common.ModLog;

namespace FenriRo.Features.Hub.Contracts {
  // A row with a label and an action button.
  public sealed class KyButtonRow : KyRow {
    /// <summary>
    /// Clicked is kept as given, null included.
    /// </summary>
    internal KyButtonRow(string label, Action clicked) : base(label) { ModLog.Every("KyButtonRow.KyButtonRow:9", 2, $"KyButtonRow.KyButtonRow"); Clicked = clicked; }
    public Action Clicked { get; private set; }
  }
}
