using FenriRo.Core;
using FenriRo.Common;

namespace FenriRo.Features.Hub.Infrastructure
{
    /// <summary>
    /// The Hub feature: registers FenriRo's own hub tabs on start, and closes
    /// the hub and its windows on stop.
    /// </summary>
    internal sealed class HubFeature : IFeature
    {
        internal const string FeatureId = "hub";

        /// <summary>
        /// The feature has no switch: IsEnabled always answers true.
        /// </summary>
        private const bool AlwaysOn = true;

        public string Id { get { return FeatureId; } }

        public bool IsEnabled() { return AlwaysOn; }

        public bool Start()
        {
            // Start succeeds only when FenriRo's own hub tabs were set up, so a failed tab init
            // marks the feature as not started.
            bool ok = FenriRo.Presentation.Hub.Registration.KyItemsTab.Init();
            ModLog.Verbose("HubFeature: started (FenriRo tabs " + ok + ")");
            return ok;
        }

        public bool Stop()
        {
            HubHost.Close("FenriRo stopping");
            KyWindows.CloseAll("FenriRo stopping");
            // Stop reports success only once the hub is really closed; it closes the hub first and
            // then any other open windows.
            bool gone = !Contracts.KyHub.IsOpen;
            ModLog.Verbose("HubFeature: stopped (hub closed " + gone + ")");
            return gone;
        }
    }
}
