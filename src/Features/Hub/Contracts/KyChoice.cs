using ModLog = FenriRo.Common.ModLog;

namespace FenriRo.Features.Hub.Contracts {
  // One entry of a drop-down cell: the Id handed back on Chosen and
  // the display text.
  public sealed class KyChoice {
    public KyChoice(string id, string text) {
      ModLog.Every("KyChoice.KyChoice:8", 2, $"KyChoice.KyChoice");
      // Nulls become "", so an Id always compares with Selected, which gets the same
      // normalisation.
      Id = id ?? "";
      Text = text ?? "";
    }
    public string Id { get; private set; }
    public string Text { get; private set; }
  }
}
