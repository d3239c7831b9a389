using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using FenriRo.Core;
using FenriRo.ServerSync;

namespace FenriRo.Common
{
    // A mod's side of ServerSync.
    //
    // One registered mod is one ConfigSync; its config entries that the server
    // is to decide are added to it. Registering the same mod twice returns the
    // sync registered the first time, so it is safe to call this more than
    // once.
    public static class KyNetwork
    {
        /// <summary>
        /// Register locks on this dictionary itself for every lookup and insert.
        /// </summary>
        private static readonly Dictionary<string, ConfigSync> Syncs =
            new Dictionary<string, ConfigSync>();

        // Gets the existing sync or adds a new one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ConfigSync Register(string guid, string displayName, string version, KyNetworkLevel level)
        {
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            // A null guid is kept under "", so every call with a null guid shares one sync.
            string key = guid ?? "";
            lock (Syncs)
            {
                // A repeat call returns the first sync unchanged; its displayName, version and
                // level are ignored.
                if (Syncs.TryGetValue(key, out ConfigSync existing))
                {
                    ModLog.Verbose(ctx,
                        $"{nameof(KyNetwork)}.{nameof(Register)}: {key} already registered (version "
                        + $"{existing.CurrentVersion}, required {existing.ModRequired}) - returns that sync");
                    return existing;
                }

                ConfigSync sync = new ConfigSync(key)
                {
                    DisplayName = displayName,
                    CurrentVersion = version,
                    MinimumRequiredVersion = version,
                    ModRequired = KyNetworkRules.ModRequired(level),
                    AnnounceVersion = true,
                    IsLocked = true,
                };
                Syncs[key] = sync;
                ModLog.Info(ctx,
                    $"{nameof(KyNetwork)}: {displayName} {version} registered - level={level}, required on every "
                    + $"player={sync.ModRequired}");
                return sync;
            }
        }

        // Puts an existing entry on the sync, so the server's value wins.
        // The entry is the one the mod already registered -
        // this adds it to the list the server copies from. Returns the entry so
        // the call reads as "share this one".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ConfigEntry<T> Share<T>(ConfigSync sync, ConfigEntry<T> entry)
        {
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            if (sync == null || entry == null)
            {
                ModLog.Warn(ctx,
                    $"{nameof(KyNetwork)}.{nameof(Share)}: nothing shared - sync={(sync == null ? "<none>" : sync.Name)}, "
                    + $"entry={(entry == null ? "<none>" : entry.Definition.ToString())}");
                // On a null sync or entry the entry is still returned, so the call can stay inline
                // in an assignment.
                return entry;
            }
            sync.AddConfigEntry(entry);
            ModLog.Verbose(ctx,
                $"{nameof(KyNetwork)}.{nameof(Share)}: [{entry.Definition.Section}] {entry.Definition.Key} is decided by the server (mod {sync.Name})");
            return entry;
        }

        // Puts every admin-only entry of a mod's own config file on the sync:
        // the entry's description tags mark an entry
        // whose value only the server may decide.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ShareAdminOnly(ConfigSync sync, ConfigFile config)
        {
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            // Counts the shared entries; it is the return value.
            int shared = 0;
            int total = 0;
            if (sync == null || config == null)
            {
                ModLog.Warn(ctx,
                    $"{nameof(KyNetwork)}.{nameof(ShareAdminOnly)}: nothing shared - sync="
                    + $"{(sync == null ? "<none>" : sync.Name)}, config="
                    + $"{(config == null ? "<none>" : config.ConfigFilePath)}");
                return shared;
            }
            // Walks a copy of the values, not the live collection.
            foreach (ConfigEntryBase entry in new List<ConfigEntryBase>(config.Values))
            {
                total++;
                if (KyNetworkRules.IsAdminOnly(entry.Description?.Tags))
                {
                    AddUntyped(sync, entry);
                    shared++;
                    ModLog.Verbose(ctx,
                        $"{nameof(KyNetwork)}.{nameof(ShareAdminOnly)}: [{entry.Definition.Section}] "
                        + $"{entry.Definition.Key} is admin-only - decided by the server");
                }
            }
            ModLog.Verbose(ctx,
                $"{nameof(KyNetwork)}.{nameof(ShareAdminOnly)}: {shared} of {total} entr{(total == 1 ? "y" : "ies")} of {sync.Name} shared");
            return shared;
        }

        // AddConfigEntry is generic on the entry's type. One already in hand is
        // typed at runtime, so the call is the same one its caller would have
        // made.
        private static bool AddUntyped(ConfigSync sync, ConfigEntryBase entry)
        {
            // MakeGenericMethod on the entry's runtime SettingType makes T match the entry, as a
            // typed call would.
            MethodInfo generic = typeof(ConfigSync)
                .GetMethod(nameof(ConfigSync.AddConfigEntry))
                .MakeGenericMethod(entry.SettingType);
            // An exception thrown inside AddConfigEntry arrives wrapped in
            // TargetInvocationException.
            object added = generic.Invoke(sync, new object[] { entry });
            if (CoreLog.On)
            {
                ModLog.Verbose(
                    $"{nameof(KyNetwork)}.{nameof(AddUntyped)}: [{entry.Definition.Section}] {entry.Definition.Key} "
                    + $"as {entry.SettingType.Name} - added={added != null}");
            }
            // ShareAdminOnly ignores this result and counts every admin-only entry it passes in.
            return added != null;
        }
    }
}
