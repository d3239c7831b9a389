using FenriRo.Core;
using System;
using System.Collections.Generic;

namespace FenriRo.Features.Hub.Domain {
  // Pad navigation as pure decisions: the first control, the next
  // control in a direction, stepping through an option list, parsing
  // a button combo and the hold-to-repeat test.
  internal static class PadRules {
    internal const string DefaultCombo = "JoyLTrigger+JoyLBumper+JoyBack";

    // The least distance a candidate must lie ahead to count, and the
    // row tolerance when picking the first control.
    private const float Ahead = 1f;
    private const float SideWeight = 2f; // off-axis counts double

    /// <summary>
    /// Index of the control to start on: the topmost by Y, and among rows within Ahead of each
    /// other, the leftmost by X. It compares the X/Y edges, not the centers. A null or empty list
    /// gives -1.
    /// </summary>
    internal static int First(
        IReadOnlyList<PadBox> boxes) {
      int pick = -1;
      for (int i = 0; boxes != null && i < boxes.Count; i++) {
        if (pick < 0) {
          pick = i;
        } else if (boxes[i].Y < boxes[pick].Y - Ahead
                   || (Math.Abs(boxes[i].Y - boxes[pick].Y)
                       <= Ahead
                       && boxes[i].X < boxes[pick].X)) {
          pick = i; // higher up; leftmost on near-equal rows
        }
      }
      if (CoreLog.IsOn())
        CoreLog.Verbose($"PadRules.First: {(boxes == null ? 0 : boxes.Count)}"
            + $" control(s) -> {pick}");
      return pick;
    }

    /// <summary>
    /// Index of the nearest control in dir. An out-of-range current, including the -1 from First,
    /// restarts at First. An empty list gives -1.
    /// </summary>
    internal static int Next(
        IReadOnlyList<PadBox> boxes, int current, PadDir dir) {
      if (boxes == null || boxes.Count == 0) { if (CoreLog.On) CoreLog.Every("PadRules.Next:61", 2, $"PadRules.Next: returns -1 (line 61) - inputs (boxes={boxes}, current={current}, dir={dir})"); return -1; }
      if (current < 0 || current >= boxes.Count) { int first = First(boxes); if (CoreLog.On) CoreLog.Every("PadRules.Next:62", 2, $"PadRules.Next: returns {first} (line 62)"); return first; }

      PadBox from = boxes[current];
      int best = Best(boxes, current, dir, from);
      if (CoreLog.IsOn()) CoreLog.Verbose(
        $"PadRules.Next: from {current} {from} {dir} "
        + $"-> {best}{(best == current ? " (nothing that way)" : $" {boxes[best]}")}");
      return best;
    }

    /// <summary>
    /// The lowest score wins, and ties keep the earlier index. When every candidate scores
    /// float.MaxValue, the strict less-than never fires and current comes back, meaning nothing
    /// lies that way.
    /// </summary>
    static int Best(
        IReadOnlyList<PadBox> boxes, int current, PadDir dir,
        PadBox from) {
      int best = current;
      float bestScore = float.MaxValue;
      for (int i = 0; i < boxes.Count; i++) {
        if (i == current) continue;
        float score = Score(from, boxes[i], dir);
        if (score < bestScore) { bestScore = score; best = i; }
      }
      if (CoreLog.On) CoreLog.Verbose($"PadRules.Best: returns {best} (current {current}, {dir})");
      return best;
    }

    /// <summary>
    /// The score is the distance ahead plus a doubled sideways penalty. Example moving Down: a
    /// control 10 below with no overlap and centers 4 apart scores 10 + 4*2 = 18. One 15 below that
    /// overlaps scores 15 and wins.
    /// </summary>
    static float Score(PadBox from, PadBox to, PadDir dir) {
      if (CoreLog.On) CoreLog.Every($"PadRules.Score", 2, $"PadRules.Score(from={from}, to={to}, dir={dir})");
      bool vertical =
          dir == PadDir.Up || dir == PadDir.Down;
      // overlap on the cross axis counts as lined up; otherwise the
      // off-axis distance is center to center
      float ahead = dir == PadDir.Down
        ? to.CenterY - from.CenterY
        : dir == PadDir.Up
        ? from.CenterY - to.CenterY
        : dir == PadDir.Right
        ? to.CenterX - from.CenterX
        : from.CenterX - to.CenterX;
      // Anything less than Ahead in front (behind or level) is ruled out.
      if (ahead < Ahead) { var ruledOut = float.MaxValue; if (CoreLog.On) CoreLog.Every("PadRules.Score:88", 2, $"PadRules.Score: returns {ruledOut} (line 88)"); return ruledOut; }
      bool overlap = vertical
        ? to.X < from.X + from.W && from.X < to.X + to.W
        : to.Y < from.Y + from.H && from.Y < to.Y + to.H;
      float side = vertical
        ? to.CenterX - from.CenterX
        : to.CenterY - from.CenterY;
      float sideways = overlap ? 0 : Math.Abs(side);
      float result = ahead + sideways * SideWeight;
      if (CoreLog.On) CoreLog.Every("PadRules.Score:91", 2, $"PadRules.Score: returns {result} (line 91)"); return result;
    }

