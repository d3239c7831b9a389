/*
 * Checks the pad key-hint helpers: which binding name a pad hint uses, and how a pad row sets its
 * glyph for display.
 */
using FenriRo.Features.Hub.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class KeyHintRulesTests
    {
        /// <summary>
        /// A non-blank gamepad button wins after trimming. Names already starting with Joy are kept
        /// as they are, other names get a Joy prefix, and a blank button with a blank gamepad
        /// button gives null.
        /// </summary>
        [Theory]
        [InlineData("B", null, "JoyB")]
        [InlineData("B", " JoyButtonY ", "JoyButtonY")]
        [InlineData("B", "X", "JoyX")]
        [InlineData("Mouse3", "  ", "JoyMouse3")]
        [InlineData(null, " ", null)]
        public void PadBindingPrefersTheGamepadButton(string button, string gamepadButton, string binding)
        {
            Assert.Equal(binding, KeyHintRules.PadBinding(button, gamepadButton));
        }

        [Fact]
        public void PadRowPutsTheGlyphInMonospace()
        {
            Assert.Equal("Open <mspace=0.6em> X</mspace>", KeyHintRules.PadRowText("Open", "X"));
        }
    }
}
