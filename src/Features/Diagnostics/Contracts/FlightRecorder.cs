using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenriRo.Common;
using FenriRo.Features.Diagnostics.Infrastructure;
using UnityEngine;

namespace FenriRo.Features.Diagnostics.Contracts
{
    /// <summary>
    /// The flight recorder, for other FENSARO mods. They call this statically, exactly
    /// as they log; the calling assembly names the mod.
    ///
    /// A mod whose behaviour a report may hang on KEEPS its own history: start the
    /// track and Note every state change ONCE, at the place the change is decided.
    /// Sampling alone can miss the sample the later question needs.
    /// </summary>
    public static class FlightRecorder
    {
        /// <summary>
        /// Watch a world object: how it is each sample.
        /// <paramref name="facts"/> may be null. Returns whether a track now exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Track(Component target, string label, Func<string> facts = null)
        {
            // NoInlining keeps this method as its own frame, so GetCallingAssembly sees the
            // calling mod rather than the frame this call would be folded into.
            return FlightHost.Track(ModContexts.For(Assembly.GetCallingAssembly()), target, label, facts);
        }

        /// <summary>Stop watching an object. Returns whether it was tracked.</summary>
        public static bool Untrack(Component target)
        {
            // Needs no calling assembly, since a target is tracked under one key whichever mod
            // started it.
            return FlightHost.Untrack(target);
        }

        /// <summary>Put a line in the timeline. Returns whether it was kept.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Note(string text)
        {
            return FlightHost.Note(ModContexts.For(Assembly.GetCallingAssembly()).Name, text);
        }

        /// <summary>
        /// Write the whole history now. FenriRo also does it by itself, for a logged
        /// TEST that failed. Returns the dump's path, or null when the throttle refused.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Dump(string reason)
        {
            return FlightHost.DumpNow(ModContexts.For(Assembly.GetCallingAssembly()).Name, reason);
        }

        /// <summary>Where the last dump went, or null when none has been written.</summary>
        public static string LastDumpPath { get { return FlightHost.LastDumpPath; } }

        /// <summary>How many objects are watched right now.</summary>
        public static int TrackedCount { get { return FlightHost.TrackedCount; } }
    }
}
