/*
 * Starts a separate host process on a fresh temporary game folder. Its config file already holds a
 * rebound hub key, an entry that is no longer a setting, and DebugLog on. The test feeds the host
 * an F7 press and a screen dump through standard input, then closes it. The captured output, which
 * runs through to the shutdown lines, and the rewritten config file are shared by both tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Host;
using Xunit;

namespace FenriRo.Tests.Game.Hub
{
    /// <summary>
    /// Jobs 1 and 10 need a game start of their own (a config file in place before the start, and
    /// the quit, which would end the shared game): the host run as `dotnet run --project stubs/Host`
    /// runs it, in another process.
    /// </summary>
    public sealed class RunTests
    {
        /// <summary>
        /// Lazy runs the host only once, on first use, however many tests read the result.
        /// </summary>
        private static readonly Lazy<(string Output, string Cfg)> Run = new Lazy<(string, string)>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "fenriro-run-" + Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(folder, "BepInEx", "config", "com.kydldev.FenriRo.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, "[General]\nHubKey = F7\nOld Setting = 1,5\n\n[DebugLog]\nEnable = true\n");
            // DOTNET_HOST_PATH, when set, names the dotnet executable running the tests; otherwise
            // dotnet is found on the path.
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(typeof(GameHost).Assembly.Location);
            start.ArgumentList.Add(folder);
            using Process host = Process.Start(start);
            host.StandardInput.Write("press F7\nscreen\n");
            host.StandardInput.Close();
            // Reading all output before WaitForExit keeps the host from blocking on a full output
            // pipe.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return (output, File.ReadAllText(cfg));
        });

        [Fact]
        public void Job01_the_start_starts_the_three_features_and_the_quit_stops_them()
        {
            string output = Run.Value.Output;
            int shown = output.IndexOf("Label \"FenriRo Control Panel\"", StringComparison.Ordinal);
            Assert.True(shown > 0);
            foreach (string id in new[] { "diagnostics", "ky-items", "hub" })
            {
                // Each feature's start line must appear in the output at or before the point where
                // the panel was shown.
                Assert.InRange(output.IndexOf("FeatureRegistry: '" + id + "' started", StringComparison.Ordinal), 0, shown);
            }
            foreach (string line in new[] { "FlightRecorder: stopped", "ItemsFeature: stopped", "HubFeature: stopped (hub closed True)", "Plugin: FenriRo stopped" })
            {
                // Each stop line must come after the panel, from the quit at the end of the run.
                Assert.True(output.IndexOf(line, StringComparison.Ordinal) > shown, line);
            }
        }

        [Fact]
        public void Job10_the_config_file_keeps_its_values_and_loses_removed_entries()
        {
            (string output, string cfg) = Run.Value;
            // The seeded Old Setting is the one obsolete entry, so the message must report exactly
            // one removal.
            Assert.Contains("Config: 1 entry(ies) that are no longer settings were removed from the file", output);
            Assert.DoesNotContain("Old Setting", cfg);
            foreach (string entry in new[] { "HubKey = F7", "Hub Gamepad Combo = JoyLTrigger+JoyLBumper+JoyBack", "KY-Items View = List", "Enable = true" })
            {
                Assert.Contains(entry, cfg);
            }
            // The key from the file opens the hub.
            Assert.Contains("Label \"FenriRo Control Panel\"", output);
        }
    }
}
