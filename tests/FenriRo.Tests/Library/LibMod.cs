using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using FenriRo.Common;

namespace FenriRo.Tests.Library
{
    /// <summary>
    /// The test assembly plays another mod that calls the library: ModLog knows it by its calling
    /// assembly, so its lines go to its own source ("LibMod") under its own debug switch.
    /// </summary>
    internal static class LibMod
    {
        public static bool Debug;
        private static readonly List<string> Lines = new List<string>();
        private static readonly ManualLogSource Source = Open();

        private static ManualLogSource Open()
        {
            ManualLogSource source = Logger.CreateLogSource("LibMod");
            source.LogEvent += (s, e) => Lines.Add("[" + e.Level + "] " + e.Data);
            return source;
        }

        /// <summary>The mod's ModLog.Init; earlier lines no longer hold back a repeat.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init(string name = "LibMod")
        {
            Debug = false;
            ModLog.Init(Source, name, () => Debug);
            ModContexts.ResetRepeatsForTests();
        }

        /// <summary>Runs the action and returns the lines the mod's source got meanwhile ("[Level] text").</summary>
        public static string LogOf(Action action)
        {
            int before = Lines.Count;
            action();
            return string.Join("\n", Lines.GetRange(before, Lines.Count - before));
        }

        /// <summary>A path in a fresh temp folder for a mod's .cfg file.</summary>
        public static string CfgPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fenriro-lib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "lib.mod.cfg");
        }
    }
}
