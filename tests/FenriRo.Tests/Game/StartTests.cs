using System.IO;
using BepInEx.Bootstrap;
using Xunit;

namespace FenriRo.Tests.Game
{
    [Collection("game")]
    public sealed class StartTests
    {
        [Fact]
        public void The_plug_in_starts_its_features_and_writes_its_config()
        {
            TheGame game = TheGame.Instance;
            Assert.True(Chainloader.PluginInfos.ContainsKey("com.kydldev.FenriRo"));
            Assert.Equal(3, Bootstrap.ModInstaller.Current.Features.Count);
            string cfg = File.ReadAllText(Path.Combine(game.Folder, "BepInEx", "config", "com.kydldev.FenriRo.cfg"));
            foreach (string key in new[] { "HubKey = F6", "Hub Gamepad Combo = ", "KY-Items View = List", "[DebugLog]" })
            {
                Assert.Contains(key, cfg);
            }
        }
    }
}
