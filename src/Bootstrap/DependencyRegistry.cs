namespace FenriRo.Bootstrap
{
    using System;
    using FenriRo.Common;
    using FenriRo.Core;

    /// <summary>
    /// The mod's answers about its prerequisites: holds
    /// the trace the feature registry uses for its requirement checks.
    /// </summary>
    internal sealed class DependencyRegistry
    {
        internal DependencyRegistry()
        {
            // Set once here. ModInstaller passes this delegate to FeatureRegistry, so its check
            // lines go to ModLog.Verbose.
            Trace = (line) => ModLog.Verbose(line);
        }

        /// <summary>Tracing of requirement checks, one line each, through ModLog.</summary>
        internal Action<string> Trace { get; }
    }
}
