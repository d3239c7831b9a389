using System.Collections.Generic;
using System.IO;
using FenriRo.Common;
using FenriRo.Tests.Game;
using Xunit;

namespace FenriRo.Tests.Library
{
    /// <summary>Jobs 26 and 27 in the running game: another mod's words and cache folder.</summary>
    [Collection("game")]
    public sealed class LocAndCacheTests
    {
        private readonly TheGame _game = TheGame.Instance;
        private readonly Dictionary<string, string> _english = new Dictionary<string, string>
        {
            { "libmod_gem", "Lib gem" }, { "libmod_hi", "Hi {0}, {1}" }
        };

        public LocAndCacheTests() => Loc.Register(_english);

        [Fact]
        public void Registered_words_reach_the_games_localization_now_and_after_a_language_setup()
        {
            var later = new Localization();
            later.SetupLanguage("English");
            // A token inside a text is only replaced from the game's own word table.
            string text = "Take the " + Loc.Token("libmod_gem") + ".";
            Assert.Equal("Take the Lib gem.", Localization.instance.Localize(text));
            Assert.Equal("Take the Lib gem.", later.Localize(text));
        }

        [Theory]
        [InlineData("libmod_hi", "Hi Ann, {1}")]
        [InlineData("libmod_late", "Late text")]
        [InlineData("libmod_none", "[libmod_none]")]
        public void T_reads_the_game_then_the_mods_English(string key, string text)
        {
            // Added after Register: in the mod's table, not in the game's, so the Localize
            // postfix finds it for the game's "[key]".
            _english["libmod_late"] = "Late text";
            Assert.Equal(text, Loc.T(key, "Ann"));
        }

        [Fact]
        public void A_mods_cache_folder_is_made_under_BepInEx_cache()
        {
            string dir = Path.Combine(_game.Folder, "BepInEx", "cache", "LibMod");
            try
            {
                Assert.Equal(Path.Combine(dir, "icons.bin"), ModCache.File("LibMod", "icons.bin"));
                Assert.True(Directory.Exists(dir));
                Assert.False(File.Exists(Path.Combine(dir, "icons.bin")));
                Assert.Equal(dir, ModCache.Dir("LibMod"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
