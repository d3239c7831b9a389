/*
 * Carries one drop-down setting row: the label goes to the KyRow base, Choices and Selected are
 * never null after construction, and Chosen is stored as given, possibly null.
 */
using System;
using System.Collections.Generic;
using ModLog = FenriRo.Common.ModLog;
using CoreLog = FenriRo.Core.CoreLog;

namespace FenriRo.Features.Hub.Contracts {
  // A setting row: a label plus its list of choices.
  public sealed class KyChoiceRow : KyRow {
    internal KyChoiceRow(
        string label, IList<KyChoice> choices, string selected,
        Action<string> chosen) : base(label) {
      if (CoreLog.On) ModLog.Verbose($"KyChoiceRow.KyChoiceRow(label={CoreLog.Shown(label)}, choices={CoreLog.Shown(choices)}, selected={CoreLog.Shown(selected)})");
      Choices = choices ?? new List<KyChoice>();
      // An empty selection can still match a KyChoice built with a null id, because that
      // constructor also stores a null id as empty.
      Selected = selected ?? "";
      Chosen = chosen;
    }
    public IList<KyChoice> Choices { get; private set; }
    public string Selected { get; private set; }
    public Action<string> Chosen { get; private set; }
  }
}
