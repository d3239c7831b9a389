using System;

namespace FenriRo.Ui
{
    /// <summary>
    ///     Log lines written by the shared UI code. Nothing is written straight to the game
    ///     log: every line goes through <see cref="VerboseSink"/>, <see cref="WarnSink"/> or
    ///     <see cref="ErrorSink"/>, which a mod may replace to route them into its own log.
    ///     By default they go to the Unity log with a prefix.
    /// </summary>
    public static class UiLog
    {
        /// <summary>
        ///     The owner the current UI work runs on behalf of. Set by <see cref="Within"/>;
        ///     captured by <see cref="Wrap(Action)"/> at the moment the wrapper is made.
        /// </summary>
        public static string Owner;

        /// <summary>
        ///     The debug toggle consulted by <see cref="On"/>.
        /// </summary>
        internal static Func<bool> DebugOn;

        /// <summary>True when a verbose sink is wired and the debug toggle is set and on.</summary>
        internal static bool On
        {
            // The sink is checked first, so the toggle is never called while verbose output has
            // nowhere to go. A null toggle counts as off.
            get { return VerboseSink != null && DebugOn != null && DebugOn(); }
        }

        /// <summary>
        ///     Debug display of a value.
        /// </summary>
        internal static string Shown(object value)
        {
            return ShownText.Of(value);
        }

        /// <summary>Debug trace line. No-op while <see cref="VerboseSink"/> is null.</summary>
        public static void Verbose(string s)
        {
            VerboseSink?.Invoke(s);
        }

        /// <summary>
        ///     A problem a player can notice. No-op while <see cref="WarnSink"/> is null.
        /// </summary>
        public static void Warn(string s)
        {
            WarnSink?.Invoke(s);
        }

        /// <summary>A failure with no thrown exception. No-op while <see cref="ErrorSink"/> is null.</summary>
        public static void Error(string s)
        {
            ErrorSink?.Invoke(s);
        }

        /// <summary>
        ///     Run <paramref name="work"/> on behalf of <paramref name="owner"/> and restore the
        ///     previous owner on the way out. Null work returns the default value.
        /// </summary>
        public static T Within<T>(string owner, Func<T> work)
        {
            // Null work leaves Owner untouched.
            if (work == null) return default(T);
            string previousOwner = Owner;
            Owner = owner;
            try
            {
                return work();
            }
            finally
            {
                // This runs even when the work throws, so nested Within calls always unwind to the
                // outer owner.
                Owner = previousOwner;
            }
        }

        /// <summary>
        ///     A handler wrapped so that firing it runs on behalf of the owner current at
        ///     the time it was made, whoever invokes it later. Null in, null out.
        /// </summary>
        public static Action Wrap(Action action)
        {
            if (action == null) return null;
            // The owner is read here, when the wrapper is made. Changes to Owner before the
            // handler fires do not affect it.
            string owner = Owner;
            // Within takes a Func, so the Action is adapted with a dummy true result that is then
            // discarded.
            return () => Within(owner, () => { action(); return true; });
        }

        /// <summary>Same as the no-argument Wrap, for handlers that take a value.</summary>
        public static Action<T> Wrap<T>(Action<T> action)
        {
            if (action == null) return null;
            string owner = Owner;
            return value => Within(owner, () => { action(value); return true; });
        }

        /// <summary>Default sinks write to the Unity log; a mod may replace them.</summary>
        public static Action<string> VerboseSink = msg => UnityEngine.Debug.Log(string.Concat("[Fensaro UI] ", msg));

        /// <summary>
        /// Warn and Error invoke their sinks with ?., so setting a sink to null silences that
        /// level.
        /// </summary>
        public static Action<string> WarnSink = msg =>
            UnityEngine.Debug.LogWarning(string.Concat("[Fensaro UI] ", msg));

        public static Action<string> ErrorSink = msg =>
            UnityEngine.Debug.LogError(string.Concat("[Fensaro UI] ", msg));
    }
}
