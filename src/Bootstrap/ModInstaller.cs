namespace FenriRo.Bootstrap
{
    using FenriRo.Core;

    /// <summary>
    /// The installer of this mod's layers: the features
    /// and their dependency answers, and the wiring of every feature that
    /// starts. Driven by the entry point. New layers and features register
    /// here; the entry point never wires a feature by itself.
    /// Reachable through Current.
    /// </summary>
    internal sealed class ModInstaller
    {
        internal ModInstaller()
        {
            if (CoreLog.On)
            {
                FenriRo.Common.ModLog.Verbose("ModInstaller.ModInstaller()");
            }

            Deps = new DependencyRegistry();
            // Deps is built first because the feature registry takes its Trace.
            Features = new FeatureRegistry(Deps.Trace);
        }

        internal static ModInstaller Current { get; private set; }

        /// <summary>The dependency answers.</summary>
        internal DependencyRegistry Deps { get; }

        internal FeatureRegistry Features { get; }

        /// <summary>Installs the layers and their features and starts them; false when the refresh does not succeed.</summary>
        internal bool Install()
        {
            // Set before any feature is added, so anything reading Current during Add or Refresh
            // finds this installer.
            Current = this;
            // A feature that fails to add is only logged; the result of Install rests on Refresh
            // alone.
            Add(new FenriRo.Features.Diagnostics.Infrastructure.DiagnosticsFeature());
            Add(new FenriRo.Features.Items.Infrastructure.ItemsFeature());
            Add(new FenriRo.Features.Hub.Infrastructure.HubFeature());

            // Refresh runs once, after all three features are added.
            OperationResponse<int> r = Features.Refresh();
            if (!r.IsSuccess)
            {
                FenriRo.Common.ModLog.Error("ModInstaller: " + r.Reason);
            }

            FenriRo.Common.ModLog.Verbose(string.Format("ModInstaller: {0} feature(s) - {1}", Features.Count, r));
            return r.IsSuccess;
        }

        /// <summary>Stops the features and drops the installer (play ends).</summary>
        internal bool Uninstall()
        {
            OperationResponse<int> r = Features.StopAll();
            if (!r.IsSuccess)
            {
                FenriRo.Common.ModLog.Warn("ModInstaller: " + r.Reason);
            }

            // Cleared only while it still points here, so uninstalling an older installer never
            // clears a newer one. It is cleared even when StopAll fails.
            if (Current == this)
            {
                Current = null;
            }

            bool stopped = r.IsSuccess;
            if (FenriRo.Core.CoreLog.On)
            {
                FenriRo.Common.ModLog.Verbose("ModInstaller.Uninstall: returns " + FenriRo.Core.CoreLog.Shown(stopped) + " (line 45)");
            }
            return stopped;
        }

        private void Add(IFeature feature)
        {
            OperationResponse<int> r = Features.Add(feature);
            if (!r.IsSuccess)
            {
                FenriRo.Common.ModLog.Error("ModInstaller: feature not added - " + r.Reason);
            }
        }
    }
}
