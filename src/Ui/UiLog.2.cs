using System;
using UnityEngine;

namespace FenriRo.Ui
{
    /// <summary>
    /// Logging for the toolkit. The sinks can be replaced; the calling code marks the mod a
    /// window runs for (Within/Wrap), so a message raised inside is attributed to that mod.
    /// </summary>
    public static class UiLog
    {
        /// <summary>The mod the running code belongs to, set for the duration of a call
        /// (Within/Wrap).</summary>
        public static string Owner;

        public static Action<string> VerboseSink = s => Debug.Log("[Fensaro UI] " + s);
        public static Action<string> WarnSink = s => Debug.LogWarning("[Fensaro UI] " + s);
        public static Action<string> ErrorSink = s => Debug.LogError("[Fensaro UI] " + s);

        /// <summary>
        /// A sink set to null silences that level instead of throwing.
        /// </summary>
        public static void Verbose(string s) => VerboseSink?.Invoke(s);
        public static void Warn(string s) => WarnSink?.Invoke(s);
        public static void Error(string s) => ErrorSink?.Invoke(s);

        /// <summary>Runs <paramref name="work"/> with the owner switched to the given one
        /// for the duration, whatever it returns.</summary>
        public static T Within<T>(string owner, Func<T> work)
        {
            // A null delegate returns the type's default and leaves the owner unchanged.
            if (work == null) return default;
            var saved = Owner;
            Owner = owner;
            // The finally restores the previous owner even when work throws, so nested calls
            // unwind correctly.
            try { return work(); }
            finally { Owner = saved; }
        }

        /// <summary>An action that runs the delegate with the owner set to who created it,
        /// whenever it is later invoked (event handlers, option callbacks).</summary>
        public static Action Wrap(Action action)
        {
            if (action == null) return null;
            // The owner is captured now, when the handler is made, not when it later runs.
            var owner = Owner;
            return () => Within(owner, () => { action(); return true; });
        }

        public static Action<T> Wrap<T>(Action<T> action)
        {
            if (action == null) return null;
            // The owner at wrap time is captured, so the callback logs as that mod whoever invokes
            // it later.
            var owner = Owner;
            return v => Within(owner, () => { action(v); return true; });
        }
    }
}
