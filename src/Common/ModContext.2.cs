using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;

namespace FenriRo.Common
{
    /// <summary>
    /// One per consuming mod assembly (keyed via <see cref="ModContexts"/>). Holds the
    /// state that would otherwise be static and shared by every mod using this library.
    /// </summary>
    public sealed class ModContext
    {
        /// <summary>The mod's display name; starts as the assembly name.</summary>
        public string Name { get; internal set; }
        /// <summary>
        /// Kept so ResetAllForTests can give back the assembly's name after Name was changed.
        /// </summary>
        internal readonly string DefaultName;
        internal ManualLogSource Source;
        internal bool SessionStarted;
        internal Func<bool> DebugOn;
        internal readonly Dictionary<string, KeyValuePair<long, int>> OkSeen =
            new Dictionary<string, KeyValuePair<long, int>>();
        internal readonly Dictionary<string, double> LastWritten = new Dictionary<string, double>();
        /// <summary>
        /// Guards LastWritten, OkSeen and EveryLast; the reset methods clear all three under it.
        /// </summary>
        internal readonly object RepeatLock = new object();
        internal readonly Dictionary<string, double> EveryLast = new Dictionary<string, double>();
        internal Dictionary<string, string> English = new Dictionary<string, string>();

        internal ModContext(string name) { Name = name; DefaultName = name; }
    }

    /// <summary>
    /// Per-consuming-mod isolation: each consuming assembly resolves to its own
    /// <see cref="ModContext"/>.
    /// </summary>
    public static class ModContexts
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<Assembly, ModContext> ByAssembly =
            new Dictionary<Assembly, ModContext>();

        // One-slot cache of the last (assembly -> context) resolution, so repeated
        // lookups for the same assembly skip the lock. A single field write is
        // atomic, so the lock-free reader stays at worst out-of-date by one lookup.
        private static volatile Last _last;

        private sealed class Last
        {
            public Assembly Asm;
            public ModContext Ctx;
        }

        /// <summary>
        /// The context for <paramref name="assembly"/>, created on first use and named
        /// after the assembly. When null, this library's own assembly is used.
        /// </summary>
        public static ModContext For(Assembly assembly)
        {
            if (assembly == null) assembly = typeof(ModContexts).Assembly;
            var last = _last;                              // snapshot
            // Comparing the snapshot's Asm with its own Ctx gives a matching pair, because both
            // fields come from one object that is written once.
            if (last != null && last.Asm == assembly) return last.Ctx;
            lock (Gate)
            {
                ModContext ctx;
                if (!ByAssembly.TryGetValue(assembly, out ctx))
                {
                    ctx = new ModContext(assembly.GetName().Name);
                    ByAssembly[assembly] = ctx;
                }
                // A new Last object is published instead of changing the old one's fields, so a
                // lock-free reader never sees Asm and Ctx from different lookups.
                _last = new Last { Asm = assembly, Ctx = ctx };
                return ctx;
            }
        }

        /// <summary>
        /// The context for a type's own assembly.
        /// </summary>
        public static ModContext For(Type type)
        {
            // A null type falls back to this library's own context through For(Assembly).
            return For(type != null ? type.Assembly : null);
        }

        /// <summary>Clears repeat state, logger, session state and language tables across every context (test-only).</summary>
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
                    // The repeat tables are cleared under RepeatLock as well as Gate, so a logger
                    // holding only RepeatLock can't see a half-cleared state.
                    lock (ctx.RepeatLock) { ctx.LastWritten.Clear(); ctx.OkSeen.Clear(); ctx.EveryLast.Clear(); }
                    ctx.English = new Dictionary<string, string>();
                }
            }
            return true;
        }

        /// <summary>
        /// Clears only the repeat-gating state of every context (test-only).
        /// <see cref="ResetAllForTests"/> additionally forgets the logger and language
        /// every context registered.
        /// </summary>
        internal static bool ResetRepeatsForTests()
        {
            lock (Gate)
            {
                foreach (var ctx in ByAssembly.Values)
                    lock (ctx.RepeatLock) { ctx.LastWritten.Clear(); ctx.OkSeen.Clear(); ctx.EveryLast.Clear(); }
            }
            return true;
        }

        /// <summary>The context with session state, or null (test-only).</summary>
        internal static ModContext AnyInitialisedForTests()
        {
            lock (Gate)
                foreach (var ctx in ByAssembly.Values)
                    if (ctx.SessionStarted) return ctx;
            return null;
        }

        internal static string[] Names()
        {
            lock (Gate)
            {
                var list = new List<string>();
                foreach (var ctx in ByAssembly.Values) list.Add(ctx.Name);
                return list.ToArray();
            }
        }
    }
}
