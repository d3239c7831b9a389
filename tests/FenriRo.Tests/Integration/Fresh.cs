using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FenriRo.Tests.Game;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FenriRo.Tests.Integration
{
    /// <summary>What the integration tests share: a mod of their own and a new game object woken as the host does.</summary>
    internal static class Fresh
    {
        /// <summary>The tests' own mod GUID (its id part is "integtests").</summary>
        internal const string Mod = "com.kydldev.IntegTests";

        private static readonly Lazy<ConfigFile> File = new Lazy<ConfigFile>(() => new ConfigFile(Path.Combine(TheGame.Instance.Folder, "integration-tests.cfg"), true));

        /// <summary>A config file of the tests' own, outside BepInEx's config folder.</summary>
        internal static ConfigFile Config => File.Value;

        /// <summary>Fills a new ObjectDB with the game's own items, as the host does.</summary>
        internal static void VanillaItems(ObjectDB db)
        {
            db.m_items.AddRange(new[] { "Wood", "Stone", "Resin", "Hammer" }.Select(ObjectDB.instance.GetItemPrefab));
        }

        /// <summary>
        /// Wakes a new T as the host does (inactive object, component, lists filled, then active, so
        /// Awake and its patches run), checks it, then destroys it and gives the game back its own
        /// ObjectDB, ZNetScene and session.
        /// </summary>
        internal static void Wake<T>(Action<T> fill, Action<T> check) where T : MonoBehaviour
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            ZNet net = ZNet.instance;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            ZDOMan zdos = ZDOMan.instance;
            GameObject go = new GameObject("_Test" + typeof(T).Name);
            go.SetActive(false);
            try
            {
                T component = go.AddComponent<T>();
                fill?.Invoke(component);
                go.SetActive(true);
                check?.Invoke(component);
            }
            finally
            {
                Object.DestroyImmediate(go);
                ObjectDB.instance = db;
                ZNetScene.instance = scene;
                ZNet.instance = net;
                ZRoutedRpc.instance = rpc;
                ZDOMan.instance = zdos;
            }
        }

        /// <summary>True when the log holds a line of this level with this text.</summary>
        internal static bool Logged(string log, string level, string text)
        {
            return log.Split('\n').Any(line => line.StartsWith("[" + level + ":", StringComparison.Ordinal) && line.Contains(text));
        }

        /// <summary>Runs a frame, so the flight dump an error line queued is written now and not in a later test.</summary>
        internal static void WriteDumps() => EngineLoop.RunFrame();

        internal static ZPackage Package(string text)
        {
            ZPackage package = new ZPackage();
            package.Write(text);
            return package;
        }
    }
}
