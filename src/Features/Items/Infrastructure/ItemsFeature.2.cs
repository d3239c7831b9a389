using UnityEngine;
using FenriRo.Core;
using FenriRo.Features.Items.Contracts;
using FenriRo.Common;

namespace FenriRo.Features.Items.Infrastructure
{
    /// <summary>
    /// The KY-Items feature: hooks the item registry up to the game side.
    ///
    /// The registry exists OUTSIDE the feature: contributions are kept
    /// whether or not the feature runs, and stopping it leaves the
    /// registry's entries in place.
    /// </summary>
    internal sealed class ItemsFeature : IFeature
    {
        internal const string FeatureId = "ky-items";

        private const bool AlwaysOn = true;

        public string Id { get { return FeatureId; } }

        public bool IsEnabled() { return AlwaysOn; }

        public bool Start()
        {
            // Start fails when the game side could not be hooked; KyItems.Init tries the hook
            // again on a later call.
            bool hooked = KyItems.Init();
            ModLog.Verbose("ItemsFeature: started (game side hooked " + hooked + ")");
            return hooked;
        }

        public bool Stop()
        {
            ModLog.Verbose("ItemsFeature: stopped (the registry keeps its entries until the game exits)");
            // Stopping clears nothing, so this always answers true while the registry exists.
            return KyItems.All != null;
        }
    }
}
