/*
 * Checks that the configuration manager's settings list, once rebuilt, orders a mod's entries by
 * ConfigOrder tags. An entry built with First goes above all others and one built with Last goes
 * below them, with untagged entries between, sorted by section and then key. A throwaway plug-in
 * gives the entries a config file of their own. The finally block removes its objects, file and
 * plug-in records so later tests in the shared game see none of them.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ConfigurationManager;
using FenriRo.Common;
using UnityEngine;
using Xunit;

namespace FenriRo.Tests.Game.ConfigManager
{
    [Collection("game")]
    public sealed class ConfigManagerOrderTests
    {
        [BepInPlugin("fenriro.tests.ordered", "OrderedMod", "1.0.0")]
        private sealed class OrderedMod : BaseUnityPlugin
        {
        }

        [Fact]
        public void Rebuild_lists_entries_tagged_first_at_the_top_and_last_at_the_bottom()
        {
            _ = TheGame.Instance;
            // Before the manager component is added, Rebuild must report false; the same call
            // returns true once one exists.
            Assert.False(ConfigManagerRefresh.Rebuild());
            // Loaded as the Chainloader loads a plug-in; taken out again at the end.
            var manager = new GameObject("ConfigurationManager").AddComponent<ConfigurationManagerPlugin>();
            var mod = new GameObject("OrderedMod").AddComponent<OrderedMod>();
            try
            {
                mod.Config.Bind("B", "Plain", 1, "plain");
                mod.Config.Bind("Z", "Top", 1, ConfigOrder.First("first"));
                mod.Config.Bind("A", "Bottom", 1, ConfigOrder.Last("last"));
                mod.Config.Bind("A", "Other", 1, "plain");

                Assert.True(ConfigManagerRefresh.Rebuild());
                var listed = manager.Settings.Where(e => e.ConfigFile == mod.Config).Select(e => e.Definition.ToString());
                // Untagged A.Other comes before B.Plain by section, while Z.Top and A.Bottom are
                // placed by their tags regardless of section.
                Assert.Equal(new[] { "Z.Top", "A.Other", "B.Plain", "A.Bottom" }, listed);
            }
            finally
            {
                File.Delete(mod.Config.ConfigFilePath);
                Object.DestroyImmediate(manager.gameObject);
                Object.DestroyImmediate(mod.gameObject);
                Chainloader.PluginInfos.Remove(manager.Info.Metadata.GUID);
                Chainloader.PluginInfos.Remove(mod.Info.Metadata.GUID);
            }
        }
    }
}
