using System;
using System.Collections.Generic;
using ModLog = FenriRo.Common.ModLog;
using CoreLog = FenriRo.Core.CoreLog;

namespace FenriRo.Features.Hub.Contracts {
  // The one way a config page turns its ConfigFile sections into
  // columns. Pure data (testable): a categoried group's section key
  // is "Group - Category", so the group is everything before the
  // first separator. General is pinned first and DebugLog last.
  internal static class ConfigGroups {
    internal const string Separator = " - ";
    // Pinned column positions regardless of section order in the
    // file: the first group and the last group.
    internal const string First = "General";
    internal const string Last = "DebugLog";

    internal sealed class Group {
      internal Group(string name) { ModLog.Every("ConfigGroups.Group:183", 2, $"ConfigGroups.Group"); Name = name; }
      // The column caption.
      internal string Name { get; }
      internal List<string> Sections { get; } = new List<string>();
    }

    // The group part of a section key: everything before the first
    // separator, or the whole key. Null/empty comes back unchanged.
    internal static string NameOf(string section) {
      if (CoreLog.Due($"Group.NameOf", 2)) ModLog.Every($"Group.NameOf", 2, $"Group.NameOf(section={CoreLog.Shown(section)})");
      if (string.IsNullOrEmpty(section)) { if (CoreLog.Due("Group.NameOf:30", 2)) ModLog.Every("Group.NameOf:30", 2, $"Group.NameOf: returns {CoreLog.Shown(section)} (line 30)"); return section; }
      int at = section.IndexOf(Separator, StringComparison.Ordinal);
      // at > 0 keeps a key that starts with the separator whole. Example: "Audio - Music" gives
      // "Audio"; " - Music" stays as it is.
      var result = at > 0
        ? section.Substring(0, at)
        : section; if (CoreLog.Due("Group.NameOf:32", 2)) ModLog.Every("Group.NameOf:32", 2, $"Group.NameOf: returns {CoreLog.Shown(result)} (line 32)"); return result;
    }

    // Sections in file order, grouped case-sensitively. The result
    // is the column layout.
    internal static List<Group> Of(IEnumerable<string> sections) {
      if (CoreLog.Due($"Group.Of", 2)) ModLog.Every($"Group.Of", 2, $"Group.Of(sections={CoreLog.Shown(sections)})");
      List<Group> groups = new List<Group>();
      if (sections == null)
        { if (CoreLog.Due("Group.Of:43", 2)) ModLog.Every("Group.Of:43", 2, $"Group.Of: returns {CoreLog.Shown(groups)} (line 43)"); return groups; }
      foreach (string section in sections) {
        // Blank section keys get no column.
        if (string.IsNullOrEmpty(section)) continue;
        string name = NameOf(section);
        // Names match with ==, ordinal and case-sensitive, so "audio" and "Audio" become two
        // columns.
        Group group = groups.Find(g => g.Name == name);
        if (group == null) {
          group = new Group(name);
          groups.Add(group);
        }
        // A repeated section key is listed once.
        if (!group.Sections.Contains(section))
          group.Sections.Add(section);
      }
      // First moves to the front before Last moves to the end, and the rest keep first-seen order.
      // A missing General or DebugLog leaves the order as it is. With no groups the -1 target is
      // never used, because Move finds nothing.
      Move(groups, First, 0);
      Move(groups, Last, groups.Count - 1);
      { if (CoreLog.Due("Group.Of:55", 2)) ModLog.Every("Group.Of:55", 2, $"Group.Of: returns {CoreLog.Shown(groups)} (line 55)"); return groups; }
    }

    // The sections still listed on their own: every one the predicate
    // does not claim. A null predicate hides nothing.
    internal static List<string> Shown(
        IEnumerable<string> sections,
        Func<string, bool> replaced) {
      if (CoreLog.On) ModLog.Verbose($"Group.Shown(sections={CoreLog.Shown(sections)}, replaced={CoreLog.Shown(replaced)})");
      List<string> shown = new List<string>();
      if (sections == null)
        { if (CoreLog.On) ModLog.Verbose($"Group.Shown: returns {CoreLog.Shown(shown)} (line 66)"); return shown; }
      // Unlike Of, null or empty keys are passed through.
      foreach (string section in sections) {
        if (replaced == null || !replaced(section))
          shown.Add(section);
      }
      { if (CoreLog.On) ModLog.Verbose($"Group.Shown: returns {CoreLog.Shown(shown)} (line 69)"); return shown; }
    }

    // Reposition a named group to an index (clamped); the others keep
    // their first-seen order.
    static void Move(List<Group> groups, string name, int to) {
      if (CoreLog.Due($"Group.Move", 2)) ModLog.Every($"Group.Move", 2, $"Group.Move(groups={CoreLog.Shown(groups)}, name={CoreLog.Shown(name)}, to={CoreLog.Shown(to)})");
      Group group = groups.Find(g => g.Name == name);
      if (group == null) { if (CoreLog.Due("Group.Move:76", 2)) ModLog.Every("Group.Move:76", 2, "Group.Move: returns (line 76)"); return; }
      groups.Remove(group);
      // The target counts the list before removal, and after Remove, Min clamps it. Example: with
      // 3 groups, Last is targeted at 2; the list is now 2 long, so it is inserted at 2, the end.
      groups.Insert(Math.Min(to, groups.Count), group);
    }
  }
}
