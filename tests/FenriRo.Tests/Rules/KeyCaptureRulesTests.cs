/*
 * Tests KeyCaptureRules.Decide, which looks at the keys pressed this frame and the keys held, and
 * then waits, cancels or captures a shortcut of one main key and its modifiers. It also tests the
 * helpers that turn a shortcut into text.
 */
using System.Collections.Generic;
using FenriRo.Features.Hub.Infrastructure;
using UnityEngine;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class KeyCaptureRulesTests
    {
        private static CaptureStep Decide(KeyCode[] pressed, KeyCode[] held, bool withModifiers, out KeyCode main, out List<KeyCode> mods)
        {
            return KeyCaptureRules.Decide(pressed, held, withModifiers, out main, out mods);
        }

        [Fact]
        public void EscapeCancelsEvenWithAnotherKey()
        {
            // Escape anywhere among the pressed keys cancels, and the out values come back empty
            // rather than null.
            Assert.Equal(CaptureStep.Cancelled, Decide(new[] { KeyCode.K, KeyCode.Escape }, null, true, out var main, out var mods));
            Assert.Equal(KeyCode.None, main);
            Assert.Empty(mods);
        }

        [Theory]
        [InlineData(new[] { KeyCode.LeftControl }, true)]
        [InlineData(new[] { KeyCode.Mouse0, KeyCode.None }, false)]
        public void OnlyIgnoredKeysKeepWaiting(KeyCode[] pressed, bool withModifiers)
        {
            // A modifier alone waits for a main key when modifiers are allowed. Mouse0 and None
            // are not taken as keys, and null arrays also wait.
            Assert.Equal(CaptureStep.Waiting, Decide(pressed, new[] { KeyCode.LeftControl }, withModifiers, out var main, out _));
            Assert.Equal(KeyCode.None, main);
            Assert.Equal(CaptureStep.Waiting, Decide(null, null, withModifiers, out _, out _));
        }

        [Fact]
        public void CombinationTakesTheKeyThatWentDownWithTheHeldModifiers()
        {
            var held = new[] { KeyCode.LeftShift, KeyCode.J, KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.K };

            // K is taken over L as the main key. The held modifiers come in held order, each once,
            // and the held J is left out because it is not a modifier.
            Assert.Equal(CaptureStep.Captured, Decide(new[] { KeyCode.LeftShift, KeyCode.K, KeyCode.L }, held, true, out var main, out var mods));
            Assert.Equal(KeyCode.K, main);
            Assert.Equal(new List<KeyCode> { KeyCode.LeftShift, KeyCode.LeftControl }, mods);
            // Modifiers come first, joined by " + ".
            Assert.Equal("LeftShift + LeftControl + K", KeyCaptureRules.ShortcutText(main, mods));
        }

        [Fact]
        public void WithoutModifiersALoneModifierIsTheKeyAndHeldOnesAreDropped()
        {
            // Without modifiers, the pressed LeftControl becomes the main key and the held
            // LeftShift is not kept.
            Assert.Equal(CaptureStep.Captured, Decide(new[] { KeyCode.LeftControl }, new[] { KeyCode.LeftShift }, false, out var main, out var mods));
            Assert.Equal(KeyCode.LeftControl, main);
            Assert.Empty(mods);
        }

        [Theory]
        [InlineData(KeyCode.Alpha9, "9")]
        [InlineData(KeyCode.Keypad3, "Keypad3")]
        [InlineData(KeyCode.None, "(none)")]
        public void KeyNameReadsTopRowDigitsAsDigits(KeyCode key, string name)
        {
            Assert.Equal(name, KeyCaptureRules.KeyName(key));
            // With no main key, the shortcut reads (none) and the modifier is dropped.
            Assert.Equal(key == KeyCode.None ? "(none)" : "LeftAlt + " + name, KeyCaptureRules.ShortcutText(key, new[] { KeyCode.LeftAlt }));
        }
    }
}
