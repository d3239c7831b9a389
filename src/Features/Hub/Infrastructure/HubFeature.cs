/*
 * Feature entry for the hub. It always reports itself enabled. Start initializes the items tab and
 * returns whether the game side is ready. Stop closes the hub host and every window, and succeeds
 * only if the hub is no longer open afterwards.
 */
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Items.Contracts;
using FenriRo.Presentation.Hub.Registration;

namespace FenriRo.Features.Hub.Infrastructure;

internal sealed class HubFeature : IFeature
{
    internal const string FeatureId = "hub";

    private const bool AlwaysOn = true;

    public string Id => FeatureId;

    public bool IsEnabled()
    {
        ModLog.Every("HubFeature.IsEnabled:22", 2, "HubFeature.IsEnabled returns");
        return AlwaysOn;
    }

    public bool Start()
    {
        var gameReady = KyItemsTab.Init();
        ModLog.Verbose($"HubFeature: started (FenriRo tabs {gameReady})");
        return gameReady;
    }

    public bool Stop()
    {
        HubHost.Close("FenriRo stopping");
        KyWindows.CloseAll("FenriRo stopping");
        var closed = !KyHub.IsOpen;
        ModLog.Verbose($"HubFeature: stopped (hub closed {closed})");
        return closed;
    }
}
