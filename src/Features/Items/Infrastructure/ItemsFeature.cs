/*
 * Wraps the item registry as a feature that always reports itself enabled. Start returns whether
 * KyItems.Init hooked the game side, and Stop unhooks nothing, reporting only whether the
 * registry's entry list exists.
 */
using FenriRo.Core;
using FenriRo.Common;
using FenriRo.Features.Items.Contracts;

namespace FenriRo.Features.Items.Infrastructure
{
    // KyItems: one feature, always on - starting it hooks the item registry into the game.
    internal sealed class ItemsFeature : IFeature
    {
        internal const string FeatureId = "ky-items";
        const bool AlwaysOn = true;

        public string Id { get { return FeatureId; } }

        public bool IsEnabled()
        {
            ModLog.Every("ItemsFeature.IsEnabled:20", 2.0, "ItemsFeature.IsEnabled returns");
            return AlwaysOn;
        }

        public bool Start()
        {
            bool hooked = KyItems.Init();
            ModLog.Verbose($"ItemsFeature: started (game side hooked {hooked})");
            return hooked;
        }

        public bool Stop()
        {
            ModLog.Verbose("ItemsFeature: stopped (the registry keeps its entries until the game exits)");
            return KyItems.All != null;
        }
    }
}
