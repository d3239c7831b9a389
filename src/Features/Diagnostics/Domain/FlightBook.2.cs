/*
 * Keeps the recorder's history in fixed-size rings and renders it as one text dump. Tracks are
 * keyed by string, and each holds its own ring of samples, its last activity time and, once marked
 * gone, when that happened. Notes and environment lines go to two shared rings. Start, Add,
 * MarkGone and Prune change tracks, and Format reads everything, keeping only entries within the
 * window before the given now. Every time comes from the caller, so all of them must share one
 * clock for the window and the printed clock times to line up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FenriRo.Features.Diagnostics.Domain
{
    /// <summary>
    /// The recorder's memory and a plain text book. It knows nothing of the game and
    /// of the clock: every call gets its time, so the tests can drive the book with
    /// plain numbers.
    /// </summary>
    internal sealed class FlightBook
    {
        private sealed class Track
        {
            internal string Mod;
            internal string Label;
            internal FlightRing<FlightSample> Samples;
            internal double LastActivity;
            /// <summary>
            /// -1 means not gone; any value of 0 or more is the time of the first MarkGone, which
            /// Prune measures from and Format prints.
            /// </summary>
            internal double GoneAt = -1.0;
        }

        internal int SamplesPerTrack { get; }
        internal int TrackCount { get { return _tracks.Count; } }

        private readonly FlightRing<FlightNote> _notes;
        private readonly FlightRing<FlightNote> _env;
        private readonly Dictionary<string, Track> _tracks =
            new Dictionary<string, Track>(StringComparer.Ordinal);

        internal FlightBook(int samplesPerTrack, int notes, int envSamples)
        {
            // Each size is raised to at least 1 because a FlightRing with capacity below 1 throws
            // in its constructor.
            SamplesPerTrack = Math.Max(1, samplesPerTrack);
            _notes = new FlightRing<FlightNote>(Math.Max(1, notes));
            _env = new FlightRing<FlightNote>(Math.Max(1, envSamples));
        }

        internal bool IsTracked(string key) { return key != null && _tracks.ContainsKey(key); }

        /// <summary>Start (or restart) a track. Returns whether the key is now tracked.</summary>
        internal bool Start(string key, string mod, string label, double now)
        {
            // An empty or null key is never stored, so this answers false.
            if (string.IsNullOrEmpty(key)) { return IsTracked(key); }
            Track t;
            if (!_tracks.TryGetValue(key, out t))
            {
                // Restarting an existing key skips this branch and keeps its old samples; only the
                // mod, label, activity time and gone mark are reset.
                t = new Track { Samples = new FlightRing<FlightSample>(SamplesPerTrack) };
                _tracks[key] = t;
            }
            t.Mod = mod ?? "";
            t.Label = string.IsNullOrEmpty(label) ? key : label;
            t.LastActivity = now;
            t.GoneAt = -1.0;
            return IsTracked(key);
        }

        internal bool Stop(string key) { return key != null && _tracks.Remove(key); }

        /// <summary>A sample for a tracked object. Returns whether it was kept.</summary>
        internal bool Add(string key, FlightSample sample)
        {
            Track t;
            if (key == null || !_tracks.TryGetValue(key, out t)) { return IsTracked(key); }
            t.Samples.Add(sample);
            t.LastActivity = sample.Time;
            // A sample for a track marked gone clears the mark, so an object seen again is not
            // pruned.
            t.GoneAt = -1.0;
            return t.Samples.Count > 0;
        }

        /// <summary>Mark the object gone; the first mark wins. Returns whether the track is marked gone.</summary>
        internal bool MarkGone(string key, double now)
        {
            Track t;
            if (key == null || !_tracks.TryGetValue(key, out t)) { return IsTracked(key); }
            // Later marks leave the first time in place, so repeated reports do not push pruning
            // back.
            if (t.GoneAt < 0.0) { t.GoneAt = now; }
            return t.GoneAt >= 0.0;
        }

        /// <summary>Gone tracks past <paramref name="goneSeconds"/> are dropped. Returns how many were dropped.</summary>
        internal int Prune(double now, double goneSeconds)
        {
            // Keys are collected into a list first because removing from a Dictionary while
            // enumerating it throws. The test is strictly greater: a track gone at 10 with
            // goneSeconds 30 is kept at now 40 and dropped at 40.1.
            List<string> done = _tracks
                .Where(kv => kv.Value.GoneAt >= 0.0 && now - kv.Value.GoneAt > goneSeconds)
                .Select(kv => kv.Key)
                .ToList();
            foreach (string key in done) { _tracks.Remove(key); }
            return done.Count;
        }

        internal int Note(FlightNote note) { return _notes.Add(note); }
        internal int Env(FlightNote sample) { return _env.Add(sample); }

        /// <summary>
        /// The whole book as text. The most recently active tracks first; a track's
        /// rows are its ring, and a fact line repeats only where it changed.
        /// </summary>
        internal string Format(string reason, double now, double windowSeconds, DateTime wallNow, int maxTracks)
        {
            // The window is at least one second. With now 100 and window 60, from is 40, and a
            // note at 39.9 is left out of every section.
            double from = now - Math.Max(1.0, windowSeconds);
            var sb = new StringBuilder();
            sb.Append("FLIGHT RECORDER DUMP - ").AppendLine(reason ?? "(no reason)");
            sb.Append("written ").Append(wallNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
              .Append(", window ").Append(Num(windowSeconds, "0")).Append(" s (from ")
              .Append(Clock(from, now, wallNow)).Append("), ").Append(_tracks.Count).AppendLine(" tracked object(s)");
            sb.AppendLine();
            sb.AppendLine("== environment");
            foreach (FlightNote e in _env.Items(x => x.Time >= from))
            {
                sb.Append(Clock(e.Time, now, wallNow)).Append("  ").AppendLine(e.Text);
            }
            sb.AppendLine();
            sb.AppendLine("== timeline (state changes, decisions, test results, CHECK OFF, errors)");
            foreach (FlightNote n in _notes.Items(x => x.Time >= from))
            {
                sb.Append(Clock(n.Time, now, wallNow)).Append("  [").Append(n.Source).Append("] ").AppendLine(n.Text);
            }
            // Equal activity times fall back to ordinal key order, so two dumps of the same book
            // list tracks the same way.
            var ordered = _tracks.OrderByDescending(kv => kv.Value.LastActivity).ThenBy(kv => kv.Key, StringComparer.Ordinal);
            foreach (KeyValuePair<string, Track> kv in ordered.Take(Math.Max(1, maxTracks)))
            {
                AppendTrack(sb, kv.Key, kv.Value, from, now, wallNow);
            }
            // With 5 tracks and maxTracks 3, three are written and this line reports 2 more.
            if (_tracks.Count > maxTracks)
            {
                sb.AppendLine().Append('(').Append(_tracks.Count - maxTracks).AppendLine(" more tracked object(s) not written)");
            }
            return sb.ToString();
        }

        private static void AppendTrack(StringBuilder sb, string key, Track t, double from, double now, DateTime wallNow)
        {
            sb.AppendLine();
            sb.Append("== ").Append(t.Mod).Append(" / ").Append(t.Label).Append(" (").Append(key).Append(')');
            if (t.GoneAt >= 0.0) { sb.Append("  GONE since ").Append(Clock(t.GoneAt, now, wallNow)); }
            sb.AppendLine();
            sb.AppendLine("time              x         y         z     m/s  facts (\"same\" = unchanged)");
            // A sample's facts are at least "" and never null, so the first row in the window
            // always prints its facts in full.
            string lastFacts = null;
            foreach (FlightSample s in t.Samples.Items(x => x.Time >= from))
            {
                sb.Append(Clock(s.Time, now, wallNow)).Append(' ')
                  .Append(Num(s.X, "0.0").PadLeft(9)).Append(' ')
                  .Append(Num(s.Y, "0.0").PadLeft(9)).Append(' ')
                  .Append(Num(s.Z, "0.0").PadLeft(9)).Append(' ')
                  .Append(Num(s.Speed, "0.00").PadLeft(7)).Append("  ")
                  .AppendLine(s.Facts == lastFacts ? "same" : s.Facts);
                lastFacts = s.Facts;
            }
        }

        private static string Clock(double t, double now, DateTime wallNow)
        {
            // A recorder time is placed by its offset from now: t 95 with now 100 prints wallNow
            // minus 5 seconds.
            return wallNow.AddSeconds(t - now).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        private static string Num(double v, string format)
        {
            // Invariant culture keeps a decimal point whatever the machine's locale.
            return v.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
