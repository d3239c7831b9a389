/*
 * Finds float or double settings whose values were written with a comma as the decimal separator
 * and sets them to the intended number. Capture reads the raw lines of the config file.
 * ApplyCommaFix walks those lines, tracking the current [section], and passes each matching key =
 * value line to FixOne, which looks up the bound entry and overwrites its value. Lines are matched
 * only against entries already bound in the ConfigFile, so binding has to happen before
 * ApplyCommaFix. DropRemoved is separate: it empties the file's orphaned-entry map through
 * reflection and then saves.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using FenriRo.Core;

namespace FenriRo.Common
{
    public static class ConfigTools
    {
        /// <summary>
        /// Matches a section header such as "[Camera]"; the name is trimmed before use.
        /// </summary>
        private static readonly Regex Section = new Regex(@"^\s*\[(?<s>[^\]]+)\]\s*$");
        /// <summary>
        /// Matches a whole key = value line whose value is digits, one comma, then digits, with an
        /// optional minus sign: "Pitch = 1,5" gives k "Pitch" and v "1,5". Values like "1,5,2" or
        /// "+1,5", or a value followed by a # comment, do not match.
        /// </summary>
        private static readonly Regex CommaNumber = new Regex(@"^\s*(?<k>[^=#]+?)\s*=\s*(?<v>-?\d+,\d+)\s*$");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Capture(ConfigFile c)
        {
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            try
            {
                // Null when there is no ConfigFile, no path, or no file on disk; ApplyCommaFix
                // treats null as nothing to check.
                var capture = c != null && !string.IsNullOrEmpty(c.ConfigFilePath) && File.Exists(c.ConfigFilePath)
                    ? File.ReadAllLines(c.ConfigFilePath)
                    : null;
                if (CoreLog.On)
                {
                    ModLog.Verbose("ConfigTools.Capture: returns " + CoreLog.Shown(capture) + " (line 31)");
                }

                return capture;
            }
            catch (IOException ex)
            {
                ModLog.Warn(ctx, "Config comma check skipped (file not readable): " + ex.Message);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                ModLog.Warn(ctx, "Config comma check skipped (no access): " + ex.Message);
                return null;
            }
        }

        // Returns the number of comma-decimal float values that were corrected.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ApplyCommaFix(ConfigFile c, string[] lines)
        {
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            var corrected = 0;
            if (c == null || lines == null)
            {
                ModLog.Verbose(ctx, "ConfigTools: no saved config lines, comma check not needed");
                return corrected;
            }

            // Lines before the first header belong to the empty section name.
            var section = "";
            foreach (var line in lines)
            {
                var s = Section.Match(line);
                if (s.Success)
                {
                    section = s.Groups["s"].Value.Trim();
                    continue;
                }

                var m = CommaNumber.Match(line);
                if (!m.Success)
                {
                    continue;
                }

                // FixOne returns 0 or 1, so the sum counts corrected values.
                corrected += FixOne(c, section, m, ctx);
            }

            ModLog.Verbose(ctx, $"ConfigTools: comma check done, {corrected} value(s) corrected");
            return corrected;
        }

        private static int FixOne(ConfigFile c, string section, Match m, ModContext ctx)
        {
            var def = new ConfigDefinition(section, m.Groups["k"].Value);
            var entry = c.ContainsKey(def) ? c[def] : null;
            // Only float and double entries are changed; an int or string setting on a
            // comma-number line, or a key with no bound entry, counts 0.
            var floatLike = entry != null && (entry.SettingType == typeof(float) || entry.SettingType == typeof(double));
            var corrected = 0;
            if (floatLike
                && double.TryParse(m.Groups["v"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            {
                // The value BepInEx had read is kept only for the warning.
                var boxedValue = entry.BoxedValue;
                // The double is narrowed for float entries so the boxed type matches SettingType.
                entry.BoxedValue = entry.SettingType == typeof(float) ? (object)(float)parsed : parsed;
                corrected = 1;
                ModLog.Warn(
                    ctx,
                    "Config [" + section + "] " + def.Key + " = " + m.Groups["v"].Value +
                    ": a comma is read as the decimal point -> " +
                    Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture) +
                    " (BepInEx had read " + Convert.ToString(boxedValue, CultureInfo.InvariantCulture) +
                    "). Please use a dot in the config file.");
            }

            ModLog.Verbose(ctx, $"ConfigTools.FixOne: [{section}] {def.Key} -> {corrected}");
            return corrected;
        }

        // Drops config file entries left over from settings that have been removed: BepInEx keeps
        // them in OrphanedEntries and writes them back on every Save. Clearing that map and saving
        // removes them from the file.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int DropRemoved(ConfigFile c)
        {
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            var cleared = 0;
            try
            {
                var p = typeof(BepInEx.Configuration.ConfigFile).GetProperty(
                    "OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // Looked up by name with both public and non-public flags, so either visibility is
                // found; an exception thrown by the getter arrives as the
                // TargetInvocationException caught below.
                if (p?.GetValue(c, null) is IDictionary orphaned)
                {
                    // Counted before clearing, so this count is returned even when the Save below
                    // throws.
                    cleared = orphaned.Count;
                    orphaned.Clear();
                }
                else
                {
                    ModLog.Verbose(ctx, "ConfigTools: OrphanedEntries not found in this BepInEx, old entries stay in the file");
                }

                // Saving also runs when no map was found.
                c.Save();
                if (cleared > 0)
                {
                    ModLog.Info(ctx, $"Config: {cleared} entry(ies) that are no longer settings were removed from the file");
                }
            }
            catch (TargetInvocationException ex)
            {
                ModLog.Warn(ctx, "Config: old entries could not be removed: " + ex.InnerException?.Message);
            }
            catch (IOException ex)
            {
                ModLog.Warn(ctx, "Config: the file could not be saved after removing old entries: " + ex.Message);
            }

            return cleared;
        }
    }
}
