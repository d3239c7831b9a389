using System;
using UnityEngine.UIElements;
using ModLog = FenriRo.Common.ModLog;

namespace FenriRo.Features.Hub.Contracts {
  // A contract row whose content is a control built by the module.
  public sealed class KyHostedRow : KyRow {
    /// <summary>
    /// Build is only stored here. The control is made when it is called, and Build may be null.
    /// </summary>
    internal KyHostedRow(Func<VisualElement> build) : base("") { ModLog.Every("KyHostedRow.KyHostedRow:10", 2, $"KyHostedRow.KyHostedRow"); Build = build; }
    public Func<VisualElement> Build { get; private set; }
  }
}
