// Stand-in for BepInEx's Chainloader (a small working replacement); not the real BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>Starts the log and loads the plug-ins of Paths.PluginPath.</summary>
    public static class Chainloader
    {
        private static ILogListener[] _listeners = new ILogListener[0];
        private static ManualLogSource _unityLog;

        /// <summary>Every loaded plug-in, keyed by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Host-facing: adds the console listener and the disk listener (BepInEx/LogOutput.log),
        /// replacing those of an earlier call, and routes Unity's log into the "Unity Log" source.
        /// </summary>
        public static void Initialize()
        {
            foreach (var old in _listeners)
            {
                Logger.Listeners.Remove(old);
                old.Dispose();
            }
            Directory.CreateDirectory(Paths.BepInExRootPath);
            _listeners = new ILogListener[]
            {
                new ConsoleLogListener(), new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"))
            };
            foreach (var listener in _listeners)
            {
                Logger.Listeners.Add(listener);
            }
            _unityLog ??= Logger.CreateLogSource("Unity Log");
            Application.logMessageReceived -= OnUnityLog;
            Application.logMessageReceived += OnUnityLog;
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            var level = type switch
            {
                LogType.Warning => LogLevel.Warning,
                LogType.Log => LogLevel.Info,
                _ => LogLevel.Error
            };
            _unityLog.Log(level, condition);
        }

        /// <summary>
        /// Host-facing: loads every *.dll of Paths.PluginPath (an assembly already loaded under the
        /// same name is taken as it is) and puts each [BepInPlugin] class on its own GameObject,
        /// a plug-in after those its [BepInDependency] names.
        /// </summary>
        public static void Start()
        {
            var waiting = new List<Type>();
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                var name = AssemblyName.GetAssemblyName(path).Name;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(path);
                waiting.AddRange(assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null
                    && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)));
            }
            while (waiting.Count > 0)
            {
                var ready = waiting.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => PluginInfos.ContainsKey(d.DependencyGUID)));
                if (ready == null)
                {
                    _unityLog.LogError("Chainloader: missing dependencies of " + string.Join(", ", waiting.Select(t => t.FullName)));
                    return;
                }
                waiting.Remove(ready);
                new GameObject(ready.GetCustomAttribute<BepInPlugin>().Name).AddComponent(ready);
            }
        }
    }
}
