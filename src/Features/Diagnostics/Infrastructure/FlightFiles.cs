using System;
using System.IO;
using System.Linq;
using FenriRo.Common;
using FenriRo.Features.Diagnostics.Domain;
using CoreLog = FenriRo.Core.CoreLog;

namespace FenriRo.Features.Diagnostics.Infrastructure {
	// one text file per dump - a file is what can be handed to whoever needs to
	// read it and needs nothing installed: it opens in any editor on any
	// platform. The files go in a "flight" folder inside the library's own
	// cache folder, so nothing is written inside the game
	internal static class FlightFiles {
		private const string CacheOwner = "FenriRo";
		private const string Folder = "flight";

		internal static string Dir() {
			if (CoreLog.Due("FlightFiles.Dir", 2d)) ModLog.Every("FlightFiles.Dir", 2d, "FlightFiles.Dir()");
			// CreateDirectory does nothing when the folder already exists, so every call makes
			// sure it is there.
			string dir = Path.Combine(ModCache.Dir(CacheOwner), Folder);
			Directory.CreateDirectory(dir);
			if (CoreLog.Due("FlightFiles.Dir:27", 2d)) ModLog.Every("FlightFiles.Dir:27", 2d, "FlightFiles.Dir: returns " + CoreLog.Shown(dir) + " (line 27)");
			return dir;
		}

		// returns the path of the written file, or null if it could not be written
		internal static string Write(string reason, string text) {
			// Dir is called outside the try, so a failure to create the folder reaches the caller
			// instead of returning null.
			string dir = Dir();
			// A timestamp to the millisecond in front, so the names sort in the order the dumps
			// were written.
			string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "_" + TriggerRules.Slug(reason, 40) + ".txt");
			try {
				// UTF-8 without a byte order mark, so the file starts with the text itself.
				File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
			} catch (IOException ex) {
				ModLog.Warn("FlightRecorder: could not write " + path + ": " + ex.Message);
				return null;
			} catch (UnauthorizedAccessException ex) {
				ModLog.Warn("FlightRecorder: no permission to write " + path + ": " + ex.Message);
				return null;
			}
			string written = File.Exists(path) ? path : null;
			if (CoreLog.Due("FlightFiles.Write:50", 2d)) ModLog.Every("FlightFiles.Write:50", 2d, "FlightFiles.Write: returns " + CoreLog.Shown(written) + " (line 50)");
			return written;
		}

		// removes dumps older than keepDays, or beyond the newest keepMax
		// returns how many were removed
		internal static int Prune(int keepDays, int keepMax) {
			int removed = 0;
			try {
				// the newest first - then anything old, and anything past the cap
				var files = new DirectoryInfo(Dir()).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTime).ToList();
				// keepDays is at least 1. For example, keepDays 0 still keeps files written within
				// the last day.
				DateTime cutoff = DateTime.Now.AddDays(-Math.Max(1, keepDays));
				for (int i = 0; i < files.Count; i++) {
					// A file stays only if it is among the newest keepMax and not older than the
					// cutoff. With keepMax 50 and 60 recent files, the 10 oldest go. With keepMax
					// 0, every file goes.
					if (i < keepMax && files[i].LastWriteTime >= cutoff) continue;
					// If a delete fails, the loop stops there, and removed counts only the files
					// already deleted.
					files[i].Delete();
					removed++;
				}
			} catch (IOException ex) {
				ModLog.Warn("FlightRecorder: old dumps not removed: " + ex.Message);
			} catch (UnauthorizedAccessException ex) {
				ModLog.Warn("FlightRecorder: no permission to remove old dumps: " + ex.Message);
			}
			if (CoreLog.Due("FlightFiles.Prune:82", 2d)) ModLog.Every("FlightFiles.Prune:82", 2d, "FlightFiles.Prune: returns " + CoreLog.Shown(removed) + " (line 82)");
			return removed;
		}
	}
}
