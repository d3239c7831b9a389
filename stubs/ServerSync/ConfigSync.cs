// Stands in for the config-sync library (ConfigSync) over the game stand-in's ZRoutedRpc; a small
// working replacement, not the real library.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FenriRo.ServerSync
{
    /// <summary>
    /// One mod's shared config entries. On the server their values count and go to every peer
    /// through one routed message per sync name; a client takes them over and, while the sync is
    /// locked and it is not an admin, puts its own changes back to them. A peer that announces a
    /// version below MinimumRequiredVersion is refused when ModRequired.
    /// </summary>
    public class ConfigSync
    {
        /// <summary>Host-facing: this process plays a client (the game stand-in is always the server).</summary>
        public static bool ActAsClient;

        /// <summary>Host-facing: the local player is an admin, so a lock does not hold its changes back.</summary>
        public static bool LocalIsAdmin;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public bool AnnounceVersion;
        public bool IsLocked { get; set; }

        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // The server's serialized values last received, by "section\nkey" (client side).
        private readonly Dictionary<string, string> _serverValues = new Dictionary<string, string>();
        private ZRoutedRpc _registeredOn;

        public ConfigSync(string name)
        {
            Name = name;
            Rpc();
        }

        private string RpcName => "ConfigSync." + Name;

        private static bool IsServer => !ActAsClient && ZNet.instance != null && ZNet.instance.IsServer();

        private static string KeyOf(ConfigEntryBase entry) => entry.Definition.Section + "\n" + entry.Definition.Key;

        /// <summary>Shares the entry (once); returns it.</summary>
        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (!_entries.Contains(configEntry))
            {
                _entries.Add(configEntry);
                configEntry.SettingChanged += (_, _) => OnChanged(configEntry);
            }
            Rpc();
            return configEntry;
        }

        /// <summary>Host-facing: this peer announces CurrentVersion to the server, which answers with
        /// its values or refuses the peer.</summary>
        public void Announce()
        {
            ZPackage package = new ZPackage();
            package.Write("version");
            package.Write(CurrentVersion ?? "");
            Rpc()?.InvokeRoutedRPC(RpcName, package);
        }

        /// <summary>Host-facing: the serialized values of the shared entries, as the server sends
        /// them (read position at the start, so it can go straight to Receive).</summary>
        public ZPackage PackValues()
        {
            ZPackage package = new ZPackage();
            package.Write("values");
            package.Write(_entries.Count);
            foreach (ConfigEntryBase entry in _entries)
            {
                package.Write(KeyOf(entry));
                package.Write(entry.GetSerializedValue());
            }
            package.SetPos(0);
            return package;
        }

        /// <summary>The routed-message handler (host-facing too): the server answers a version
        /// announcement; a client takes over the server's values.</summary>
        public void Receive(long sender, ZPackage package)
        {
            string kind = package.ReadString();
            if (kind == "version" && IsServer)
            {
                string version = package.ReadString();
                if (ModRequired && Compare(version, MinimumRequiredVersion) < 0)
                {
                    Debug.LogWarning($"ConfigSync {Name}: peer {sender} has {DisplayName} {version}, below the required "
                        + $"{MinimumRequiredVersion} - refused");
                    return;
                }
                Send(sender);
            }
            else if (kind == "values" && !IsServer)
            {
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    _serverValues[package.ReadString()] = package.ReadString();
                }
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (_serverValues.TryGetValue(KeyOf(entry), out string value))
                    {
                        entry.SetSerializedValue(value);
                    }
                }
            }
        }

        // The server sends its values on every change; a locked client that is no admin is put back.
        private void OnChanged(ConfigEntryBase entry)
        {
            if (IsServer)
            {
                Send(ZRoutedRpc.Everybody);
            }
            else if (IsLocked && !LocalIsAdmin && _serverValues.TryGetValue(KeyOf(entry), out string value)
                && entry.GetSerializedValue() != value)
            {
                Debug.Log($"ConfigSync {Name}: [{entry.Definition.Section}] {entry.Definition.Key} is locked by the server - put back to {value}");
                entry.SetSerializedValue(value);
            }
        }

        private void Send(long target) => Rpc()?.InvokeRoutedRPC(target, RpcName, PackValues());

        // Registers the handler once on the current router, when there is one.
        private ZRoutedRpc Rpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc != null && rpc != _registeredOn)
            {
                rpc.Register<ZPackage>(RpcName, Receive);
                _registeredOn = rpc;
            }
            return rpc;
        }

        // System.Version when both parse, else ordinal.
        private static int Compare(string a, string b) =>
            Version.TryParse(a, out Version va) && Version.TryParse(b, out Version vb)
                ? va.CompareTo(vb)
                : string.CompareOrdinal(a, b);
    }
}
