using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Features.Hub.Domain;
using FenriRo.Ui;

namespace FenriRo.Presentation.Hub;

/// <summary>
/// Routes <see cref="UiLog"/> into <see cref="ModLog"/>.
/// <para>
/// Installing these sinks makes a UI line carry the mod name and respect
/// a real per-mod switch. A mod's verbose line follows its own
/// <c>DebugLog</c> setting, so one mod's trace does not spam the log for
/// every mod.
/// </para>
/// </summary>
internal static class UiLogSinks
{
    /// <summary>
    /// Returns true only when all three sinks are still set once assigned.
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
        string owner = UiLog.Owner;
        // The verbose decision weighs the owner mod's own DebugLog switch together with the global
        // ModLog switch.
        if (!UiLogRoute.ShowVerbose(owner, OwnerDebugOn(owner), ModLog.DebugOn)) return;
        // Lines the route lets through are written at Info level.
        ModLog.Info(UiLogRoute.Tag(NameOf(owner), message));
    }

    /// <summary>
    /// Warnings and errors pass no debug switch, so they are always written.
    /// </summary>
    private static void Warn(string message) => ModLog.Warn(UiLogRoute.Tag(NameOf(UiLog.Owner), message));

    private static void Error(string message) => ModLog.Error(UiLogRoute.Tag(NameOf(UiLog.Owner), message));

    private static string NameOf(string? guid)
    {
        // Null when there is no owner or the guid is not a loaded plugin, so the line is tagged
        // without a name.
        return guid != null && Chainloader.PluginInfos.TryGetValue(guid, out var info) ? info.Metadata.Name : null;
    }

    /// <summary>
    /// The owner mod's own DebugLog.Enable toggle: the <c>Enable</c> entry of
    /// the mod's <c>DebugLog</c> section.
    /// </summary>
    private static bool OwnerDebugOn(string? guid)
    {
        // A mod that is unknown, has no instance, or has no bool DebugLog/Enable entry counts as
        // switched off.
        if (guid == null || !Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null) return false;
        // Read the ONE entry by key.
        return info.Instance.Config.TryGetEntry("DebugLog", "Enable", out ConfigEntry<bool> enable) && enable.Value;
    }
}
