using System;
using System.Text;
using System.Text.RegularExpressions;

namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>
    /// What turns an ordinary logged line into a recorder event: the Testing Lab
    /// reporting a test's result as <c>Test name: Passed</c> or
    /// <c>Test name: Failed - a reason</c>, and the Lab clearing its state.
    /// Also small helpers for naming and shortening a dump's reason.
    /// </summary>
    internal static class TriggerRules
    {
        /// <summary>The Testing Lab's logger name.</summary>
        internal const string LabSource = "DrakesTestLab";

        /// <summary>The exact line the Lab prints when it clears its state: a new run has started.</summary>
        internal const string LabReset = "Test state reset.";

        // A Lab result line; the reason after " - " is optional. The timeout keeps a
        // pathological line from stalling the caller.
        private static readonly Regex LabResult = new Regex(
            @"^Test (?<test>\S.*?): (?<result>Passed|Failed)(?: - (?<why>.*))?$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

        /// <summary>Whether a logged line is the Lab's result for a test; the parts when so.</summary>
        internal static bool TryLabResult(string source, string text, out string test, out bool failed, out string why)
        {
            test = null;
            failed = false;
            why = null;
            // Only lines from the Lab logger are parsed; every early exit answers false because
            // test is still null.
            if (source != LabSource || string.IsNullOrEmpty(text)) { return test != null; }
            Match m;
            // Trimmed first, so trailing whitespace or a newline does not stop the anchored match.
            try { m = LabResult.Match(text.Trim()); }
            catch (RegexMatchTimeoutException) { return test != null; }
            if (!m.Success) { return test != null; }
            test = m.Groups["test"].Value;
            failed = m.Groups["result"].Value == "Failed";
            // A result without " - reason" gives an empty why, not null.
            why = m.Groups["why"].Success ? m.Groups["why"].Value : "";
            return test != null;
        }

        /// <summary>The Lab clearing its state.</summary>
        internal static bool IsLabReset(string source, string text)
        {
            return source == LabSource && text != null && text.Trim() == LabReset;
        }

        /// <summary>A label safe in a file name: letters, digits and single dashes, lower-case, at most <paramref name="max"/>.</summary>
        internal static string Slug(string reason, int max = 40)
        {
            var sb = new StringBuilder();
            bool sep = false;
            string raw = reason ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Only ASCII letters and digits are kept; other Unicode letters count as
                // separators.
                if (char.IsLetterOrDigit(c) && c < 128)
                {
                    sb.Append(char.ToLowerInvariant(c));
                    sep = false;
                }
                else if (!sep && sb.Length > 0)
                {
                    sb.Append('-');
                    sep = true;
                }
                // The length is checked after each character, so the slug is at most max before
                // the dashes are trimmed.
                if (sb.Length >= max) { break; }
            }
            string s = sb.ToString().Trim('-');
            // A reason with no usable character names the file "dump".
            return s.Length == 0 ? "dump" : s;
        }

        /// <summary>The first line of a text, cut to <paramref name="max"/> characters. A dump should not hinge on a big line.</summary>
        internal static string Short(string text, int max)
        {
            string first = (text ?? "").Split('\n')[0].TrimEnd('\r');
            // A cut line gets "..." on top, so the result can be three characters longer than max.
            return first.Length <= max ? first : first.Substring(0, Math.Max(0, max)) + "...";
        }
    }
}
