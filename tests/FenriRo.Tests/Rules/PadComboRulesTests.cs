/*
 * Checks PadComboRules: parsing a plus-joined pad combo into held buttons and one pressed button,
 * a key for comparing combos, finding bindings that clash, and showing combos with short button
 * words.
 */
using System.Collections.Generic;
using FenriRo.Features.Hub.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class PadComboRulesTests
    {
        /// <summary>
        /// Names are trimmed and empty parts between plus signs are dropped. The last name is
        /// pressed and the rest are held, with duplicates kept (A+A+B holds A twice). A single name
        /// is no combo: held comes back empty and press comes back null.
        /// </summary>
        [Theory]
        [InlineData(" JoyLTrigger + +JoyButtonA ", true, "JoyLTrigger", "JoyButtonA")]
        [InlineData("A+A+B", true, "A,A", "B")]
        [InlineData("JoyButtonA", false, "", null)]
        public void ComboIsTwoOrMoreNamesWithTheLastPressed(string text, bool combo, string held, string press)
        {
            Assert.Equal(combo, PadComboRules.TryParse(text, out var h, out var p));
            Assert.Equal(held, string.Join(",", h));
            Assert.Equal(press, p);
        }

        [Fact]
        public void KeySortsOnlyTheHeldNames()
        {
            // The key lower-cases every name and sorts only the held ones, then adds the pressed
            // one after a >. A+B and B+A press different buttons, so their keys differ.
            Assert.Equal("joybuttona+joybuttonb>joybuttonx", PadComboRules.Key("JoyButtonB+joybuttonA+JoyButtonX"));
            Assert.NotEqual(PadComboRules.Key("JoyButtonA+JoyButtonB"), PadComboRules.Key("JoyButtonB+JoyButtonA"));
            // None is no combo, so it has no key.
            Assert.Null(PadComboRules.Key("None"));
        }

        [Fact]
        public void ClashesNameTheFirstBindingAndSkipNone()
        {
            var combos = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Hub", "JoyLTrigger+JoyLBumper+JoyBack"),
                new KeyValuePair<string, string>("Arrow", "None"),
                new KeyValuePair<string, string>("Map", "JoyLBumper+JoyLTrigger+JoyBack"),
                new KeyValuePair<string, string>("Off", "None"),
                new KeyValuePair<string, string>("Boat", "joylbumper+joyltrigger+joyback"),
            };

            // Bindings clash when their keys match, so case and the order of held names do not
            // matter, and None bindings are skipped. Each clash names the first binding that used
            // the key and shows the combo in sorted order with short words.
            Assert.Equal(new List<string> { "Hub and Map both use LB + LT + Select / Back", "Hub and Boat both use LB + LT + Select / Back" },
                PadComboRules.Clashes(combos));
        }

        [Theory]
        [InlineData("JoyLTrigger+JoyButtonA", "LT + A")]
        [InlineData("JoyRStick+Mystery", "R3 + Mystery")]
        [InlineData("JoyButtonA", "None")]
        public void ShownUsesShortButtonWords(string text, string shown)
        {
            // Known pad names get short words such as LT, A and R3, and unknown names stay as
            // written. A single button is shown as None because it is no combo.
            Assert.Equal(shown, PadComboRules.Shown(text));
        }

        [Fact]
        public void GlyphsJoinSkippingBlanks()
        {
            // Null and empty glyphs are skipped, and a null list gives an empty string.
            Assert.Equal("LT + A", PadComboRules.JoinGlyphs(new[] { null, "LT", "", "A" }));
            Assert.Equal("", PadComboRules.JoinGlyphs(null));
        }
    }
}
