using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common
{
    // Rebuilds the settings list of the first configuration manager found among the loaded
    // plugins, by calling its BuildSettingList method, so settings added later show up.
    // Tries every known GUID in order.
    public static class ConfigManagerRefresh
    {
        /// <summary>
        /// Order matters: only the first of these that is loaded with a live instance is rebuilt.
        /// </summary>
        private static readonly string[] Guids =
        {
            "com.bepis.bepinex.configurationmanager",
            "_shudnal.ConfigurationManager"
        };

        // A copy of the GUIDs that are looked for.
        public static string[] KnownGuids => (string[])Guids.Clone();

        // Rebuilds the list of the configuration manager found. True when the list was rebuilt;
        // false when no manager is loaded or its rebuild could not run (a warning names the cause).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Rebuild()
        {
            // Rebuild is NoInlining so GetCallingAssembly names the mod that called it. If it were
            // inlined, the caller's caller would be reported.
            var caller = ModContexts.For(Assembly.GetCallingAssembly());
            if (CoreLog.On)
            {
                ModLog.Verbose(
                    caller,
                    $"ConfigManagerRefresh.Rebuild(): looking among {Guids.Length} known " +
                    $"GUID(s), {Chainloader.PluginInfos.Count} plugin(s) loaded");
            }

            foreach (var guid in Guids)
            {
                // A GUID that is registered but has no instance is passed over, and the search
                // goes on to the next GUID.
                if (Chainloader.PluginInfos.TryGetValue(guid, out var info) &&
                    info.Instance != null)
                {
                    var done = Invoke(caller, guid, info.Instance);
                    if (CoreLog.On)
                    {
                        ModLog.Verbose(caller, $"ConfigManagerRefresh.Rebuild: returns {done} ({guid})");
                    }

                    // Returns on the first manager found, even when its rebuild failed. Later
                    // GUIDs are not tried.
                    return done;
                }
            }

            if (CoreLog.On)
            {
                ModLog.Verbose(
                    caller,
                    "ConfigManagerRefresh.Rebuild: returns false (line 38) - no configuration manager " +
                    $"among {Chainloader.PluginInfos.Count} plugin(s)");
            }

            return false;
        }

        private static bool Invoke(ModContext ctx, string guid, object manager)
        {
            // Public and non-public are both searched, so a private BuildSettingList is found too.
            var build = manager.GetType().GetMethod(
                "BuildSettingList",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (build == null)
            {
                ModLog.Warn(ctx, "ConfigManagerRefresh: " + guid + " has no BuildSettingList method, its list is not refreshed");
                return false;
            }

            try
            {
                // Called with no arguments. Only exceptions thrown inside BuildSettingList arrive
                // wrapped in TargetInvocationException.
                build.Invoke(manager, null);
                if (CoreLog.On)
                {
                    ModLog.Verbose(ctx, "ConfigManagerRefresh.Invoke: returns true (" + guid + " list rebuilt)");
                }

                return true;
            }
            catch (TargetInvocationException ex)
            {
                ModLog.Warn(
                    ctx,
                    "ConfigManagerRefresh: " + guid + " BuildSettingList failed (" + ex.InnerException?.GetType().Name +
                    ": " + ex.InnerException?.Message + "), its list is not refreshed");
                return false;
            }
        }
    }
}
