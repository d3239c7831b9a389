/*
 * ModContexts gives each assembly exactly one ModContext, created lazily the first time that
 * assembly asks and named after the assembly. ModContext holds that mod's logging state: display
 * name, log source, debug predicate, session flag, rate-limit history and an English text table.
 * Lookups go through one global lock, with a one-entry cache so repeated calls from the same
 * assembly skip it. The other static helpers scan every registered context under that lock, to
 * list names, look up English text or reset state for tests.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace FenriRo.Common
{
    public sealed class ModContext
    {
        /// <summary>
        /// Keeps the assembly's own name after Name is overridden, so test resets can restore it
        /// and AssemblyNames reports it.
        /// </summary>
        internal readonly string DefaultName;
        public string Name { get; internal set; }
        internal ManualLogSource Source;
        internal Func<bool> DebugOn;
        internal bool SessionStarted;
        internal readonly Dictionary<string, double> EveryLast = new Dictionary<string, double>();
        internal readonly Dictionary<string, double> LastWritten = new Dictionary<string, double>();
        internal readonly Dictionary<string, KeyValuePair<long, int>> OkSeen = new Dictionary<string, KeyValuePair<long, int>>();
        /// <summary>
        /// Guards the three history dictionaries above; every access to them takes this lock, and
        /// the reset helpers take it inside Gate.
        /// </summary>
        internal readonly object RepeatLock = new object();

        /// <summary>
        /// Per-mod UI English, looked up by key.
        /// </summary>
        internal Dictionary<string, string> English = new Dictionary<string, string>();

        internal ModContext(string name)
        {
            Name = name;
            DefaultName = name;
        }
    }

    public static class ModContexts
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<Assembly, ModContext> ByAssembly = new Dictionary<Assembly, ModContext>();
        private static volatile Last _last;

        private sealed class Last
        {
            public Assembly Asm;
            public ModContext Ctx;
        }

        /// <summary>
        /// The calling mod's context. Pass the mod's own Assembly.GetExecutingAssembly() when
        /// the call is reached through other framework code.
        /// </summary>
        public static ModContext For(Assembly assembly)
        {
            // A null assembly, including one from For with a null Type, maps to this library's own
            // context.
            if (assembly == null) assembly = typeof(ModContexts).Assembly;
            var last = _last;
            // Reference comparison on an immutable pair read once from a volatile field, so a hit
            // never pairs one lookup's assembly with another's context and needs no lock.
            if (last != null && (object)last.Asm == (object)assembly) return last.Ctx;
            lock (Gate)
            {
                ModContext ctx;
                if (!ByAssembly.TryGetValue(assembly, out ctx))
                {
                    ctx = new ModContext(assembly.GetName().Name);
                    ByAssembly[assembly] = ctx;
                }
                // Replaced on every locked lookup, so callers alternating between two assemblies
                // miss the cache and take the lock each time.
                _last = new Last { Asm = assembly, Ctx = ctx };
                return ctx;
            }
        }

        internal static bool ResetAllForTests()
        {
            lock (Gate)
            {
                foreach (var ctx in ByAssembly.Values)
                {
                    ctx.Name = ctx.DefaultName;
                    ctx.Source = null;
                    ctx.SessionStarted = false;
                    ctx.DebugOn = null;
                    lock (ctx.RepeatLock)
                    {
                        ctx.LastWritten.Clear();
                        ctx.OkSeen.Clear();
                        ctx.EveryLast.Clear();
                    }
                    // A new table rather than Clear, so a dictionary already handed out by
                    // EnglishTables keeps its entries.
                    ctx.English = new Dictionary<string, string>();
                }
                return true;
            }
        }

        // Rate-limit history only, so tests can emit the same line twice without it being
        // consumed as a repeat. Names and debug wiring survive.
        internal static bool ResetRepeatsForTests()
        {
            lock (Gate)
            {
                foreach (var ctx in ByAssembly.Values)
                {
                    lock (ctx.RepeatLock)
                    {
                        ctx.LastWritten.Clear();
                        ctx.OkSeen.Clear();
                        ctx.EveryLast.Clear();
                    }
                }
                return true;
            }
        }

        internal static ModContext AnyInitialisedForTests()
        {
            lock (Gate)
            {
                // With several started contexts this returns whichever the dictionary enumerates
                // first.
                foreach (var ctx in ByAssembly.Values)
                    if (ctx.SessionStarted) return ctx;
                return null;
            }
        }

        internal static List<KeyValuePair<string, Dictionary<string, string>>> EnglishTables()
        {
            var tables = new List<KeyValuePair<string, Dictionary<string, string>>>();
            lock (Gate)
            {
                // The pairs hold the live English dictionaries, so later changes to a table show
                // through after the lock is released.
                foreach (var ctx in ByAssembly.Values)
                    if (ctx.English != null && ctx.English.Count > 0)
                        tables.Add(new KeyValuePair<string, Dictionary<string, string>>(ctx.Name, ctx.English));
            }
            return tables;
        }

        internal static bool TryEnglish(string key, out string text)
        {
            text = null;
            if (string.IsNullOrEmpty(key)) return false;
            lock (Gate)
            {
                foreach (var ctx in ByAssembly.Values)
                    if (ctx.English != null && ctx.English.TryGetValue(key, out text)) return text != null;
            }
            return false;
        }

        internal static string[] Names()
        {
            lock (Gate)
            {
                var names = new List<string>();
                // Names can repeat, since several mods may set the same display name.
                foreach (var ctx in ByAssembly.Values) names.Add(ctx.Name);
                return names.ToArray();
            }
        }

        internal static string[] AssemblyNames()
        {
            lock (Gate)
            {
                var names = new List<string>();
                foreach (var ctx in ByAssembly.Values) names.Add(ctx.DefaultName);
                return names.ToArray();
            }
        }

        /// <summary>
        /// The context that owns this type's assembly, so a service extracted from a mod keeps
        /// writing to the mod's own log.
        /// </summary>
        public static ModContext For(Type type)
        {
            return For(type != null ? type.Assembly : null);
        }
    }
}
