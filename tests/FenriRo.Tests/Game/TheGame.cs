using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Host;
using Xunit;

namespace FenriRo.Tests.Game
{
    /// <summary>
    /// One game start shared by the tests that need the game: the host in this process with
    /// FenriRo and the example mod loaded, as `dotnet run --project stubs/Host` starts it.
    /// </summary>
    public sealed class TheGame : ILogListener
    {
        private static readonly Lazy<TheGame> Started = new Lazy<TheGame>(() => new TheGame());
        private readonly List<string> _log = new List<string>();

        private TheGame()
        {
            Folder = Path.Combine(Path.GetTempPath(), "fenriro-tests-" + Guid.NewGuid().ToString("N"));
            // Loaded first, so the Chainloader takes these assemblies as they are.
            string[] plugins = { typeof(Bootstrap.Plugin).Assembly.Location, typeof(ExampleMod.ExampleMod).Assembly.Location };
            Host = GameHost.Start(Folder, plugins);
            Logger.Listeners.Add(this);
        }

        public static TheGame Instance => Started.Value;

        public GameHost Host { get; }

        /// <summary>The run folder (BepInEx's root).</summary>
        public string Folder { get; }

        /// <summary>Types a line into the console (a frame runs); returns what the console printed.</summary>
        public string Type(string line)
        {
            List<string> buffer = Host.Console.m_chatBuffer;
            int before = buffer.Count;
            Host.Type(line);
            return string.Join("\n", buffer.Skip(before));
        }

        /// <summary>Runs the action and returns the log lines it wrote ("[Level:Source] text").</summary>
        public string LogOf(Action action)
        {
            int before;
            lock (_log) before = _log.Count;
            action();
            lock (_log) return string.Join("\n", _log.Skip(before));
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            lock (_log) _log.Add("[" + e.Level + ":" + e.Source.SourceName + "] " + e.Data);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The tests that share the one game start.</summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection
    {
    }
}
