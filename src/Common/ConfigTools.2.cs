using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace FenriRo.Common
{
    /// <summary>
    /// Tools for a mod's BepInEx config file: fixing decimal commas typed
    /// into the file and removing entries that are no longer settings.
    /// </summary>
    public static class ConfigTools
    {
        // A comma where the decimal point belongs: looks like a number as a
        // whole, but has no decimal point inside. Can't match "1,2,3".
        private static readonly Regex CommaNumber = new Regex(
            @"^\s*(?<k>[^=#]+?)\s*=\s*(?<v>-?\d+,\d+)\s*$");
        /// <summary>
        /// A section header such as "[General]" sets the section for the key lines below it.
        /// </summary>
        private static readonly Regex Section = new Regex(@"^\s*\[(?<s>[^\]]+)\]\s*$");

        /// <summary>
        /// Reads the config file's lines from disk as they are right now, so
        /// they can be checked for decimal commas. The caller must do this
        /// before <see cref="ConfigFile.Save"/>, because saving rewrites the
        /// whole file and would lose what the user had written.
        /// Returns null when the file is missing or can't be read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Capture(ConfigFile c)
        {
            // The calling assembly picks which mod's log is written; NoInlining keeps that caller
            // from being folded into another method.
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            try
            {
                if (c != null && !string.IsNullOrEmpty(c.ConfigFilePath) && File.Exists(c.ConfigFilePath))
                    return File.ReadAllLines(c.ConfigFilePath);
            }
            catch (IOException ex) { ModLog.Warn(ctx, "Config comma check skipped (file not readable): " + ex.Message); }
            catch (UnauthorizedAccessException ex) { ModLog.Warn(ctx, "Config comma check skipped (no access): " + ex.Message); }
            return null;
        }

        /// <summary>
        /// A decimal comma typed in the file (e.g. "PowerMul_max=1,2") is not
        /// valid and would take the default silently. Corrects such values of
        /// float and double settings and warns instead.
        /// Returns the number of fixed entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ApplyCommaFix(ConfigFile c, string[] lines)
        {
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            var fixedCount = 0;
            // A null line array from Capture means there is nothing to check, so zero fixes are
            // reported.
            if (c == null || lines == null)
            {
                ModLog.Verbose(ctx, "ConfigTools: no saved config lines, comma check not needed");
                return fixedCount;
            }
            // Keys before any section header are looked up under an empty section name.
            var currentSection = "";
            foreach (var line in lines)
            {
                var sm = Section.Match(line);
                if (sm.Success) { currentSection = sm.Groups["s"].Value.Trim(); continue; }
                var m = CommaNumber.Match(line);
                if (!m.Success) continue;
                var def = new ConfigDefinition(currentSection, m.Groups["k"].Value);
                // Lines for keys that no setting is bound to are skipped; only bound entries can
                // be corrected.
                if (!c.ContainsKey(def)) continue;
                var entry = c[def];
                // Only float and double settings are changed; a comma in an int or string value
                // stays as BepInEx read it.
                if (entry.SettingType != typeof(float) && entry.SettingType != typeof(double)) continue;
                double d;
                // Swapping the comma for a dot and parsing with the invariant culture gives the
                // same result whatever the system locale is: "1,2" becomes 1.2.
                if (!double.TryParse(
                        m.Groups["v"].Value.Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    continue;
                var was = entry.BoxedValue;
                // The value is cast to the setting's own type so BoxedValue gets the type it
                // expects, a float for float settings.
                entry.BoxedValue = entry.SettingType == typeof(float) ? (object)(float)d : d;
                fixedCount++;
                ModLog.Warn(ctx,
                    "Config [" + currentSection + "] " + def.Key + " = " + m.Groups["v"].Value +
                    ": a comma is read as the decimal point -> " +
                    Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture) +
                    " (BepInEx had read " + Convert.ToString(was, CultureInfo.InvariantCulture) + "). Please use a dot in the config file.");
            }
            ModLog.Verbose(ctx, "ConfigTools: comma check done, " + fixedCount + " value(s) corrected");
            return fixedCount;
        }

        /// <summary>
        /// Removes the orphaned entries the file still carries (entries in the
        /// file that no setting is bound to) and writes the file back.
        /// Returns how many were removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int DropRemoved(ConfigFile c)
        {
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            var removed = 0;
            try
            {
                // Reached by reflection, so a BepInEx without a visible
                // OrphanedEntries property still works.
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // With no property, or one that is not an IDictionary, nothing is removed but the
                // file is still saved.
                var orphans = prop != null ? prop.GetValue(c, null) as IDictionary : null;
                if (orphans != null)
                {
                    removed = orphans.Count;
                    orphans.Clear();
                }
                else
                {
                    ModLog.Verbose(ctx, "ConfigTools: OrphanedEntries not found in this BepInEx, old entries stay in the file");
                }
                // Saving rewrites the file from the bound settings alone, so the cleared orphans
                // drop out of it.
                c.Save();
                if (removed > 0)
                    ModLog.Info(ctx, "Config: " + removed + " entry(ies) that are no longer settings were removed from the file");
            }
            catch (TargetInvocationException ex) { ModLog.Warn(ctx, "Config: old entries could not be removed: " + ex.InnerException?.Message); }
            catch (IOException ex) { ModLog.Warn(ctx, "Config: the file could not be saved after removing old entries: " + ex.Message); }
            return removed;
        }
    }
}
