/*
 * Keeps a bounded history of tracked objects, timeline notes and environment lines in game time,
 * and renders the part inside a requested window as one text dump. Each track is keyed by a caller
 * string and moves through its states in this order: Start creates or revives it, Add appends
 * samples, MarkGone stamps when it vanished, and Prune or Stop removes it. Samples for a key that
 * was never started are dropped and reported as false. Format reads all three stores against one
 * shared cutoff. It converts game times to wall-clock text by offsetting them from the dump
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FenriRo.Core;

namespace FenriRo.Features.Diagnostics.Domain
{
    // What the Flight Recorder remembers, because nobody knows beforehand which
    // second will be asked about.
    //
    // Rings that never grow; a dump writes what each of them holds within the
    // requested window.
    //
    //   tracks   per-object samples, timestamped against the game's clock so
    //            two objects line up
    //   notes    the events a diagnosis reads: state changes, decisions, test
    //            results, CHECK OFF, errors
    //   env      the sampler's line, kept whether or not anything is tracked
    //
    // Timestamps are game time, so a timeline can interleave tracks and notes.
    // Wall-clock printed beside it answers "when".
    internal sealed class FlightBook
    {
        /// <summary>
        /// Fixed at construction, this sizes the ring of every track created later, so all tracks
        /// hold the same number of samples.
        /// </summary>
        internal int SamplesPerTrack { get; }
        internal int TrackCount { get { return _tracks.Count; } }
        internal bool IsTracked(string key) { return key != null && _tracks.ContainsKey(key); }

        /// <summary>
        /// Every capacity is clamped to at least 1, so passing 0 or a negative size still gives
        /// working rings; for example, notes 0 becomes a one-note ring.
        /// </summary>
        internal FlightBook(int samplesPerTrack, int notes, int envSamples)
        {
            if (CoreLog.Due("Track.FlightBook", 2.0)) CoreLog.Every("Track.FlightBook", 2.0, "Track.FlightBook(samplesPerTrack=" + CoreLog.Shown(samplesPerTrack) + ", notes=" + CoreLog.Shown(notes) + ", envSamples=" + CoreLog.Shown(envSamples) + ")");
            SamplesPerTrack = Math.Max(1, samplesPerTrack);
            _notes = new FlightRing<FlightNote>(Math.Max(1, notes));
            _env = new FlightRing<FlightNote>(Math.Max(1, envSamples));
        }

        // Object identity is the caller's string key; the book does not know
        // what the id refers to.
        // CULTURE: NEUTRAL - keys are identifiers, compared ordinally.
        private readonly Dictionary<string, Track> _tracks = new Dictionary<string, Track>(StringComparer.Ordinal);
        /// <summary>
        /// Environment lines and notes live in separate rings, so a steady stream of sampler lines
        /// cannot evict timeline notes.
        /// </summary>
        private readonly FlightRing<FlightNote> _env;
        private readonly FlightRing<FlightNote> _notes;

        /// <summary>
        /// A key already tracked keeps its ring and samples; only its mod, label and activity are
        /// overwritten. Resetting GoneAt means starting an object that was marked gone brings it
        /// back and protects it from Prune. An empty label falls back to the key.
        /// </summary>
        internal bool Start(string key, string mod, string label, double now)
        {
            if (CoreLog.Due("Track.Start", 2.0)) CoreLog.Every("Track.Start", 2.0, "Track.Start(key=" + CoreLog.Shown(key) + ", mod=" + CoreLog.Shown(mod) + ", label=" + CoreLog.Shown(label) + ", now=" + CoreLog.Shown(now) + ")");
            // Nothing is ever stored under a null or empty key, so this returns false.
            if (string.IsNullOrEmpty(key)) { bool tracked = IsTracked(key); if (CoreLog.Due("Track.Start:59", 2.0)) CoreLog.Every("Track.Start:59", 2.0, "Track.Start: returns " + CoreLog.Shown(tracked) + " (line 59)"); return tracked; }
            Track t;
            if (!_tracks.TryGetValue(key, out t))
            {
                t = new Track { Samples = new FlightRing<FlightSample>(SamplesPerTrack) };
                _tracks[key] = t;
            }
            t.Mod = mod ?? "";
            t.Label = string.IsNullOrEmpty(label) ? key : label;
            t.LastActivity = now;
            t.GoneAt = -1.0;
            // The key was stored just above, so this is true on this path.
            bool started = IsTracked(key);
            if (CoreLog.Due("Track.Start:72", 2.0)) CoreLog.Every("Track.Start:72", 2.0, "Track.Start: returns " + CoreLog.Shown(started) + " (line 72)");
            return started;
        }

        /// <summary>
        /// This discards the track and its samples immediately, whereas MarkGone keeps them visible
        /// in dumps until Prune runs.
        /// </summary>
        internal bool Stop(string key)
        {
            return key != null && _tracks.Remove(key);
        }

        /// <summary>
        /// LastActivity is taken from the sample's own time rather than from a clock, so the track
        /// order in Format follows sample timestamps. A new sample also clears any gone mark.
        /// </summary>
        internal bool Add(string key, FlightSample sample)
        {
            if (CoreLog.Due("Track.Add", 2.0)) CoreLog.Every("Track.Add", 2.0, "Track.Add(key=" + CoreLog.Shown(key) + ", sample=" + CoreLog.Shown(sample) + ")");
            Track t;
            if (key == null || !_tracks.TryGetValue(key, out t)) { bool tracked = IsTracked(key); if (CoreLog.Due("Track.Add:86", 2.0)) CoreLog.Every("Track.Add:86", 2.0, "Track.Add: returns " + CoreLog.Shown(tracked) + " (line 86)"); return tracked; }
            t.Samples.Add(sample);
            t.LastActivity = sample.Time;
            t.GoneAt = -1.0;
            bool added = t.Samples.Count > 0;
            if (CoreLog.Due("Track.Add:92", 2.0)) CoreLog.Every("Track.Add:92", 2.0, "Track.Add: returns " + CoreLog.Shown(added) + " (line 92)");
            return added;
        }

        /// <summary>
        /// Returns true for any tracked key. Keeping the first stamp stops repeated calls from
        /// pushing back the prune deadline. For example, if it is marked at 10 and again at 15,
        /// Prune(40, 28) removes it because 30 &gt; 28; with the later stamp, 25 would not qualify.
        /// </summary>
        internal bool MarkGone(string key, double now)
        {
            if (CoreLog.Due("Track.MarkGone", 2.0)) CoreLog.Every("Track.MarkGone", 2.0, "Track.MarkGone(key=" + CoreLog.Shown(key) + ", now=" + CoreLog.Shown(now) + ")");
            Track t;
            if (key == null || !_tracks.TryGetValue(key, out t)) { bool tracked = IsTracked(key); if (CoreLog.Due("Track.MarkGone:102", 2.0)) CoreLog.Every("Track.MarkGone:102", 2.0, "Track.MarkGone: returns " + CoreLog.Shown(tracked) + " (line 102)"); return tracked; }
            if (t.GoneAt < 0.0) t.GoneAt = now;  // keep the FIRST timestamp
            bool gone = t.GoneAt >= 0.0;
            if (CoreLog.Due("Track.MarkGone:110", 2.0)) CoreLog.Every("Track.MarkGone:110", 2.0, "Track.MarkGone: returns " + CoreLog.Shown(gone) + " (line 110)");
            return gone;
        }

        // Drops tracks that have been gone longer than the given time.
        internal int Prune(double now, double goneSeconds)
        {
            if (CoreLog.Due("Track.Prune", 2.0)) CoreLog.Every("Track.Prune", 2.0, "Track.Prune(now=" + CoreLog.Shown(now) + ", goneSeconds=" + CoreLog.Shown(goneSeconds) + ")");
            // Keys are collected into a list first, because removing from the dictionary while
            // enumerating it would throw. Tracks with GoneAt -1 are never pruned, and the test is
            // strict: a track gone exactly goneSeconds ago stays.
            var doomed = _tracks.Where(kv => kv.Value.GoneAt >= 0.0 && (now - kv.Value.GoneAt) > goneSeconds).Select(kv => kv.Key).ToList();
            foreach (string k in doomed) _tracks.Remove(k);
            int removed = doomed.Count;
            if (CoreLog.Due("Track.Prune:124", 2.0)) CoreLog.Every("Track.Prune:124", 2.0, "Track.Prune: returns " + CoreLog.Shown(removed) + " (line 124)");
            return removed;
        }

        internal int Note(FlightNote note) { return _notes.Add(note); }
        internal int Env(FlightNote sample) { return _env.Add(sample); }

        // Writes every retained sample at or after (now - window).
        internal string Format(string reason, double now, double windowSeconds, DateTime wallNow, int maxTracks)
        {
            if (CoreLog.Due("Track.Format", 2.0)) CoreLog.Every("Track.Format", 2.0, "Track.Format(reason=" + CoreLog.Shown(reason) + ", now=" + CoreLog.Shown(now) + ", windowSeconds=" + CoreLog.Shown(windowSeconds) + ", wallNow=" + CoreLog.Shown(wallNow) + ", maxTracks=" + CoreLog.Shown(maxTracks) + ")");
            // The window is at least one second, and the cutoff is computed once so the
            // environment, timeline and track sections all share it. For example, with now 100 and
            // window 30, a note at 69.9 is left out and one at 70 is written.
            double from = now - Math.Max(1.0, windowSeconds);
            var sb = new StringBuilder();

            sb.Append("FLIGHT RECORDER DUMP - ").AppendLine(reason ?? "(no reason)");
            sb.Append("written ").Append(wallNow.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture))
                .Append(", window ").Append(Num(windowSeconds, "0")).Append(" s (from ")
                .Append(Clock(from, now, wallNow)).Append("), ")
                .Append(_tracks.Count).AppendLine(" tracked object(s)");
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

            // The most recently active tracks come first, with ties broken by ordinal key order,
            // so the selection is repeatable. Take never goes below one track.
            foreach (var kv in _tracks.OrderByDescending(kv => kv.Value.LastActivity).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(Math.Max(1, maxTracks)))
            {
                AppendTrack(sb, kv.Key, kv.Value, from, now, wallNow);
            }
            if (_tracks.Count > maxTracks)
            {
                sb.AppendLine().Append('(').Append(_tracks.Count - maxTracks).AppendLine(" more tracked object(s) not written)");
            }

            string dump = sb.ToString();
            if (CoreLog.Due("Track.Format:172", 2.0)) CoreLog.Every("Track.Format:172", 2.0, "Track.Format: returns " + CoreLog.Shown(dump) + " (line 172)");
            return dump;
        }

        // ── internals ─────────────────────────────────────────────────────

        private sealed class Track
        {
            internal string Mod;
            internal string Label;
            internal FlightRing<FlightSample> Samples;
            /// <summary>
            /// This holds the game time of the last Start or Add and decides which tracks make the
            /// maxTracks cut in Format.
            /// </summary>
            internal double LastActivity;
            /// <summary>
            /// A value of -1 means present. Any value of zero or more is the game time at which the
            /// object was first marked gone.
            /// </summary>
            internal double GoneAt = -1.0;
        }

        /// <summary>
        /// This writes a heading with mod, label and key, a GONE marker with its clock time if set,
        /// a column header, and one row per sample inside the window.
        /// </summary>
        private static void AppendTrack(StringBuilder sb, string key, Track t, double from, double now, DateTime wallNow)
        {
            if (CoreLog.Due("Track.AppendTrack", 2.0)) CoreLog.Every("Track.AppendTrack", 2.0, "Track.AppendTrack(sb=" + CoreLog.Shown(sb) + ", key=" + CoreLog.Shown(key) + ", t=" + CoreLog.Shown(t) + ", from=" + CoreLog.Shown(from) + ", now=" + CoreLog.Shown(now) + ", wallNow=" + CoreLog.Shown(wallNow) + ")");
            sb.AppendLine();
            sb.Append("== ").Append(t.Mod).Append(" / ").Append(t.Label).Append(" (").Append(key).Append(')');
            if (t.GoneAt >= 0.0) sb.Append("  GONE since ").Append(Clock(t.GoneAt, now, wallNow));
            sb.AppendLine();

            sb.AppendLine("time              x         y         z     m/s  facts (\"same\" = unchanged)");
            string lastFacts = null;  // facts are mostly repeats; print a change, mark a hold
            foreach (FlightSample s in t.Samples.Items(x => x.Time >= from))
            {
                sb.Append(Clock(s.Time, now, wallNow)).Append(' ')
                    .Append(Num(s.X, "0.0").PadLeft(9)).Append(' ')
                    .Append(Num(s.Y, "0.0").PadLeft(9)).Append(' ')
                    .Append(Num(s.Z, "0.0").PadLeft(9)).Append(' ')
                    .Append(Num(s.Speed, "0.00").PadLeft(7)).Append("  ")
                    .AppendLine(s.Facts == lastFacts ? "same" : s.Facts);
                // Because this updates after every row, "same" means equal to the row directly
                // above. For facts "a", "a", "b" the rows read "a", "same", "b". Since it starts
                // as null, a first sample whose facts are null prints "same".
                lastFacts = s.Facts;
            }
        }

        /// <summary>
        /// This shifts the dump's wall-clock moment by the game-time difference. For example, with
        /// t 95, now 100 and wallNow 12:00:10.000, it gives 12:00:05.000.
        /// </summary>
        private static string Clock(double t, double now, DateTime wallNow)
        {
            return wallNow.AddSeconds(t - now).ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        // CULTURE: NEUTRAL - dump lines carry numbers for a developer to read; the
        // invariant culture pins the decimal separator.
        private static string Num(double v, string format) { return v.ToString(format, System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// An immutable entry shared by the notes and environment rings. Null source or text become
    /// empty strings, so Format can append them without checks.
    /// </summary>
    internal readonly struct FlightNote
    {
        internal FlightNote(double time, string source, string text)
        {
            if (CoreLog.Due("FlightNote.FlightNote", 2.0)) CoreLog.Every("FlightNote.FlightNote", 2.0, "FlightNote.FlightNote(time=" + CoreLog.Shown(time) + ", source=" + CoreLog.Shown(source) + ", text=" + CoreLog.Shown(text) + ")");
            Time = time;
            Source = source ?? "";
            Text = text ?? "";
        }
        internal double Time { get; }
        internal string Source { get; }
        internal string Text { get; }
    }
}
