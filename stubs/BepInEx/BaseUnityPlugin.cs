// Stand-in for BepInEx's BaseUnityPlugin, BepInPlugin, PluginInfo and Paths (a small working replacement); not the real BepInEx.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a plug-in class: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>Marks a plug-in that must be started after the plug-in with this GUID.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;

        public string DependencyGUID { get; }
    }

    /// <summary>A loaded plug-in: its metadata, its instance and the file it came from.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>
    /// The base of every plug-in. Construction reads the class's [BepInPlugin], registers it in
    /// Chainloader.PluginInfos, and opens config/GUID.cfg and a log source named after the plug-in.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Chainloader.PluginInfos[meta.GUID] = Info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
            Logger = Logging.Logger.CreateLogSource(meta.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }

    /// <summary>The folders of BepInEx, all under one game folder (the program's folder until SetRoot).</summary>
    public static class Paths
    {
        static Paths() => SetRoot(AppContext.BaseDirectory);

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>Host-facing: puts every path under gameFolder/BepInEx.</summary>
        public static void SetRoot(string gameFolder)
        {
            BepInExRootPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
