using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Features.Hub.Domain;
using FenriRo.Ui;

namespace FenriRo.Presentation.Hub
{
    // Wires FenriRo.Ui.UiLog's global sinks to the shared ModLog logger. A UI line
    // is routed per the registered owner: tagged with the owner's name, and a verbose
    // line is shown at Info only when UiLogRoute allows it for that owner's own
    // "DebugLog" switch.
    internal static class UiLogSinks
    {
        /// <summary>
        /// Returns true only when all three sinks took hold, so a caller can tell the routing was
        /// installed; each sink reads UiLog.Owner at call time rather than capturing it here.
        /// </summary>
        internal static bool Install()
        {
            UiLog.VerboseSink = Verbose;
            UiLog.WarnSink = Warn;
            UiLog.ErrorSink = Error;
            ModLog.Verbose("UiLogSinks: installed (UI lines carry the mod name; a mod's debug line follows that mod's DebugLog switch)");
            return UiLog.VerboseSink != null && UiLog.WarnSink != null && UiLog.ErrorSink != null;
        }

        private static void Verbose(string message)
        {
            string guid = UiLog.Owner;
            // The owner's own switch and the shared ModLog switch both feed UiLogRoute, which
            // alone decides whether a verbose line passes; a line it refuses is dropped, not
            // demoted.
            if (!UiLogRoute.ShowVerbose(guid, OwnerDebugOn(guid), ModLog.DebugOn))
            {
                return;
            }
            // A verbose line that passes is written at Info, so it shows without the shared
            // logger's own debug level being raised.
            ModLog.Info(UiLogRoute.Tag(NameOf(guid), message));
        }

        private static void Warn(string message)
        {
            ModLog.Warn(UiLogRoute.Tag(NameOf(UiLog.Owner), message));
        }

        private static void Error(string message)
        {
            ModLog.Error(UiLogRoute.Tag(NameOf(UiLog.Owner), message));
        }

        private static string NameOf(string guid)
        {
            PluginInfo info;
            // Null for an unknown or null owner; UiLogRoute.Tag then receives no name for the
            // line.
            return guid != null && Chainloader.PluginInfos.TryGetValue(guid, out info) ? info.Metadata.Name : null;
        }

        // The owner's own BepInEx DebugLog switch, read live from its plugin config; false
        // when the owner is not a loaded plugin here or defines no such entry.
        private static bool OwnerDebugOn(string guid)
        {
            PluginInfo info;
            if (guid == null || !Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Instance == null)
            {
                return false;
            }
            ConfigEntry<bool> entry;
            // Only a bool entry under section "DebugLog", key "Enable" counts; the value is read
            // on each call, so toggling it in the config takes effect on the next line.
            return info.Instance.Config.TryGetEntry("DebugLog", "Enable", out entry) && entry.Value;
        }
    }
}
