using ModLog = FenriRo.Common.ModLog;

namespace FenriRo.Features.Hub.Contracts {
  // A row with two columns: a value and its maximum.
  public sealed class KyColumnsRow : KyRow {
    /// <summary>
    /// The row has no label, so the base gets "". Null values show as "".
    /// </summary>
    internal KyColumnsRow(string value, string maxValue) : base("") { ModLog.Every("KyColumnsRow.KyColumnsRow:7", 2, $"KyColumnsRow.KyColumnsRow"); Value = value ?? ""; MaxValue = maxValue ?? ""; }
    public string Value { get; private set; }
    public string MaxValue { get; private set; }
  }
}