    // Cycle through an option list (dropdown stick-step).
    internal static string Step(
        IReadOnlyList<string> items, string current, int step) {
      if (items == null || items.Count == 0) { if (CoreLog.On) CoreLog.Every("PadRules.Step:97", 2, $"PadRules.Step: returns null (line 97) - inputs (items={items}, current={current}, step={step})"); return null; }
      int at = -1;
      // When an item repeats, the first ordinal match wins.
      for (int i = 0; i < items.Count; i++)
        if (string.Equals(items[i], current,
              StringComparison.Ordinal)) { at = i; break; }
      // An unknown or null current lands on the first item. The double modulo keeps negative steps
      // in range: with 3 items, at 0, step -1 gives ((-1 % 3) + 3) % 3 = 2, the last item.
      string moved = (at < 0
          ? items[0]
          : items[((at + step) % items.Count + items.Count)
              % items.Count]);
      if (CoreLog.IsOn())
        CoreLog.Verbose($"PadRules.Step: '{current}' {step:+0;-0} of"
            + $" {items.Count} -> '{moved}'");
      return moved;
    }

    // A combo needs at least two '+'-separated keys: the last one is
    // pressed, the rest are held. Anything shorter falls back to the
    // default combo.
    internal static bool TryParseCombo(
        string text, out string[] held, out string press) {
      List<string> tokens = new List<string>();
      // Blank chunks are dropped, so "A++B " parses as hold A, press B.
      foreach (string chunk in (text ?? "").Split('+'))
        if (chunk.Trim().Length > 0)
          tokens.Add(chunk.Trim());
      // Even on fallback both outs are filled from the default, so callers can use them when this
      // returns false.
      bool isCombo = tokens.Count >= 2;
      if (!isCombo) {
        tokens.Clear();
        tokens.AddRange(DefaultCombo.Split('+'));
      }
      press = tokens[tokens.Count - 1];
      tokens.RemoveAt(tokens.Count - 1);
      held = tokens.ToArray();
      if (CoreLog.IsOn())
        CoreLog.Verbose(
            $"PadRules.TryParseCombo('{text}'): "
            + (isCombo ? "" : "not a combo, default used - ")
            + $"hold {string.Join("+", held)}, press {press}");
      return isCombo;
    }

    // The shared repeat test: fires on the press itself, then when the
    // held time crossed a delay/interval tick since the previous round -
    // measured from `heldBefore`, the elapsed at the last round, so any
    // frame time is honoured.
    internal static bool RepeatFires(
        float heldBefore, float heldNow, float delay, float interval) {
      if (CoreLog.On) CoreLog.Every($"PadRules.RepeatFires", 2, $"PadRules.RepeatFires(heldBefore={heldBefore}, heldNow={heldNow}, delay={delay}, interval={interval})");
      // Not held: never fires.
      if (heldNow <= 0) { var fires = heldNow > 0; if (CoreLog.On) CoreLog.Every("PadRules.RepeatFires:129", 2, $"PadRules.RepeatFires: returns {fires} (line 129)"); return fires; }
      // First round of a hold: the press itself fires.
      if (heldBefore <= 0) { var fires = heldNow > 0; if (CoreLog.On) CoreLog.Every("PadRules.RepeatFires:130", 2, $"PadRules.RepeatFires: returns {fires} (line 130)"); return fires; }
      // Before the delay, or with no positive interval, no repeat fires.
      if (heldNow < delay || interval <= 0) { var fires = heldNow < 0; if (CoreLog.On) CoreLog.Every("PadRules.RepeatFires:131", 2, $"PadRules.RepeatFires: returns {fires} (line 131)"); return fires; }
      // This is the tick reached at the previous round, or -1 while still before the delay.
      // Example with delay 0.5 and interval 0.1: 0.45 to 0.52 goes from -1 to tick 0 and fires.
      // 0.52 to 0.75 goes from 0 to 2 and fires once, not twice.
      int before = heldBefore < delay
        ? -1 : (int)Math.Floor((heldBefore - delay) / interval);
      var result = (int)Math.Floor((heldNow - delay) / interval)
               > before;
      if (CoreLog.On) CoreLog.Every("PadRules.RepeatFires:134", 2, $"PadRules.RepeatFires: returns {result} (line 134)"); return result;
    }
  }
}
