using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace FenriRo.Common
{
    /// <summary>
    /// Log helpers. Every line starts with its time, and each calling mod writes through its own
    /// log source, resolved from the calling assembly's ModContext on every call.
    /// </summary>
    public static class ModLog
    {
        // A log line's time stamp
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        // A log line starts with its time
        private const string LineFormat = "{0} - {1}";
        // The text of the session header
        private const string SessionText = "NEW LOG SESSION STARTS HERE";
        // A passing check is written at most once per this many seconds
        private const double CheckOkSeconds = 30;
        // A line repeated within this many seconds is not written again
        private const double RepeatWindowSeconds = 2.5;
        // How many distinct lines the repeat table remembers before old ones are dropped
        private const int MaxRemembered = 4000;


        /// <summary>
        /// Binds the caller's own context to a log source, a name and a debug switch, and writes the
        /// session header once per context.
        /// </summary>
        /// <returns>True when the given source is now the caller's.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Init(ManualLogSource source, string modName, Func<bool> debugOn)
        {
            // Each calling assembly gets its own context, so two mods calling Init never share a
            // source, name or debug switch.
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            c.Source = source;
            // A null or empty name leaves the context's existing name in place, which is the name
            // Source uses when it creates a log source later.
            if (!String.IsNullOrEmpty(modName)) c.Name = modName;
            c.DebugOn = debugOn;
            // The header goes out after the source is bound, so it is written through the given
            // source rather than a newly created one.
            StartSession(c);
            // False here means the source did not end up on the context, so the caller knows its
            // own source is not the one in use.
            return c.Source == source;
        }

        private static void StartSession(ModContext ctx)
        {
            // Init may be called more than once for one context, for example after a reload; this
            // guard keeps the header from being written twice.
            if (ctx.SessionStarted) return;             // the session header goes out once per context
            ctx.SessionStarted = true;
            Info(ctx, SessionText);
        }

        // The source for this context, created on first use under its name
        private static ManualLogSource Source(ModContext ctx)
        {
            // Logging before Init still works: a source is created under the context's current
            // name and is kept from then on.
            if (ctx.Source == null) ctx.Source = Logger.CreateLogSource(ctx.Name);
            return ctx.Source;
        }

        // One whole log line, time first
        private static string Line(string message)
        {
            // Invariant culture keeps the time stamp and numbers the same whatever the player's
            // locale, so lines stay comparable across machines.
            return String.Format(CultureInfo.InvariantCulture, LineFormat,
                DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture), message ?? "(null)");
        }

        /// <summary>A normal message, written through the calling mod's log source.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Info(string message) { Write(ModContexts.For(Assembly.GetCallingAssembly()), LogLevel.Message, message); }

        /// <summary>A warning message, written through the calling mod's log source.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string message) { Write(ModContexts.For(Assembly.GetCallingAssembly()), LogLevel.Warning, message); }

        /// <summary>An error message, written through the calling mod's log source.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message) { Write(ModContexts.For(Assembly.GetCallingAssembly()), LogLevel.Error, message); }

        /// <summary>A normal message, written only while the calling mod's debug logging is on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Verbose(string message)
        {
            // Resolving the context here, not inside the internal overload, keeps
            // GetCallingAssembly pointing at the mod rather than at this assembly; NoInlining
            // protects the same thing.
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            if (IsDebugOn(c)) Info(c, message);
        }

        /// <summary>A warning message, written only while the calling mod's debug logging is on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void VerboseWarn(string message)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            if (IsDebugOn(c)) Warn(c, message);
        }

        internal static void Info(ModContext c, string message) { Write(c, LogLevel.Message, message); }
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
        /// Compares a measured value with the expected one. A miss is written as a "CHECK OFF" warning and
        /// raised to CheckOffWritten; a pass is written as "CHECK ok" only with debug logging on, at most
        /// once per CheckOkSeconds per check name.
        /// </summary>
        /// <returns>True when they agree within the tolerance.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Check(string what, double actual, double expected, double tolerance, string unit)
        {
            return Check(ModContexts.For(Assembly.GetCallingAssembly()), what, actual, expected, tolerance, unit);
        }

        internal static bool Check(ModContext c, string what, double actual, double expected, double tolerance, string unit)
        {
            double diff = actual - expected;
            // NaN never passes, because every comparison with NaN is false. The tolerance is taken
            // as absolute, so a negative tolerance still widens the band. Example: actual 10.2,
            // expected 10, tolerance -0.5 passes, off by 0.2.
            bool ok = !Double.IsNaN(actual) && Math.Abs(diff) <= Math.Abs(tolerance);
            string detail = what + " = " + Num(actual) + Unit(unit) + " (expected " + Num(expected)
                + " +- " + Num(Math.Abs(tolerance)) + Unit(unit) + ")";
            if (ok) CheckOk(c, what, detail);
            else { Warn(c, "CHECK OFF: " + detail + ", off by " + Num(diff) + Unit(unit)); RaiseCheckOff(c, detail + ", off by " + Num(diff) + Unit(unit)); }
            return ok;
        }

        /// <summary>
        /// The same check for a quantity whose correct value is a range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckRange(string what, double actual, double min, double max, string unit)
        {
            return CheckRange(ModContexts.For(Assembly.GetCallingAssembly()), what, actual, min, max, unit);
        }

        internal static bool CheckRange(ModContext c, string what, double actual, double min, double max, string unit)
        {
            // Both bounds are inclusive. If min is greater than max, nothing passes.
            bool ok = !Double.IsNaN(actual) && actual >= min && actual <= max;
            string detail = what + " = " + Num(actual) + Unit(unit) + " (expected " + Num(min)
                + " .. " + Num(max) + Unit(unit) + ")";
            if (ok) CheckOk(c, what, detail);
            else { Warn(c, "CHECK OFF: " + detail); RaiseCheckOff(c, detail); }
            return ok;
        }

        // One passing check, keyed by the check's name - repeated passes within CheckOkSeconds are counted,
        // not written, and the count is reported on the next line that is written
        private static void CheckOk(ModContext c, string what, string text)
        {
            // The table is read before the debug test, yet passes are only counted while debug
            // logging is on, so counts from time spent with debug off are never added.
            Dictionary<string, KeyValuePair<long, int>> OkSeen = c.OkSeen;
            if (!IsDebugOn(c)) return;
            long now = Stopwatch.GetTimestamp();
            KeyValuePair<long, int> seen;
            lock (c.RepeatLock)
            {
                if (OkSeen.TryGetValue(what, out seen)
                    && (now - seen.Key) / (double)Stopwatch.Frequency < CheckOkSeconds) { OkSeen[what] = new KeyValuePair<long, int>(seen.Key, seen.Value + 1); return; }
                // Clearing the whole table loses the pending counts, and the next pass of every check
                // is written at once.
                if (OkSeen.Count > 500) OkSeen.Clear();            // memory is kept bounded
                OkSeen[what] = new KeyValuePair<long, int>(now, 0);
            }
            // Example: a check passes at 0 s, then 4 more times before 30 s, then again at 31 s.
            // The line at 31 s ends with "[4 more ... not written]". Seen.Value is 0 when the key
            // was new.
            Info(c, "CHECK ok: " + text + (seen.Value > 0 ? " [" + seen.Value + " more of this check ok in the last " + CheckOkSeconds.ToString("0") + " s not written]" : ""));
        }

        // Up to 3 decimal places, invariant culture
        private static string Num(double v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>The text written after a check's number.</summary>
        /// <param name="unit">The unit, e.g. "px".</param>
        /// <returns>A leading space and the unit, or an empty string.</returns>
        private static string Unit(string unit)
        {
            return String.IsNullOrEmpty(unit) ? "" : " " + unit;
        }

        /// <summary>True while the calling mod's own debug logging is on.</summary>
        public static bool DebugOn { [MethodImpl(MethodImplOptions.NoInlining)] get { return IsDebugOn(ModContexts.For(Assembly.GetCallingAssembly())); } }

        internal static bool IsDebugOn(ModContext c)
        {
            // A debug switch that throws NullReferenceException, for example one that reads a
            // config entry not yet bound, counts as off instead of breaking the log call. Other
            // exceptions still propagate.
            try { return c.DebugOn != null && c.DebugOn(); }
            catch (NullReferenceException) { return false; }
        }

        internal static bool ResetRepeats(ModContext c)
        {
            lock (c.RepeatLock)
            {
                c.LastWritten.Clear();
                // Returns true once the table is empty, so any line can be written again at once.
                return c.LastWritten.Count == 0;
            }
        }

        // True when the same level and message was written within RepeatWindowSeconds
        internal static bool IsRepeat(ModContext c, LogLevel level, string message)
        {
            Dictionary<string, double> LastWritten = c.LastWritten;
            // An error bypasses the table entirely and so never refreshes a warning's or message's
            // window.
            if (level == LogLevel.Error) return false;       // an error is never suppressed
            // The level is part of the key, so the same text as a warning and as a message are
            // suppressed separately.
            string key = ((int)level) + "|" + message;
            double now = Clock.Elapsed.TotalSeconds;
            lock (c.RepeatLock)
            {
                bool repeat = LastWritten.TryGetValue(key, out double last) && now - last < RepeatWindowSeconds;
                // A suppressed repeat does not move the time forward, so a line repeated every
                // second is still written every 2.5 s instead of being silenced for good.
                if (!repeat) LastWritten[key] = now;        // remember only lines that are written
                // Entries within their window are kept, so under a flood of distinct lines the
                // table can stay above MaxRemembered. The sweep then runs on every call.
                if (LastWritten.Count > MaxRemembered) DropOld(LastWritten, now);
                return repeat;
            }
        }

        // Every line whose window has passed is forgotten
        private static void DropOld(Dictionary<string, double> LastWritten, double now)
        {
            var stale = new List<string>();
            foreach (var kv in LastWritten) if (now - kv.Value >= RepeatWindowSeconds) stale.Add(kv.Key);
            foreach (var key in stale) LastWritten.Remove(key);
        }

        // One message through the context's source; caught so a call never throws into the game
        private static void Write(ModContext c, LogLevel level, string message)
        {
            try
            {
                // The repeat test runs before the source is resolved, so a suppressed line never
                // creates a log source.
                if (IsRepeat(c, level, message)) return;
                // Line runs after the repeat test, so the time stamp is not part of the repeat
                // key.
                Source(c).Log(level, Line(message));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Raised with the detail of every failed check.</summary>
        internal static event Action<ModContext, string> CheckOffWritten;
        /// <summary>Raised with the text of every State, Decision and Every note.</summary>
        internal static event Action<ModContext, string> NoteWritten;

        /// <summary>
        /// Notes a state change of the calling mod, written with debug logging on and raised to NoteWritten.
        /// </summary>
        /// <param name="what">A stable name the change is read under.</param>
        /// <param name="from">The state it was in, displayed.</param>
        /// <param name="to">The state it is in now, displayed.</param>
        /// <param name="reason">Why it changed, when the call site knows.</param>
        /// <returns>True when the state actually changed.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool State(string what, string from, string to, string reason)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            string text = "STATE " + (what ?? "?") + ": " + (from ?? "-") + " -> " + (to ?? "-")
                + (String.IsNullOrEmpty(reason) ? "" : " (" + reason + ")");
            Verbose(c, text);
            RaiseNote(c, text);
            return !String.Equals(from, to, StringComparison.Ordinal);
        }

        /// <summary>
        /// Notes a decision the calling mod made, written with debug logging on and raised to NoteWritten.
        /// </summary>
        /// <param name="what">A stable name for the point, e.g. "interceptor cache rebuild".</param>
        /// <param name="outcome">What it did or chose, displayed.</param>
        /// <param name="inputs">The values the choice rested on, when the call site knows them.</param>
        /// <returns>The outcome.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Decision(string what, string outcome, string inputs)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            string text = "DECISION " + (what ?? "?") + " -> " + (outcome ?? "(none)")
                + (String.IsNullOrEmpty(inputs) ? "" : " (" + inputs + ")");
            Verbose(c, text);
            RaiseNote(c, text);
            return outcome;
        }

        /// <summary>True once at least <paramref name="seconds"/> have passed since the last time
        /// <paramref name="key"/> fired in Every for the calling mod. Writes nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDue(string key, double seconds)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            lock (c.RepeatLock)
            {
                // A key that Every has never fired under is due at once. A negative interval
                // counts as zero.
                if (!c.EveryLast.TryGetValue(key ?? "", out double last)) return true;
                TimeSpan now = Clock.Elapsed;
                // This only reads the table; TakeDue is what records a firing, so calling IsDue
                // repeatedly does not reset the interval.
                return now.TotalSeconds - last >= Math.Max(0, seconds);
            }
        }

        /// <summary>
        /// A status line, at most one per <paramref name="seconds"/> per <paramref name="key"/>, written
        /// with debug logging on and raised to NoteWritten.
        /// </summary>
        /// <returns>True when the line fired.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Every(string key, double seconds, string message)
        {
            ModContext c = ModContexts.For(Assembly.GetCallingAssembly());
            // The interval is taken even with debug logging off, so NoteWritten listeners still
            // get at most one note per interval.
            bool fire = TakeDue(c, key, seconds);
            if (fire)
            {
                string text = "STATUS " + (key ?? "?") + ": " + message;
                Verbose(c, text);
                RaiseNote(c, text);
            }
            return fire;
        }

        private static bool TakeDue(ModContext c, string key, double seconds)
        {
            string name = key ?? "";
            double t = Clock.Elapsed.TotalSeconds;
            lock (c.RepeatLock)
            {
                // The test and the update happen under one lock, so two threads cannot both fire
                // for the same key in the same interval.
                bool due = !c.EveryLast.TryGetValue(name, out double last) || t - last >= Math.Max(0, seconds);
                if (due)
                {
                    // Clearing the table makes every key due again on its next call.
                    if (c.EveryLast.Count > MaxRemembered) c.EveryLast.Clear();
                    c.EveryLast[name] = t;
                }
                return due;
            }
        }

        // Shared by State, Decision and Every
        private static void RaiseNote(ModContext c, string text)
        {
            // The handler list is copied to a local first, so an unsubscribe between the null test
            // and the call cannot leave a null to call.
            Action<ModContext, string> raise = NoteWritten;
            if (raise == null) return;
            // A throwing listener is swallowed, so a note never throws into the mod that wrote it.
            try { raise(c, text); }
            catch (InvalidOperationException) { }
            catch (Exception) { }
        }

        private static void RaiseCheckOff(ModContext c, string text)
        {
            Action<ModContext, string> raise = CheckOffWritten;
            if (raise == null) return;
            try { raise(c, text); }
            catch (InvalidOperationException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// The clock is monotonic and per process, so the repeat and Every windows do not jump with
        /// system time changes.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
    }
}
