/*
 * Samples tracked game objects on a timer from the main thread into a FlightBook and writes text
 * dumps when something asks for one. Start resets the clock, book, dump gate, tracked entries and
 * pending queue, hooks a log listener and the ModLog events, and prunes old dump files. Track and
 * Untrack keep the Entries dictionary and the book's tracks in step. Tick runs each frame: it
 * counts frames, samples once the interval has passed, then writes every queued dump. TestLab
 * results, mod errors, check-offs and DumpNow calls from other threads only add notes and queue
 * dumps under Gate. Each queued dump is passed to the DumpGate before it is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Logging;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Features.Diagnostics.Domain;
using UnityEngine;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    // The state and the game side of the flight recorder. The pure part (the book, the format,
    // the dump gate) lives in Domain; this file depends on Unity and BepInEx.
    // The rules:
    //  - only tracked objects are sampled, once per sample interval - never on every frame;
    //  - a dump is written on a failed test, a mod error, a check-off or a mod's request,
    //    limited per kind and per game start, and only while the recorder is started.
    internal static class FlightHost
    {
        /// <summary>
        /// Caps the number of entries; the same value is also passed to TriggerRules.Short when
        /// building dump reasons.
        /// </summary>
        private const int MaxTracked = 200;
        private const int NotesKept = 800;
        private const int MaxTracksInDump = 40;

        // A tracked object that has been gone this long is dropped.
        private const double GoneKeepSeconds = 600.0;

        /// <summary>
        /// Locked around Entries, PendingDumps and the book, because Track, notes and DumpNow may
        /// come from threads other than the one running Tick.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Restarted by Start, so every time in notes, samples and the dump gate is seconds since
        /// the last Start.
        /// </summary>
        private static readonly Stopwatch Clock = new Stopwatch();
        /// <summary>
        /// Keyed by Key(): "zdo " plus the network id when the object has a valid view, otherwise
        /// "obj " plus the Unity instance id.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries
            = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Each pair is (kind, reason); the kind picks the gap in Gap and is what DumpGate limits
        /// per kind.
        /// </summary>
        private static readonly Queue<KeyValuePair<string, string>> PendingDumps
            = new Queue<KeyValuePair<string, string>>();

        private static FlightBook _book;
        private static DumpGate _gate;
        private static FlightListener _listener;
        /// <summary>
        /// Taken from whichever thread calls Start; DumpNow compares against it to decide whether
        /// it may sample and write directly.
        /// </summary>
        private static int _mainThread;
        /// <summary>
        /// Volatile because Track and DumpNow read it without taking Gate.
        /// </summary>
        private static volatile bool _started;
        /// <summary>
        /// Set to 0 by Start so the first Tick samples at once.
        /// </summary>
        private static double _next;
        private static double _lastEnv;
        private static double _nextWarn;
        /// <summary>
        /// Negative until LabReset runs, so LabResult leaves out the "after N s" part.
        /// </summary>
        private static double _testStart = -1.0;
        private static int _frames;
        /// <summary>
        /// The size the current book was built with; Sample compares it with Capacity() to spot a
        /// changed setting.
        /// </summary>
        private static int _capacity;
        private static bool _fullWarned;

        internal static string LastDumpPath { get; private set; }

        internal static int TrackedCount
        {
            get
            {
                lock (Gate)
                {
                    return Entries.Count;
                }
            }
        }

        private static double Now
        {
            get { return Clock.Elapsed.TotalSeconds; }
        }

        // Read on every use, so a changed setting takes effect at the next sample.
        private static double Interval()
        {
            // Clamped to 0.25..10 s: a setting of 0.1 gives 0.25, 30 gives 10.
            return Math.Max(0.25, Math.Min(10.0, ModSettings.FlightSampleSeconds.Value));
        }

        private static double Window()
        {
            return Math.Max(30, Math.Min(600, ModSettings.FlightWindowSeconds.Value));
        }

        // Enough samples to cover the window - so a longer window keeps what it promises.
        private static int Capacity()
        {
            // Window 120 s at 0.5 s gives ceil(240) + 1 = 241 samples; 600 s at 0.25 s gives 2401,
            // clamped to 2400.
            return Math.Max(2, Math.Min(2400, (int)Math.Ceiling(Window() / Interval()) + 1));
        }

        internal static bool Start()
        {
            lock (Gate)
            {
                _mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
                Clock.Restart();
                _capacity = Capacity();
                _book = new FlightBook(_capacity, NotesKept, _capacity);
                _gate = new DumpGate();
                // Restarting forgets every tracked object, so mods must track again after a new
                // Start.
                Entries.Clear();
                PendingDumps.Clear();
                _next = 0.0;
                _lastEnv = 0.0;
                _frames = 0;
            }

            _listener = new FlightListener();
            BepInEx.Logging.Logger.Listeners.Add(_listener);

            // STATUS lines become notes and check-offs queue a dump, so a dump carries the
            // mods' own lines before it.
            ModLog.CheckOffWritten += OnCheckOff;
            ModLog.NoteWritten += OnNote;

            // Removes dump files by age and by count; the number removed is only logged.
            int pruned = FlightFiles.Prune(ModSettings.FlightKeepDays.Value, ModSettings.FlightKeepFiles.Value);

            // Set only after the book and gate exist, so Track, Tick and DumpNow cannot reach a
            // null book through this flag.
            _started = true;
            ModLog.Verbose("FlightRecorder: started - sample every " + Interval().ToString("0.##", CultureInfo.InvariantCulture)
                + " s, window " + Window() + " s (" + _capacity + " samples per object), at most "
                + ModSettings.FlightMaxDumps.Value + " dump(s) per game start, " + pruned
                + " old dump(s) removed, folder " + FlightFiles.Dir());
            return _started;
        }

        internal static bool Stop()
        {
            // Cleared first so Tick and DumpNow stop at once; the book stays, so the TestLab and
            // error feed-ins, which check _book and not _started, still add notes and queue dumps
            // that are not written until a new Start.
            _started = false;
            ModLog.CheckOffWritten -= OnCheckOff;
            ModLog.NoteWritten -= OnNote;
            if (_listener != null)
            {
                BepInEx.Logging.Logger.Listeners.Remove(_listener);
                _listener = null;
            }
            // _gate is null only if Start never ran.
            ModLog.Verbose("FlightRecorder: stopped (" + (_gate != null ? _gate.Written : 0) + " dump(s) written this game start)");
            return !_started;
        }

        // Track an object for the flight recorder. Re-tracking an already tracked object
        // refreshes its entry.
        internal static bool Track(ModContext mod, Component target, string label, Func<string> facts)
        {
            // Always false here: not started, or no target.
            if (!_started || target == null)
            {
                return _started && target != null;
            }

            // A valid network view makes the key the ZDO id, which lets sampling fall back to
            // saved data once the loaded object is gone.
            ZNetView view = target.GetComponentInParent<ZNetView>();
            bool hasId = view != null && view.IsValid();
            ZDOID id = hasId ? view.GetZDO().m_uid : default(ZDOID);
            string key = Key(target, hasId, id);

            lock (Gate)
            {
                Entry e;
                if (!Entries.TryGetValue(key, out e))
                {
                    // New keys are refused once full; re-tracking an existing key still refreshes
                    // it. The warning is logged only the first time.
                    if (Entries.Count >= MaxTracked)
                    {
                        WarnFullOnce(mod.Name, label);
                        return Entries.ContainsKey(key);
                    }
                    e = new Entry();
                    Entries[key] = e;
                }

                // A refresh overwrites every field and resets Gone and LastTime, so the next speed
                // reads 0 instead of spanning the gap.
                e.Target = target;
                e.Character = target.GetComponentInParent<Character>();
                e.Ai = target.GetComponentInParent<MonsterAI>();
                e.View = view;
                e.Id = id;
                e.HasId = hasId;
                e.Facts = facts;
                e.Mod = mod.Name;
                e.Label = LabelOf(label, target);
                e.Gone = false;
                e.LastTime = -1.0;

                _book.Start(key, e.Mod, e.Label, Now);
                _book.Note(new FlightNote(Now, e.Mod, "tracking " + e.Label + " (" + key + ")"));
                return _book.IsTracked(key);
            }
        }

        private static string LabelOf(string label, Component target)
        {
            // An empty or null label falls back to the Unity object name.
            return string.IsNullOrEmpty(label) ? target.name : label;
        }

        // Stop tracking an object.
        internal static bool Untrack(Component target)
        {
            if (target == null)
            {
                return false;
            }

            lock (Gate)
            {
                string found = null;
                // Search by reference to the last component passed to Track, since the key is not
                // derivable from the component alone; another component of the same object will
                // not match.
                foreach (KeyValuePair<string, Entry> kv in Entries)
                {
                    if (ReferenceEquals(kv.Value.Target, target))
                    {
                        found = kv.Key;
                        break;
                    }
                }
                bool removed = found != null && Entries.Remove(found);
                if (removed && _book != null)
                {
                    _book.Stop(found);
                }
                return removed;
            }
        }

        // A note into the ring - what happens around a fact (a spot found, a check-off).
        internal static bool Note(string source, string text)
        {
            lock (Gate)
            {
                // False before the first Start, otherwise whether the book reports the note as
                // added.
                return _book != null && _book.Note(new FlightNote(Now, source, text)) > 0;
            }
        }

        private static string Key(Component target, bool hasId, ZDOID id)
        {
            return hasId ? "zdo " + id : "obj " + target.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        }

        private static void WarnFullOnce(string mod, string label)
        {
            if (_fullWarned)
            {
                return;
            }
            _fullWarned = true;
            ModLog.Warn("FlightRecorder: already " + MaxTracked + " objects tracked - "
                + mod + " / " + label + " and later ones are not recorded "
                + "(untrack objects you no longer need)");
        }

        // ------------- sampling and dumping (main thread) -------------

        internal static void Tick()
        {
            if (!_started)
            {
                return;
            }

            // Counted every frame and reset by Sample, which turns the count into frames per
            // second.
            _frames++;

            double now = Now;
            if (now >= _next)
            {
                // Moved before sampling so a sample that throws waits a full interval instead of
                // retrying every frame.
                _next = now + Interval();
                try
                {
                    Sample(now);
                }
                catch (NullReferenceException ex)
                {
                    WarnSoon("FlightRecorder: a sample failed (an object went away while it was read): " + ex.Message);
                }
                catch (Exception ex)
                {
                    WarnSoon("FlightRecorder: a sample failed: " + ex);
                }
            }

            DrainDumps(now);
        }

        private static void Sample(double now)
        {
            List<KeyValuePair<string, Entry>> snapshot;
            lock (Gate)
            {
                // Capacity is recomputed on each sample, so a changed window or interval setting
                // rebuilds the book here.
                int wanted = Capacity();
                if (wanted != _capacity)
                {
                    Rebuild(wanted, now);
                }
                // A copy, so the lock is released while Unity objects are read; the Entry objects
                // themselves are shared and their Gone, LastPos and LastTime are changed outside
                // the lock.
                snapshot = new List<KeyValuePair<string, Entry>>(Entries);
            }

            // 30 frames since a sample 0.5 s earlier gives 60 fps; when no time has passed the
            // value is 0.
            double fps = now > _lastEnv ? _frames / (now - _lastEnv) : 0.0;
            _frames = 0;
            _lastEnv = now;
            string env = FlightSampler.Environment(fps, snapshot.Count);

            List<KeyValuePair<string, FlightSample>> samples
                = new List<KeyValuePair<string, FlightSample>>(snapshot.Count);
            List<KeyValuePair<string, string>> gone = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, Entry> kv in snapshot)
            {
                FlightSample s;
                bool read;
                // Each entry is read in its own try, so one failing object is counted as gone
                // instead of stopping the rest.
                try { read = TrySample(kv.Value, now, out s); }
                catch (Exception e)
                {
                    s = default(FlightSample);
                    read = false;
                    WarnSoon("FlightRecorder: reading " + kv.Key + " failed: " + e.Message);
                }
                if (read)
                {
                    samples.Add(new KeyValuePair<string, FlightSample>(kv.Key, s));
                }
                else if (!kv.Value.Gone)
                {
                    // Gone is only set here and cleared by Track, so the "gone" note is written
                    // once per disappearance.
                    kv.Value.Gone = true;
                    gone.Add(new KeyValuePair<string, string>(kv.Key, kv.Value.Mod));
                }
            }

            // Results are written back under the lock in one step.
            Store(now, env, samples, gone);
        }

        private static void Store(double now, string env, List<KeyValuePair<string, FlightSample>> samples,
            List<KeyValuePair<string, string>> gone)
        {
            lock (Gate)
            {
                _book.Env(new FlightNote(now, "env", env));
                foreach (var s in samples)
                {
                    _book.Add(s.Key, s.Value);
                }
                foreach (var g in gone)
                {
                    _book.MarkGone(g.Key, now);
                    _book.Note(new FlightNote(now, g.Value, "gone: " + g.Key + " (no object and no saved data left)"));
                }

                // A tracked object that stays gone past the keep window is dropped.
                if (_book.Prune(now, GoneKeepSeconds) > 0)
                {
                    List<string> dropped = new List<string>();
                    foreach (KeyValuePair<string, Entry> kv in Entries)
                    {
                        if (!_book.IsTracked(kv.Key))
                        {
                            dropped.Add(kv.Key);
                        }
                    }
                    foreach (string key in dropped)
                    {
                        Entries.Remove(key);
                    }
                }
            }
        }

        // The window was changed while the game runs: the ring is sized once at creation, so the
        // next sample starts a new book with the right size - recording again without a restart.
        private static void Rebuild(int capacity, double now)
        {
            // The old samples and notes are discarded with the old book; every entry gets a fresh
            // track at now, while LastPos and LastTime carry on.
            _capacity = capacity;
            _book = new FlightBook(capacity, NotesKept, capacity);
            foreach (KeyValuePair<string, Entry> kv in Entries)
            {
                _book.Start(kv.Key, kv.Value.Mod, kv.Value.Label, now);
            }
            _book.Note(new FlightNote(now, "FenriRo", "recording restarted: window " + Window()
                + " s, sample every " + Interval().ToString("0.##", CultureInfo.InvariantCulture) + " s"));
        }

        private static bool TrySample(Entry e, double now, out FlightSample sample)
        {
            // A destroyed Unity component compares equal to null, so a gone object falls through
            // to its saved ZDO data.
            if (e.Target != null)
            {
                Vector3 p = e.Target.transform.position;
                sample = new FlightSample(now, p.x, p.y, p.z, Speed(e, p, now),
                    FlightSampler.Facts(e.Character, e.Ai, e.View, p) + FlightSampler.ModFacts(e.Facts));
                return sample.Time >= 0.0;
            }

            // Without a loaded object, the position and facts come from the ZDO if the manager
            // exists and still holds it.
            ZDO zdo = e.HasId && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(e.Id) : null;
            if (zdo != null)
            {
                Vector3 p = zdo.GetPosition();
                sample = new FlightSample(now, p.x, p.y, p.z, Speed(e, p, now), FlightSampler.UnloadedFacts(zdo, p));
                return sample.Time >= 0.0;
            }

            sample = default(FlightSample);
            return false;
        }

        // Distance since the previous sample over the time between them; 0 for the first sample.
        private static double Speed(Entry e, Vector3 p, double now)
        {
            // Moving 5 units between samples 0.5 s apart gives 10 per second; right after Track,
            // LastTime is -1 and the speed is 0.
            double s = e.LastTime >= 0.0 && now > e.LastTime ? Vector3.Distance(p, e.LastPos) / (now - e.LastTime) : 0.0;
            e.LastPos = p;
            e.LastTime = now;
            return s;
        }

        // ------------- the TestLab feed-in (each call does nothing before the first start) -------------

        // A note goes in for every test, passed or failed; only a failure queues a dump.
        internal static void LabResult(string test, bool failed, string why)
        {
            lock (Gate)
            {
                if (_book == null)
                {
                    return;
                }
                double now = Now;
                // Whole seconds since the last LabReset, so 12.4 s reads "after 12 s".
                string after = _testStart >= 0.0 ? " after " + (now - _testStart).ToString("0", CultureInfo.InvariantCulture) + " s" : "";
                _book.Note(new FlightNote(now, "TestLab", "test " + test + ": "
                    + (failed ? "FAILED" + after + " - " + TriggerRules.Short(why, 400) : "passed" + after)));
                if (failed)
                {
                    // The "testlab" kind gets a gap of 0 in Gap, so every failure may dump, within
                    // the per-start limit.
                    PendingDumps.Enqueue(new KeyValuePair<string, string>("testlab",
                        "TestLab failed: " + test + " - " + TriggerRules.Short(why, MaxTracked)));
                }
            }
        }

        internal static void LabReset()
        {
            lock (Gate)
            {
                if (_book == null)
                {
                    return;
                }
                // Start time for the "after N s" text of later results.
                _testStart = Now;
                _book.Note(new FlightNote(_testStart, "TestLab", "state reset - the next test starts"));
            }
        }

        // Whether the source is one of the mods registered with this core.
        internal static bool IsFensaroMod(string source)
        {
            // Compares against the registered names with exact, case-sensitive equality.
            return source != null && Array.IndexOf(ModContexts.Names(), source) >= 0;
        }

        internal static void ModError(string source, string text)
        {
            lock (Gate)
            {
                if (_book == null)
                {
                    return;
                }
                _book.Note(new FlightNote(Now, source, "ERROR " + TriggerRules.Short(text, 400)));
                // The kind includes the source, so each mod's errors have their own 60 s gap.
                PendingDumps.Enqueue(new KeyValuePair<string, string>("error:" + source,
                    "error in " + source + ": " + TriggerRules.Short(text, MaxTracked)));
            }
        }

        private static void OnCheckOff(ModContext c, string text)
        {
            lock (Gate)
            {
                if (_book == null)
                {
                    return;
                }
                _book.Note(new FlightNote(Now, c.Name, "CHECK OFF: " + text));
                // As with errors, the gap applies per mod.
                PendingDumps.Enqueue(new KeyValuePair<string, string>("check-off:" + c.Name,
                    "CHECK OFF in " + c.Name + ": " + TriggerRules.Short(text, MaxTracked)));
            }
        }

        // Every STATUS line becomes a note.
        private static void OnNote(ModContext c, string text)
        {
            lock (Gate)
            {
                if (_book != null)
                {
                    _book.Note(new FlightNote(Now, c.Name, text));
                }
            }
        }

        /// <summary>
        /// From another thread the dump is only queued and null is returned. On the main thread a
        /// fresh sample is taken first, _next is pushed so Tick does not sample again right away,
        /// and the path is returned, or null if the gate refuses or the write gives no path.
        /// </summary>
        internal static string DumpNow(string mod, string reason)
        {
            if (!_started)
            {
                return null;
            }

            string reasonText = mod + ": " + (reason ?? "(no reason given)");
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != _mainThread)
            {
                lock (Gate)
                {
                    PendingDumps.Enqueue(new KeyValuePair<string, string>("manual:" + mod, reasonText));
                }
                return null;
            }

            double now = Now;
            Sample(now);
            _next = now + Interval();
            Note(mod, "dump asked: " + reason);
            return WriteDump("manual:" + mod, reasonText, now);
        }

        private static void DrainDumps(double now)
        {
            // One dump is dequeued at a time so the lock is not held while a file is written.
            for (;;)
            {
                KeyValuePair<string, string> pending;
                lock (Gate)
                {
                    if (PendingDumps.Count == 0)
                    {
                        return;
                    }
                    pending = PendingDumps.Dequeue();
                }
                // Every dump drained in one Tick is stamped with the same time.
                WriteDump(pending.Key, pending.Value, now);
            }
        }

        private static string WriteDump(string kind, string reason, double now)
        {
            string text;
            lock (Gate)
            {
                // The gate is asked with the kind's gap and the configured maximum per game start;
                // refusals are only logged.
                if (!_gate.Allow(kind, now, Gap(kind), ModSettings.FlightMaxDumps.Value))
                {
                    ModLog.Verbose("FlightRecorder: no dump for '" + reason + "' (" + kind + " had one less than "
                        + Gap(kind) + " s ago, or the limit of " + ModSettings.FlightMaxDumps.Value
                        + " per game start is reached; " + _gate.Refused + " refused so far)");
                    return null;
                }
                // Formatted under the lock so samples cannot change mid-format; the file is
                // written after the lock is released.
                text = _book.Format(reason, now, Window(), DateTime.Now, MaxTracksInDump);
            }

            string path = FlightFiles.Write(reason, text);
            if (path != null)
            {
                // Updated only when FlightFiles.Write returns a path.
                LastDumpPath = path;
                ModLog.Info("FlightRecorder: dump written " + path + " (" + reason + ")");
            }
            return path;
        }

        private static double Gap(string kind)
        {
            // "testlab..." kinds get 0 s, "manual..." 5 s, everything else, such as "error:" and
            // "check-off:", 60 s.
            return kind.StartsWith("testlab", StringComparison.Ordinal) ? 0.0
                : kind.StartsWith("manual", StringComparison.Ordinal) ? 5.0 : 60.0;
        }

        private static void WarnSoon(string text)
        {
            // At most one warning per 10 s; warnings in between are dropped, not delayed.
            if (Now < _nextWarn)
            {
                return;
            }
            _nextWarn = Now + 10.0;
            ModLog.Warn(text);
        }

        /// <summary>
        /// Mutable state per tracked object: the components read each sample, the mod's Facts
        /// callback, and LastPos and LastTime for Speed.
        /// </summary>
        private sealed class Entry
        {
            internal Component Target;
            internal Character Character;
            internal MonsterAI Ai;
            internal ZNetView View;
            internal ZDOID Id;
            internal bool HasId;
            internal Func<string> Facts;
            internal string Mod;
            internal string Label;
            internal bool Gone;
            internal Vector3 LastPos;
            internal double LastTime = -1.0;
        }
    }
}
