using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx.Logging;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Features.Diagnostics.Domain;
using UnityEngine;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    /// <summary>
    /// The flight recorder's static home: the samples, the listener, and the per-frame pass
    /// that does the sampling. <see cref="DiagnosticsFeature"/> starts and stops it.
    /// </summary>
    /// <remarks>
    /// <para>The per-object reads are caught (see <see cref="Tick"/>), because this pass must
    /// never take another mod's game down.</para>
    /// <para>Every touch of the shared state is under the one lock object. A dump asked for
    /// off the main thread is queued and written at the next frame.</para>
    /// </remarks>
    internal static class FlightHost
    {
        // How many objects may be watched at once, and how many messages are kept.
        private const int MaxTracked = 200;
        /// <summary>
        /// These caps bound memory. The number of objects in a dump is kept lower so the file stays
        /// readable.
        /// </summary>
        private const int NotesKept = 800;
        private const int MaxTracksInDump = 40;
        /// <summary>
        /// How long a gone object's history is kept before the book drops it.
        /// </summary>
        private const double GoneKeepSeconds = 600;

        private static readonly object Gate = new object();
        private static readonly Stopwatch Clock = new Stopwatch();
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static readonly Queue<KeyValuePair<string, string>> PendingDumps = new Queue<KeyValuePair<string, string>>();

        private static FlightBook _book;
        private static DumpGate _gate;
        private static FlightListener _listener;
        private static int _mainThread;
        /// <summary>
        /// Volatile because Track and DumpNow read it from any thread without the lock.
        /// </summary>
        private static volatile bool _started;
        private static double _next;
        private static double _lastEnv;
        private static double _nextWarn;
        private static int _frames;
        private static int _capacity;
        private static bool _fullWarned;
        private static double _testStart = -1;

        /// <summary>
        /// Where the last dump landed, for the option page to show; null when none was written
        /// this game start.
        /// </summary>
        internal static string LastDumpPath { get; private set; }

        /// <summary>How many objects are being watched right now, for the option page to show.</summary>
        internal static int TrackedCount { get { lock (Gate) return Entries.Count; } }

        private static double Now { get { return Clock.Elapsed.TotalSeconds; } }

        private static double Interval()
        {
            // The interval is clamped to 0.25–10 seconds whatever the setting says.
            return System.Math.Max(0.25, System.Math.Min(10, ModSettings.FlightSampleSeconds.Value));
        }

        private static double Window()
        {
            return System.Math.Max(30, System.Math.Min(600, ModSettings.FlightWindowSeconds.Value));
        }

        private static int Capacity()
        {
            // This is enough samples to cover the window, plus one. For example, a 60 s window
            // sampled every 0.5 s gives 121; the result is held between 2 and 2400.
            return System.Math.Max(2, System.Math.Min(2400, (int)System.Math.Ceiling(Window() / Interval()) + 1));
        }

        internal static bool Start()
        {
            lock (Gate)
            {
                // The thread that starts recording counts as the main thread; DumpNow queues any
                // request that comes from another thread.
                _mainThread = Thread.CurrentThread.ManagedThreadId;
                Clock.Restart();
                _capacity = Capacity();
                // A new book drops everything recorded before, so Start also resets the recorder.
                _book = new FlightBook(_capacity, NotesKept, _capacity);
                _gate = new DumpGate();
                Entries.Clear();
                PendingDumps.Clear();
                _next = 0;
                _lastEnv = 0;
                _frames = 0;
            }
            _listener = new FlightListener();
            // The listener and events are hooked after the state exists, so early callbacks find a
            // book to write to.
            BepInEx.Logging.Logger.Listeners.Add(_listener);
            ModLog.CheckOffWritten += OnCheckOff;
            ModLog.NoteWritten += OnNote;
            int pruned = FlightFiles.Prune(ModSettings.FlightKeepDays.Value, ModSettings.FlightKeepFiles.Value);
            // The flag is set last, so Tick and Track do nothing until everything is ready.
            _started = true;
            ModLog.Verbose("FlightRecorder: started - sample every " + Interval().ToString("0.##", CultureInfo.InvariantCulture)
                + " s, window " + Window() + " s (" + _capacity + " samples per object), at most "
                + ModSettings.FlightMaxDumps.Value + " dump(s) per game start, " + pruned
                + " old dump(s) removed, folder " + FlightFiles.Dir());
            return _started;
        }

        internal static bool Stop()
        {
            // The flag is cleared first so Tick stops before the hooks are removed. The book is
            // kept, so LastDumpPath and the written count stay valid.
            _started = false;
            ModLog.CheckOffWritten -= OnCheckOff;
            ModLog.NoteWritten -= OnNote;
            if (_listener != null)
            {
                BepInEx.Logging.Logger.Listeners.Remove(_listener);
                _listener = null;
            }
            ModLog.Verbose("FlightRecorder: stopped (" + (_gate != null ? _gate.Written : 0) + " dump(s) written this game start)");
            return !_started;
        }

        /// <summary>
        /// Watches one object by one mod. <paramref name="label"/> is a short name for the dump;
        /// <paramref name="facts"/> adds the mod's own per-sample lines. Returns false when
        /// recording is off or the object is already gone.
        /// </summary>
        internal static bool Track(ModContext mod, Component target, string label, Func<string> facts)
        {
            // Returns false either when recording is off or when the target is null.
            if (!_started || target == null) return _started && target != null;
            ZNetView view = target.GetComponentInParent<ZNetView>();
            bool hasId = view != null && view.IsValid();
            ZDOID id = hasId ? view.GetZDO().m_uid : default(ZDOID);
            // Objects with a ZDO keep the same key after they unload and load again; other objects
            // are keyed by instance id.
            string key = Key(target, hasId, id);
            lock (Gate)
            {
                Entry entry;
                if (!Entries.TryGetValue(key, out entry))
                {
                    // A full table refuses new keys. Objects already tracked are still refreshed.
                    if (Entries.Count >= MaxTracked)
                    {
                        WarnFullOnce(mod.Name, label);
                        return Entries.ContainsKey(key);
                    }
                    entry = new Entry();
                    Entries[key] = entry;
                }
                // Tracking the same object again replaces its data and starts a new history in the
                // book.
                entry.Target = target;
                entry.Character = target.GetComponentInParent<Character>();
                entry.Ai = target.GetComponentInParent<MonsterAI>();
                entry.View = view;
                entry.Id = id;
                entry.HasId = hasId;
                entry.Facts = facts;
                entry.Mod = mod.Name;
                entry.Label = string.IsNullOrEmpty(label) ? target.name : label;
                entry.Gone = false;
                entry.LastTime = -1;
                _book.Start(key, entry.Mod, entry.Label, Now);
                _book.Note(new FlightNote(Now, entry.Mod, "tracking " + entry.Label + " (" + key + ")"));
                return _book.IsTracked(key);
            }
        }

        internal static bool Untrack(Component target)
        {
            if (target == null) return false;
            lock (Gate)
            {
                string key = null;
                foreach (KeyValuePair<string, Entry> pair in Entries)
                {
                    // Objects are matched by reference, so an entry whose Target is already
                    // destroyed cannot be found here.
                    if (object.ReferenceEquals(pair.Value.Target, target)) { key = pair.Key; break; }
                }
                bool removed = key != null && Entries.Remove(key);
                if (removed && _book != null) _book.Stop(key);
                return removed;
            }
        }

        /// <summary>Lets a mod note an event of its own in the picture.</summary>
        internal static bool Note(string source, string text)
        {
            lock (Gate) return _book != null && _book.Note(new FlightNote(Now, source, text)) > 0;
        }

        /// <summary>
        /// The key of one object: its ZDO id when it has one, else its instance id.
        /// </summary>
        private static string Key(Component target, bool hasId, ZDOID id)
        {
            // The prefixes keep ZDO keys and instance-id keys from colliding.
            return hasId ? "zdo " + id : "obj " + target.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        }

        private static void WarnFullOnce(string mod, string label)
        {
            // The warning is shown once per game start; the flag is not reset by Start.
            if (_fullWarned) return;
            _fullWarned = true;
            ModLog.Warn("FlightRecorder: already " + MaxTracked + " objects tracked - " + mod + " / " + label
                + " and later ones are not recorded (untrack objects you no longer need)");
        }

        // ---------------------------------------------------------------- the frame pass

        internal static void Tick()
        {
            if (!_started) return;
            _frames++;
            double now = Now;
            // Sampling runs on its own interval, but the dump queue is drained every frame.
            if (now >= _next)
            {
                _next = now + Interval();
                // Exceptions are caught here so a broken object cannot stop the frame loop. The
                // next sample time is set before sampling, so a failure is not retried in the very
                // next frame.
                try { Sample(now); }
                catch (NullReferenceException e)
                {
                    WarnSoon("FlightRecorder: a sample failed (an object went away while it was read): " + e.Message);
                }
                catch (Exception e) { WarnSoon("FlightRecorder: a sample failed: " + e); }
            }
            DrainDumps(now);
        }

        /// <summary>
        /// One sample for every tracked object plus the running total. The object reads happen
        /// outside the lock and are collected first; the book is only touched under the lock.
        /// An object found missing is marked once and dropped at pruning.
        /// </summary>
        private static void Sample(double now)
        {
            List<KeyValuePair<string, Entry>> live;
            string env;
            List<KeyValuePair<string, FlightSample>> fresh;
            List<KeyValuePair<string, string>> gone;
            lock (Gate)
            {
                int ring = Capacity();
                if (ring != _capacity) Rebuild(ring, now);
                // A copy is taken so the reads below run outside the lock.
                live = new List<KeyValuePair<string, Entry>>(Entries);
            }
            // The frame count is averaged over the time since the last sample; for example 30
            // frames in 0.5 s gives 60 fps.
            double fps = now > _lastEnv ? _frames / (now - _lastEnv) : 0;
            _frames = 0;
            _lastEnv = now;
            env = FlightSampler.Environment(fps, live.Count);

            fresh = new List<KeyValuePair<string, FlightSample>>(live.Count);
            gone = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, Entry> pair in live)
            {
                FlightSample sample;
                bool read;
                try { read = TrySample(pair.Value, now, out sample); }
                catch (Exception e)
                {
                    sample = default(FlightSample);
                    read = false;
                    WarnSoon("FlightRecorder: reading " + pair.Key + " failed: " + e.Message);
                }
                if (read) fresh.Add(new KeyValuePair<string, FlightSample>(pair.Key, sample));
                else if (!pair.Value.Gone) { pair.Value.Gone = true; gone.Add(new KeyValuePair<string, string>(pair.Key, pair.Value.Mod)); }
            }
            lock (Gate)
            {
                _book.Env(new FlightNote(now, "env", env));
                foreach (KeyValuePair<string, FlightSample> pair in fresh) _book.Add(pair.Key, pair.Value);
                foreach (KeyValuePair<string, string> pair in gone)
                {
                    _book.MarkGone(pair.Key, now);
                    _book.Note(new FlightNote(now, pair.Value, "gone: " + pair.Key + " (no object and no saved data left)"));
                }
                // After pruning, the entries are brought back in line with the book so both stay
                // the same size.
                if (_book.Prune(now, GoneKeepSeconds) > 0)
                {
                    // Forget the objects the book no longer keeps.
                    List<string> retired = new List<string>();
                    foreach (KeyValuePair<string, Entry> pair in Entries)
                        if (!_book.IsTracked(pair.Key)) retired.Add(pair.Key);
                    foreach (string key in retired) Entries.Remove(key);
                }
            }
        }

        /// <summary>
        /// Drops the samples when the window or the sampling interval changes, so the size
        /// always matches them.
        /// </summary>
        private static void Rebuild(int capacity, double now)
        {
            _capacity = capacity;
            // All samples are dropped; the tracked objects start again with empty histories.
            _book = new FlightBook(capacity, NotesKept, capacity);
            foreach (KeyValuePair<string, Entry> pair in Entries)
                _book.Start(pair.Key, pair.Value.Mod, pair.Value.Label, now);
            _book.Note(new FlightNote(now, "FenriRo", "recording restarted: window "
                + Window() + " s, sample every " + Interval().ToString("0.##", CultureInfo.InvariantCulture) + " s"));
        }

        /// <summary>Reads one entry: by position and velocity when its object is loaded, else from its ZDO.</summary>
        private static bool TrySample(Entry e, double now, out FlightSample sample)
        {
            // A Unity null check, so a destroyed component falls through to reading its ZDO.
            if (e.Target != null)
            {
                Vector3 p = e.Target.transform.position;
                sample = new FlightSample(now, p.x, p.y, p.z, Speed(e, p, now),
                    FlightSampler.Facts(e.Character, e.Ai, e.View, p) + FlightSampler.ModFacts(e.Facts));
                return sample.Time >= 0;
            }
            // When the object is not loaded, its saved data still gives a position.
            ZDO zdo = e.HasId && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(e.Id) : null;
            if (zdo != null)
            {
                Vector3 p = zdo.GetPosition();
                sample = new FlightSample(now, p.x, p.y, p.z, Speed(e, p, now), FlightSampler.UnloadedFacts(zdo, p));
                return sample.Time >= 0;
            }
            sample = default(FlightSample);
            return zdo != null;
        }

        private static double Speed(Entry e, Vector3 p, double now)
        {
            // The first sample of an object, and any sample with no time passed, has speed 0.
            double speed = e.LastTime >= 0 && now > e.LastTime ? Vector3.Distance(p, e.LastPos) / (now - e.LastTime) : 0;
            e.LastPos = p;
            e.LastTime = now;
            return speed;
        }

        // =====================================================================================
        // The events
        // =====================================================================================

        /// <summary>
        /// The Test Lab's pass/fail lines. A failure is a trigger, so it may write a dump; a
        /// pass is only noted, so the timeline shows what the game was doing either way.
        /// </summary>
        internal static void LabResult(string test, bool failed, string why)
        {
            lock (Gate)
            {
                if (_book == null) return;
                double now = Now;
                string when = _testStart >= 0 ? " after " + (now - _testStart).ToString("0", CultureInfo.InvariantCulture) + " s" : "";
                _book.Note(new FlightNote(now, "TestLab", "test " + test + ": " + (failed
                    ? "FAILED" + when + " - " + TriggerRules.Short(why, 400) : "passed" + when)));
                // Only failures queue a dump, and the testlab kind has no gap, so every failure
                // may write one.
                if (failed) PendingDumps.Enqueue(new KeyValuePair<string, string>("testlab", "TestLab failed: " + test + " - " + TriggerRules.Short(why, MaxTracked)));
            }
        }

        /// <summary>Marks the moment the lab wiped the game's state before a test ran.</summary>
        internal static void LabReset()
        {
            lock (Gate)
            {
                if (_book == null) return;
                // Later results report how long they ran after this point.
                _testStart = Now;
                _book.Note(new FlightNote(_testStart, "TestLab", "state reset - the next test starts"));
            }
        }

        /// <summary>
        /// True for a line by one of the FenriRo mods' own sources. Other mods' lines are left
        /// out, so a problem in some other mod does not write an unrelated dump.
        /// </summary>
        internal static bool IsFensaroMod(string source)
        {
            // Only names registered in ModContexts are counted.
            return source != null && Array.IndexOf(ModContexts.Names(), source) >= 0;
        }

        /// <summary>
        /// A line at ERROR or above from one of our mods is a trigger: it is noted, and a dump is
        /// written (subject to the gates).
        /// </summary>
        internal static void ModError(string source, string text)
        {
            lock (Gate)
            {
                if (_book == null) return;
                _book.Note(new FlightNote(Now, source, "ERROR " + TriggerRules.Short(text, 400)));
                // The kind is per source, so each mod has its own 60 s gap.
                PendingDumps.Enqueue(new KeyValuePair<string, string>("error:" + source, "error in " + source + ": " + TriggerRules.Short(text, MaxTracked)));
            }
        }

        private static void OnCheckOff(ModContext c, string text)
        {
            lock (Gate)
            {
                if (_book == null) return;
                _book.Note(new FlightNote(Now, c.Name, "CHECK OFF: " + text));
                PendingDumps.Enqueue(new KeyValuePair<string, string>("check-off:" + c.Name, "CHECK OFF in " + c.Name + ": " + TriggerRules.Short(text, MaxTracked)));
            }
        }

        private static void OnNote(ModContext c, string text)
        {
            lock (Gate)
            {
                if (_book != null) _book.Note(new FlightNote(Now, c.Name, text));
            }
        }

        /// <summary>
        /// Writes a dump unless one of the session's gates refuses it.
        /// </summary>
        internal static string DumpNow(string mod, string reason)
        {
            if (!_started) return null;
            string what = mod + ": " + (reason ?? "(no reason given)");
            // Off the main thread the request is queued and null is returned, even if a dump is
            // written later.
            if (Thread.CurrentThread.ManagedThreadId != _mainThread)
            {
                lock (Gate) { PendingDumps.Enqueue(new KeyValuePair<string, string>("manual:" + mod, what)); }
                return null;
            }
            double now = Now;
            // A fresh sample is taken first so the dump shows this moment; the next one is pushed
            // back a full interval.
            Sample(now);
            _next = now + Interval();
            Note(mod, "dump asked: " + reason);
            return WriteDump("manual:" + mod, what, now);
        }

        private static void DrainDumps(double now)
        {
            while (true)
            {
                KeyValuePair<string, string> request;
                lock (Gate)
                {
                    // The lock is held only to dequeue, because writing the file happens outside
                    // it.
                    if (PendingDumps.Count == 0) break;
                    request = PendingDumps.Dequeue();
                }
                WriteDump(request.Key, request.Value, now);
            }
        }

        /// <summary>
        /// The one reader. Consults the gates, takes a copy under the lock, and does the file
        /// work outside it.
        /// </summary>
        private static string WriteDump(string kind, string reason, double now)
        {
            string text;
            lock (Gate)
            {
                // The gates cap how often a dump of each kind is written and how many are written
                // per game start.
                if (!_gate.Allow(kind, now, Gap(kind), ModSettings.FlightMaxDumps.Value))
                {
                    ModLog.Verbose("FlightRecorder: no dump for '" + reason + "' (" + kind + " had one less than " + Gap(kind) + " s ago, or the limit of " + ModSettings.FlightMaxDumps.Value + " per game start is reached; " + _gate.Refused + " refused so far)");
                    return null;
                }
                // The text is built under the lock so it is a consistent copy; the slow disk work
                // happens after.
                text = _book.Format(reason, now, Window(), DateTime.Now, MaxTracksInDump);
            }
            string path = FlightFiles.Write(reason, text);
            if (path != null)
            {
                LastDumpPath = path;
                ModLog.Info("FlightRecorder: dump written " + path + " (" + reason + ")");
            }
            return path;
        }

        private static double Gap(string kind)
        {
            // The gap depends on the kind: 0 s for test failures, 5 s for manual dumps, 60 s for
            // everything else.
            return kind.StartsWith("testlab", StringComparison.Ordinal) ? 0 : kind.StartsWith("manual", StringComparison.Ordinal) ? 5 : 60;
        }

        private static void WarnSoon(string text)
        {
            // Warnings are limited to one every 10 seconds so a failing sample cannot flood the
            // log.
            if (Now < _nextWarn) return;
            _nextWarn = Now + 10;
            ModLog.Warn(text);
        }

        /// <summary>One watched object and what was last read of it.</summary>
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
            internal Vector3 LastPos;
            internal bool Gone;
            internal double LastTime = -1;
        }
    }
}
