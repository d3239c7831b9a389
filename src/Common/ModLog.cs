using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace FenriRo.Common
{
    public static class ModLog
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string LineFormat = "{0} - {1}";
        private const string SessionText = "NEW LOG SESSION STARTS HERE";
        private const string ExpectedPrefix = "expected warning (test): ";

        /// <summary>
        /// One clock shared by every mod. Its seconds drive the repeat window and Every, not wall
        /// time.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // A passing CHECK is written once per label, then only counted for CheckOkSeconds.
        // The count is attached to the next written pass of the same label:
        // "CHECK ok: ... [N more of this check ok in the last 30 s not written]".
        // A failing CHECK is always written.
        private const double CheckOkSeconds = 30.0;

        // The same level and text within this window is written once.
        private const double RepeatWindowSeconds = 2.5;

        // Cap on the remembered repeats. Past that, stamps that can no longer repeat are dropped.
        private const int MaxRemembered = 4000;

        public static bool DebugOn
        {
            // Must not be inlined, or GetCallingAssembly would report the caller's caller and read
            // another mod's debug switch.
            [MethodImpl(MethodImplOptions.NoInlining)] get { return IsDebugOn(ModContexts.For(Assembly.GetCallingAssembly())); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Init(ManualLogSource source, string modName, Func<bool> debugOn)
        {
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            ctx.Source = source;
            // The name is set before the session marker is written, because a missing source is
            // created under ctx.Name on that first write.
            if (!string.IsNullOrEmpty(modName)) ctx.Name = modName;
            ctx.DebugOn = debugOn;
            StartSession(ctx);
            // With a null source on the first Init, the marker write creates a source named after
            // the mod, so this returns false. On a later Init with null it returns true.
            return ctx.Source == source;
        }

        private static void StartSession(ModContext ctx)
        {
            // The marker is written once per context. A second Init swaps the source and switch
            // without writing it again.
            if (ctx.SessionStarted) return;
            ctx.SessionStarted = true;
            // The session marker is written at Info.
            Info(ctx, SessionText);
        }

        private static ManualLogSource Source(ModContext ctx)
        {
            // The name is fixed at creation, so a later rename does not rename an already created
            // source.
            return ctx.Source ?? (ctx.Source = BepInEx.Logging.Logger.CreateLogSource(ctx.Name));
        }

        private static string Line(string message)
        {
            return string.Format(CultureInfo.InvariantCulture, LineFormat,
                DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture),
                message ?? "(null)");
        }

        // NoInlining: these are the public entry points, so "the mod" is exactly this
        // frame's caller and its own log is written.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string message) { Write(ModContexts.For(Assembly.GetCallingAssembly()), LogLevel.Info, message); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string message) { Write(ModContexts.For(Assembly.GetCallingAssembly()), LogLevel.Warning, message); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message) { Write(ModContexts.For(Assembly.GetCallingAssembly()), LogLevel.Error, message); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Verbose(string message)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            if (IsDebugOn(c)) Info(c, message);
        }

        // Verbose warning - expected-state diagnostics. Logged at WARNING only while the mod's
        // debug option is on, so a remote log catches it without riding along in normal play.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void VerboseWarn(string message)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            if (IsDebugOn(c)) Warn(c, message);
        }

        internal static void Info(ModContext c, string message) { Write(c, LogLevel.Info, message); }
        internal static void Warn(ModContext c, string message) { Write(c, LogLevel.Warning, message); }
        internal static void Error(ModContext c, string message) { Write(c, LogLevel.Error, message); }

        internal static void Verbose(ModContext c, string message)
        {
            if (IsDebugOn(c)) Info(c, message);
        }

        internal static void VerboseWarn(ModContext c, string message)
        {
            if (IsDebugOn(c)) Warn(c, message);
        }

        /// <summary>
        /// Declares that a WARNING with this text is expected, and returns a handle that
        /// closes the declaration when disposed.
        /// While declared, the warning is written as an INFO with a prefix, so a normal
        /// session's logs carry no warnings for deliberate negative tests.
        /// </summary>
        public static ExpectedWarning ExpectWarning(string text)
        {
            return ExpectedWarning.Open(text);
        }

        // NoInlining: the caller's own assembly picks the log that is written.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Check(string what, double actual, double expected, double tolerance, string unit)
        {
            return Check(ModContexts.For(Assembly.GetCallingAssembly()), what, actual, expected, tolerance, unit);
        }

        internal static bool Check(ModContext c, string what, double actual, double expected, double tolerance, string unit)
        {
            double delta = actual - expected;
            // A NaN actual, or a NaN expected (which gives a NaN delta), always fails. The sign of
            // tolerance is ignored: 10.2 against 10 with -0.25 gives a delta of 0.2, a pass.
            bool pass = !double.IsNaN(actual) && Math.Abs(delta) <= Math.Abs(tolerance);
            string text = what + " = " + Num(actual) + Unit(unit)
                + " (expected " + Num(expected) + " +- " + Num(Math.Abs(tolerance)) + Unit(unit) + ")";
            if (pass) CheckOk(c, what, text);
            else
            {
                Warn(c, "CHECK OFF: " + text + ", off by " + Num(delta) + Unit(unit));
                // Listeners are told even when the warning line was dropped as a repeat.
                RaiseCheckOff(c, text + ", off by " + Num(delta) + Unit(unit));
            }
            return pass;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckRange(string what, double actual, double min, double max, string unit)
        {
            return CheckRange(ModContexts.For(Assembly.GetCallingAssembly()), what, actual, min, max, unit);
        }

        internal static bool CheckRange(ModContext c, string what, double actual, double min, double max, string unit)
        {
            // Both bounds are inclusive. With min above max every value fails.
            bool pass = !double.IsNaN(actual) && actual >= min && actual <= max;
            string text = what + " = " + Num(actual) + Unit(unit)
                + " (expected " + Num(min) + " .. " + Num(max) + Unit(unit) + ")";
            if (pass) CheckOk(c, what, text);
            else
            {
                Warn(c, "CHECK OFF: " + text);
                RaiseCheckOff(c, text);
            }
            return pass;
        }

        private static void CheckOk(ModContext c, string what, string text)
        {
            Dictionary<string, KeyValuePair<long, int>> seen = c.OkSeen;
            // With debug off a pass is neither written nor counted.
            if (!IsDebugOn(c)) return;

            // Passes can happen every frame, so the time is the Stopwatch timestamp, read
            // against Stopwatch.Frequency.
            long now = Stopwatch.GetTimestamp();
            KeyValuePair<long, int> last;
            lock (c.RepeatLock)
            {
                if (seen.TryGetValue(what, out last)
                    && (now - last.Key) / (double)Stopwatch.Frequency < CheckOkSeconds)
                {
                    seen[what] = new KeyValuePair<long, int>(last.Key, last.Value + 1);
                    return;
                }

                // Past 500 labels every count is lost, and each label writes again on its next pass.
                if (seen.Count > 500) seen.Clear(); // bound for dynamically built labels

                seen[what] = new KeyValuePair<long, int>(now, 0);
            }
            // For a label not yet seen, last is the default, so the count is 0 and no suffix is
            // added. A pass at t=0 is written; 12 more by t=30 are counted; a pass at t=31 is
            // written with "[12 more ...]".
            Info(c, "CHECK ok: " + text + MoreOfThisCheck(last.Value));
        }

        private static string MoreOfThisCheck(int left)
        {
            if (left <= 0) return "";
            return " [" + left + " more of this check ok in the last " + CheckOkSeconds.ToString("0") + " s not written]";
        }

        // Doubles print for people: at most three decimals, invariant culture, so live logs
        // stay readable.
        private static string Num(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        // The unit follows each number, separated by a space.
        private static string Unit(string unit) { return string.IsNullOrEmpty(unit) ? "" : " " + unit; }

        internal static bool IsDebugOn(ModContext c)
        {
            // Only a NullReferenceException from the delegate becomes false. Any other exception
            // reaches the caller.
            try { return c.DebugOn != null && c.DebugOn(); }
            catch (NullReferenceException) { return false; }
        }

        internal static bool ResetRepeats(ModContext c)
        {
            lock (c.RepeatLock)
            {
                c.LastWritten.Clear(); // empties LastWritten
                return c.LastWritten.Count == 0; // returns whether it is now empty
            }
        }

        internal static bool IsRepeat(ModContext c, LogLevel level, string message)
        {
            Dictionary<string, double> lastWritten = c.LastWritten;
            // Errors are never suppressed.
            if (level == LogLevel.Error) return false;
            // The level is part of the key, so the same text at Info and at Warning is limited
            // separately.
            string key = ((int)level) + "|" + (message ?? "");
            double now = Clock.Elapsed.TotalSeconds;
            lock (c.RepeatLock)
            {
                double then;
                bool repeat = lastWritten.TryGetValue(key, out then) && now - then < RepeatWindowSeconds;
                // The stamp moves only when a line is written. Calls at t=0, 1, 2 and 3 s write at
                // 0 and 3.
                if (!repeat) lastWritten[key] = now;
                // Only stamps at least 2.5 s old are dropped. If all of them are fresh, the set
                // stays above the cap.
                if (lastWritten.Count > MaxRemembered) DropOld(lastWritten, now);
                return repeat;
            }
        }

        // Drops the stamps that can no longer appear as a repeat (long past the window), so the
        // set does not grow with server uptime.
        private static void DropOld(Dictionary<string, double> lastWritten, double now)
        {
            var stale = new List<string>();
            foreach (var kv in lastWritten) if (now - kv.Value >= RepeatWindowSeconds) stale.Add(kv.Key);
            foreach (var k in stale) lastWritten.Remove(k);
        }

        private static void Write(ModContext c, LogLevel level, string message)
        {
            try
            {
                // Absorption runs before the repeat test, so the prefixed Info line is what gets
                // rate-limited.
                if (level == LogLevel.Warning && ExpectedWarning.Absorb(message))
                {
                    // Declared expected: the log carries no WARNING for a
                    // deliberate negative test.
                    level = LogLevel.Info;
                    message = ExpectedPrefix + message;
                }
                if (IsRepeat(c, level, message)) return;
                Source(c).Log(level, Line(message));
            }
            catch (ObjectDisposedException) { }
            catch (Exception) { }
        }

        // Notified after a CHECK OFF warning is written.
        internal static event Action<ModContext, string> CheckOffWritten;
        /// <summary>
        /// Raised for STATE, DECISION and STATUS lines, even when debug is off and the line itself
        /// is not written.
        /// </summary>
        internal static event Action<ModContext, string> NoteWritten;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool State(string what, string from, string to, string reason)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            string line = "STATE " + (what ?? "?") + ": " + (from ?? "-") + " -> " + (to ?? "-")
                + (string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")");
            Verbose(c, line);
            RaiseNote(c, line);
            // True when the values differ by ordinal comparison. Two nulls count as equal.
            return !string.Equals(from, to, StringComparison.Ordinal);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Decision(string what, string outcome, string inputs)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            string line = "DECISION " + (what ?? "?") + " -> " + (outcome ?? "(none)")
                + (string.IsNullOrEmpty(inputs) ? "" : " (" + inputs + ")");
            Verbose(c, line);
            RaiseNote(c, line);
            // Returns the outcome so the call can wrap an expression.
            return outcome;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Every(string key, double seconds, string text)
        {
            return Every(ModContexts.For(Assembly.GetCallingAssembly()), key, seconds, text);
        }

        // The same at the usual interval of 2 seconds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Every(string key, string text)
        {
            return Every(ModContexts.For(Assembly.GetCallingAssembly()), key, 2.0, text);
        }

        private static bool Every(ModContext c, string key, double seconds, string text)
        {
            // The key is stamped whether or not debug is on, so the interval runs in normal play
            // too.
            bool due = TakeDue(c, key, seconds);
            if (due)
            {
                string line = "STATUS " + (key ?? "?") + ": " + text;
                Verbose(c, line);
                RaiseNote(c, line);
            }
            return due;
        }

        // Peeks without stamping, so a caller can skip building an expensive message
        // before passing it to Every.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDue(string key, double seconds)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            lock (c.RepeatLock)
            {
                double last;
                // A null key shares the "" slot with Every. A negative interval counts as zero and
                // is always due.
                return !c.EveryLast.TryGetValue(key ?? "", out last) || Clock.Elapsed.TotalSeconds - last >= Math.Max(0.0, seconds);
            }
        }

        private static bool TakeDue(ModContext c, string key, double seconds)
        {
            string keyOrEmpty = key ?? "";
            double now = Clock.Elapsed.TotalSeconds;
            lock (c.RepeatLock)
            {
                double last;
                bool due = !c.EveryLast.TryGetValue(keyOrEmpty, out last) || now - last >= Math.Max(0.0, seconds);
                if (due)
                {
                    // Past the cap the whole set is cleared, so every key becomes due again.
                    if (c.EveryLast.Count > MaxRemembered) c.EveryLast.Clear();
                    c.EveryLast[keyOrEmpty] = now;
                }
                return due;
            }
        }

        private static void RaiseNote(ModContext c, string text)
        {
            // The delegate is copied first, so an unsubscribe between the test and the call cannot
            // leave a null delegate.
            Action<ModContext, string> h = NoteWritten;
            if (h == null) return;
            // A throwing listener also stops the listeners after it in the invocation list for
            // this raise.
            try { h(c, text); }
            catch (InvalidOperationException) { }
            catch (Exception) { }                  // a listener must never break logging, and never another mod's logging
        }

        private static void RaiseCheckOff(ModContext c, string text)
        {
            Action<ModContext, string> h = CheckOffWritten;
            if (h == null) return;
            try { h(c, text); }
            catch (InvalidOperationException) { }
            catch (Exception) { }                  // a listener must never break logging, and never another mod's logging
        }
    }
}
