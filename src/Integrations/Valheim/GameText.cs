using System;
using System.Collections.Generic;
using System.Reflection;
using FenriRo.Common;
using FenriRo.Core;

namespace FenriRo.Integrations.Valheim
{
    /// <summary>Pushes mod tables into the game's own localization.</summary>
    internal static class GameText
    {
        // Scanned with NonPublic: Localization members are not all public.
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // Cached - looked up once, not per hint.
        private static MethodInfo _addWord;
        /// <summary>
        /// Looked up together with AddWord; if m_cache is not found, EvictCache does nothing and
        /// returns false.
        /// </summary>
        private static FieldInfo _cache;

        /// <summary>Adds every mod's English defaults - once, from the SetupLanguage postfix.</summary>
        internal static int AddAll(Localization localization)
        {
            var added = 0;
            var tables = ModContexts.EnglishTables();
            foreach (var table in tables)
            {
                // The count is the sum over all tables, so one word in two mods' tables counts
                // twice.
                added += Add(localization, table.Value);
            }

            ModLog.Verbose($"GameText: {added} word(s) of {tables.Count} mod(s) added to the game's localization " +
                           $"({(localization == null ? "<none>" : localization.GetSelectedLanguage())})");
            return added;
        }

        /// <summary>Adds one table to the LIVE localization, right now.</summary>
        /// <remarks>
        /// Needed for tables that only exist after the game's own setup; without a localization yet the SetupLanguage
        /// patch adds the table later.
        /// </remarks>
        internal static int AddIfLoaded(Dictionary<string, string> table)
        {
            // Read from the static field, so a localization that is not set up yet gives null here
            // and nothing is added.
            var instanceField = typeof(Localization).GetField("m_instance", BindingFlags.Static | BindingFlags.NonPublic);
            var localization = instanceField?.GetValue(null) as Localization;
            var added = localization == null ? 0 : Add(localization, table);
            ModLog.Verbose($"GameText.AddIfLoaded: localization {(localization == null ? "not made yet (the SetupLanguage patch adds the table later)" : "exists")} - " +
                           $"added={added}, table={table?.Count ?? 0}");
            return added;
        }

        private static int Add(Localization localization, Dictionary<string, string> table)
        {
            var added = 0;
            if (localization == null || table == null)
            {
                ModLog.Verbose($"GameText.Add: nothing added - localization={localization != null}, " +
                               $"table={table?.Count.ToString() ?? "<none>"}");
                return added;
            }

            // A failed lookup stays null and is tried again on the next call.
            _addWord ??= typeof(Localization).GetMethod("AddWord", Inst, null, new[] { typeof(string), typeof(string) }, null);
            _cache ??= typeof(Localization).GetField("m_cache", Inst);
            if (_addWord == null)
            {
                ModLog.Warn("GameText: Localization.AddWord(string, string) not found - mod texts show as [key]");
                return added;
            }

            foreach (var pair in table)
            {
                // Null values go in as empty text.
                try
                {
                    _addWord.Invoke(localization, new object[] { pair.Key, pair.Value ?? "" });
                    added++;
                }
                catch (TargetInvocationException ex)
                {
                    // AddWord's own exception comes wrapped, so one failing word is logged and the
                    // rest of the table is still added.
                    ModLog.Warn($"GameText: word '{pair.Key}' not added - " +
                                $"{ex.InnerException?.GetType().FullName}: {ex.InnerException?.Message}; " +
                                $"the text shows as [{pair.Key}]");
                }
            }

            // Runs once after the whole table, even when nothing was added, so lookups cached
            // before this call do not keep their earlier results.
            EvictCache(localization);
            if (CoreLog.On)
            {
                ModLog.Verbose($"GameText.Add: {added} of {table.Count} word(s) added");
            }

            return added;
        }

        /// <summary>Evicts everything the localization has cached, so new words are looked up again.</summary>
        private static bool EvictCache(Localization localization)
        {
            // With no cache field or no EvictAll method, nothing throws; the result is just false.
            var cache = _cache?.GetValue(localization);
            var evictAll = cache?.GetType().GetMethod("EvictAll", Inst, null, Type.EmptyTypes, null);
            evictAll?.Invoke(cache, null);
            var done = evictAll != null;
            if (CoreLog.On)
            {
                ModLog.Verbose($"GameText.EvictCache: cache={cache?.GetType().Name ?? "<none>"}, evicted={done}");
            }

            return done;
        }
    }
}
