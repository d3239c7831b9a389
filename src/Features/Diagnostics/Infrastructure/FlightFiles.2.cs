using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FenriRo.Common;
using FenriRo.Features.Diagnostics.Domain;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    /// <summary>
    /// The flight recorder's files: where they go and how many are kept.
    /// </summary>
    /// <remarks>
    /// Dumps live in the shared mod cache, in a folder of their own.
    /// </remarks>
    internal static class FlightFiles
    {
        private const string CacheOwner = "FenriRo";
        private const string Folder = "flight";

        /// <summary>The folder the dumps go in, created on first use.</summary>
        internal static string Dir()
        {
            // This folder is resolved and created again on every call, so deleting it while the
            // game runs does no harm.
            string dir = Path.Combine(ModCache.Dir(CacheOwner), Folder);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes one dump and returns its path, or null when the disk refuses.</summary>
        internal static string Write(string reason, string text)
        {
            // The timestamp comes first and has fixed width with milliseconds, so names sort by
            // time. The reason is cut to a slug of at most 40 characters.
            string path = Path.Combine(Dir(),
                DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "_" + TriggerRules.Slug(reason, 40) + ".txt");
            try
            {
                // UTF-8 is written without a byte-order mark.
                File.WriteAllText(path, text, new UTF8Encoding(false));
            }
            catch (IOException e)
            {
                ModLog.Warn("FlightRecorder: could not write " + path + ": " + e.Message);
                return null;
            }
            catch (UnauthorizedAccessException e)
            {
                ModLog.Warn("FlightRecorder: no permission to write " + path + ": " + e.Message);
                return null;
            }
            // Null is returned unless the file can actually be seen afterwards.
            return File.Exists(path) ? path : null;
        }

        /// <summary>Removes dumps beyond the configured age and count; the oldest go first.</summary>
        internal static int Prune(int keepDays, int keepMax)
        {
            int removed = 0;
            try
            {
                List<FileInfo> files = new DirectoryInfo(Dir()).GetFiles("*.txt")
                    .OrderByDescending(delegate (FileInfo f) { return f.LastWriteTime; }).ToList();
                // At least one day is always kept, even when keepDays is 0 or negative.
                DateTime cutoff = DateTime.Now.AddDays(-System.Math.Max(1, keepDays));
                for (int i = 0; i < files.Count; i++)
                {
                    // A file is kept only if it is among the newest keepMax and also younger than
                    // the cutoff. A keepMax of 0 or less deletes every dump.
                    if (i < keepMax && files[i].LastWriteTime >= cutoff) continue;
                    // An error stops the loop, so older files are left until the next prune.
                    files[i].Delete();
                    removed++;
                }
            }
            catch (IOException e)
            {
                ModLog.Warn("FlightRecorder: old dumps not removed: " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                ModLog.Warn("FlightRecorder: no permission to remove old dumps: " + e.Message);
            }
            return removed;
        }
    }
}
