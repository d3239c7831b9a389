using System.Collections.Generic;
using FenriRo.Core;

namespace FenriRo.Features.Items.Domain
{
    // KyItems: pure rules for adding build categories - which numbers are taken and what is
    // still missing. No Unity, no game types: ints in, ints out.
    internal static class BuildCategoryRules
    {
        // the first number after everything still listed, skipping the game's "all" value.
        internal static int NextNumber(IReadOnlyList<int> listed, int all)
        {
            // Example: listed {0,1,2,100} with all=100 gives a highest of 2, so the result is 3.
            // Listed {99,100} with all=100 gives 100, which is stepped over to 101. An empty or
            // null list gives 0, or 1 when all is 0.
            int next = Highest(listed, all) + 1;
            if (next == all) next++;
            if (CoreLog.On) CoreLog.Verbose($"BuildCategoryRules.NextNumber: {Count(listed)} listed, all={all} -> {next}");
            return next;
        }

        // the smallest number above every listed category, the game's "all" value aside.
        internal static int Slots(IReadOnlyList<int> listed, int all)
        {
            // Unlike NextNumber, this does not step over all. Listed {0..4} with all=5 returns 5.
            int slots = Highest(listed, all) + 1;
            if (CoreLog.Due("BuildCategoryRules.Slots", 5.0))
                CoreLog.Every("BuildCategoryRules.Slots", 5.0, $"BuildCategoryRules.Slots: {Count(listed)} listed, all={all} -> {slots}");
            return slots;
        }

        // entries in own but not in listed, in order - appended to the list so an existing tab
        // is never moved.
        internal static List<int> MissingValues(IReadOnlyList<int> listed, IReadOnlyList<int> own)
        {
            // A null listed is treated as empty, and a null own adds nothing.
            var have = new HashSet<int>(listed ?? new int[0]);
            var missing = new List<int>();
            if (own != null)
                foreach (int c in own)
                    if (have.Add(c)) missing.Add(c);
            if (CoreLog.Due("BuildCategoryRules.MissingValues", 5.0))
                CoreLog.Every("BuildCategoryRules.MissingValues", 5.0, $"BuildCategoryRules.MissingValues: {Count(own)} own, {missing.Count} missing");
            return missing;
        }

        // the same check by name; null names are skipped.
        internal static List<string> MissingNames(IReadOnlyList<string> listed, IReadOnlyList<string> own)
        {
            var have = new HashSet<string>(listed ?? new string[0]);
            var missing = new List<string>();
            if (own != null)
                foreach (string c in own)
                    if (c != null && have.Add(c)) missing.Add(c);
            if (CoreLog.Due("BuildCategoryRules.MissingNames", 5.0))
                CoreLog.Every("BuildCategoryRules.MissingNames", 5.0, $"BuildCategoryRules.MissingNames: {(own == null ? 0 : own.Count)} own, {missing.Count} missing");
            return missing;
        }

        static int Highest(IReadOnlyList<int> listed, int all)
        {
            int hi = -1;
            if (listed != null)
                foreach (int c in listed)
                    if (c != all && c > hi) hi = c;
            if (CoreLog.Due("BuildCategoryRules.Highest", 5.0))
                CoreLog.Every("BuildCategoryRules.Highest", 5.0, $"BuildCategoryRules.Highest: {Count(listed)} listed, all={all} -> {hi}");
            return hi;
        }

        static int Count(IReadOnlyList<int> list)
        {
            CoreLog.Every("BuildCategoryRules.Count:132", 2.0, "BuildCategoryRules.Count returns");
            return list == null ? 0 : list.Count;
        }
    }
}
