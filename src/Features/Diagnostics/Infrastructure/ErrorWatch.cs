using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using FenriRo.Common;
using FenriRo.Features.Diagnostics.Domain;

namespace FenriRo.Features.Diagnostics.Infrastructure {
	// keeps the mistakes of the mods found since the last test started. The test
	// wants a NUMBER - it must notice an error that appeared while the test ran,
	// even if the mod already logged one earlier this game start. Whether a line
	// belongs to one of our mods is decided by ErrorRules, from the log source
	// and the text of the error
	internal static class ErrorWatch {
		/// <summary>
		/// Caps only the stored texts. Counting goes on past 20, and later texts are simply not
		/// kept.
		/// </summary>
		private const int KeepMax = 20;
		private static readonly object Gate = new object();
		private static readonly List<string> Since = new List<string>();
		private static int _total;
		private static int _sinceMark;
		private static ErrorListener _listener;

		// every error of our mods seen since the game started
		internal static int Total { get { lock (Gate) return _total; } }

		// starts counting. Returns whether the listener is there - without it the
		// count stays at zero and a test would pass on a mod that broke while it ran
		internal static bool Install() {
			// The listener is created only once, so calling Install again never adds a second one.
			if (_listener == null) {
				_listener = new ErrorListener();
				Logger.Listeners.Add(_listener);
			}
			// Reports whether the listener is really in the list, not just whether Add was called.
			bool installed = Logger.Listeners.Contains(_listener);
			ModLog.Verbose($"ErrorWatch.Install: listening {installed} (errors of FensaroDev mods counted from every log source)");
			return installed;
		}

		// stops counting - game off
		internal static bool Uninstall() {
			if (_listener != null) Logger.Listeners.Remove(_listener);
			// gone is gone, whether we took it off just now or it had already been
			// dropped - and the reference is cleared both ways, so that a later
			// Install adds a fresh listener
			bool gone = _listener == null || !Logger.Listeners.Contains(_listener);
			_listener = null;
			ModLog.Verbose($"ErrorWatch.Uninstall: listener gone {gone}, {Total} error(s) of FensaroDev mods seen this game start");
			return gone;
		}

		// starts a fresh count from now - called when a test starts. Returns how
		// many had been counted before the mark
		internal static int Mark(string why) {
			int before;
			// The count and the kept texts are cleared under one lock, so SinceMarkText never
			// pairs one test's count with another test's first error. Total is never reset.
			lock (Gate) {
				before = _sinceMark;
				_sinceMark = 0;
				Since.Clear();
			}
			ModLog.Verbose($"ErrorWatch.Mark ({why}): {before} error(s) before the mark no longer count");
			return before;
		}

		// lab testing resets a mod and reloads it, which logs errors of its own -
		// those must not count against the next test, so the count starts afresh
		internal static int LabReset() { return Mark("lab test reset"); }

		// the listener calls this for an error or fatal line from anywhere -
		// returns whether the line was one of our mods'
		internal static bool Seen(string source, string level, string text) {
			// The names are read and the line is checked before taking Gate, so the lock covers
			// only the counters.
			string[] mods = ModNames();
			bool ours = ErrorRules.IsOurs(source, text, mods);
			if (!ours) {
				ModLog.Verbose($"ErrorWatch.Seen: {level} line of '{source}' is not from a FensaroDev mod - not counted");
				return ours;
			}
			string noted = "[" + level + ":" + source + "] " + Short(text, mods);
			int since;
			lock (Gate) {
				_total++;
				// Pre-increment: the first error after a mark is reported as error 1.
				since = ++_sinceMark;
				// Because the list is cleared together with the count, Since[0] is always the
				// first error of this test.
				if (Since.Count < KeepMax) Since.Add(noted);
			}
			ModLog.Verbose($"ErrorWatch.Seen: error {since} of this test counted - {noted}");
			return ours;
		}

		// what the result box shows - the count since the mark and the first error
		internal static string SinceMarkText() {
			int since; string first;
			lock (Gate) {
				since = _sinceMark;
				// When since is above zero, Since is never empty: both are reset together and the
				// first 20 entries are always kept.
				first = Since.FirstOrDefault();
			}
			// For example "errors 2; first: [Error:src] message at frame".
			string text = since == 0 ? "errors 0" : $"errors {since}; first: {first}";
			ModLog.Verbose($"ErrorWatch.SinceMarkText: {text} ({Total} since the game started)");
			return text;
		}

		// the names and assembly names of every mod found. Read every time, not
		// remembered, because more mods are found after ErrorWatch is installed
		private static string[] ModNames() {
			// Distinct drops a name that is both a mod name and an assembly name.
			string[] names = ModContexts.Names().Concat(ModContexts.AssemblyNames()).Distinct().ToArray();
			ModLog.Verbose($"ErrorWatch.ModNames: {names.Length} name(s)");
			return names;
		}

		// the first line, plus the first later line that names one of our mods -
		// cut, because this goes in the result box
		private static string Short(string text, string[] mods) {
			// Split always returns at least one element, so lines[0] exists even for null or empty
			// text.
			string[] lines = (text ?? "").Split('\n');
			// Skips the first line, which is the message itself, and looks at the following lines
			// for one naming our code.
			string ours = lines.Skip(1).Select(l => l.Trim()).FirstOrDefault(
				l => mods.Any(m => ErrorRules.NamesType(l, m)));
			string first = ErrorRules.FirstLine(lines[0], 160);
			string noted = ours == null ? first : first + " at " + ErrorRules.FirstLine(ours, 160);
			ModLog.Verbose("ErrorWatch.Short: " + (ours == null ? "no frame of our code" : "our frame found"));
			return noted;
		}
	}
}
