using System;
using System.Collections.Generic;
using ModLog = FenriRo.Common.ModLog;
using CoreLog = FenriRo.Core.CoreLog;

namespace FenriRo.Features.Hub.Contracts {
  // One column of a row: text, button or drop-down. A button can
  // carry a confirmation question with two answers.
  public sealed class KyCell {
    /// <summary>
    /// Every string starts as "", so only Clicked, Chosen and Choices can be null on a cell. Only
    /// Drop sets Choices.
    /// </summary>
    private KyCell() {
      ModLog.Every("KyCell.KyCell:16", 2, $"KyCell.KyCell");
      Text = ""; ConfirmText = ""; YesText = ""; NoText = ""; Selected = "";
    }

    public bool IsRich { get; private set; }
    public string Text { get; private set; }
    public Action Clicked { get; private set; }
    public string ConfirmText { get; private set; }
    public string YesText { get; private set; }
    public string NoText { get; private set; }

    // Drop-down cells: the choices, the selected Id, and Chosen,
    // which fires with the picked Id.
    public IList<KyChoice> Choices { get; private set; }
    public string Selected { get; private set; }
    public Action<string> Chosen { get; private set; }

    // The cell kinds:
    internal enum Kinds { Text, Button, Drop }
    /// <summary>
    /// Each factory sets this; the private constructor leaves it at Text.
    /// </summary>
    internal Kinds Kind;

    public static KyCell Label(string text) {
      ModLog.Every("KyCell.Label:54", 2, $"KyCell.Label returns");
      return new KyCell { Kind = Kinds.Text, Text = text ?? "" };
    }
    public static KyCell Rich(string text) {
      ModLog.Every("KyCell.Rich:60", 2, $"KyCell.Rich returns");
      return new KyCell { Kind = Kinds.Text, Text = text ?? "", IsRich = true };
    } // real per-character markup
    public static KyCell Button(string label, Action clicked) {
      ModLog.Every("KyCell.Button:66", 2, $"KyCell.Button returns");
      return new KyCell { Kind = Kinds.Button, Text = label ?? "", Clicked = clicked };
    }
    public static KyCell Drop(
        IList<KyChoice> choices, string selected, Action<string> chosen) {
      if (CoreLog.On) ModLog.Verbose($"KyCell.Drop(choices={CoreLog.Shown(choices)}, selected={CoreLog.Shown(selected)}, chosen={CoreLog.Shown(chosen)})");
      // A null choice list becomes empty and a null selection becomes "". That matches only a
      // choice whose Id is "".
      var result = new KyCell {
        Kind = Kinds.Drop,
        Choices = choices ?? new List<KyChoice>(),
        Selected = selected ?? "",
        Chosen = chosen
      }; if (CoreLog.On) ModLog.Verbose($"KyCell.Drop: returns {CoreLog.Shown(result)} (line 237)"); return result;
    }

    // Button cells only: sets the confirmation question and its two
    // answers. Returns `this` for fluent use in a row's cells list.
    public KyCell Confirm(string question, string yes, string no) {
      if (CoreLog.On) ModLog.Verbose($"KyCell.Confirm(question={CoreLog.Shown(question)}, yes={CoreLog.Shown(yes)}, no={CoreLog.Shown(no)})");
      // Null answers become "", like the defaults.
      ConfirmText = question ?? "";
      YesText = yes ?? "";
      NoText = no ?? "";
      KyCell result = this; if (CoreLog.On) ModLog.Verbose($"KyCell.Confirm: returns {CoreLog.Shown(result)} (line 245)"); return result;
    }
  }
}
