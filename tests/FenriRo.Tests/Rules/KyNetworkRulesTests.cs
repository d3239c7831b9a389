/*
 * Checks KyNetworkRules: which network level makes the mod required, and when the attribute tags
 * on a config entry make it admin-only.
 */
using System;
using FenriRo.Common;
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class KyNetworkRulesTests
    {
        /// <summary>
        /// These tag types carry an IsAdminOnly member in different shapes. Only the instance bool
        /// property counts; the string field and the static bool field are not read as the flag.
        /// </summary>
        private sealed class PropertyTag { public bool IsAdminOnly { get; set; } }
        private sealed class TextTag { public string IsAdminOnly = "true"; }
        private sealed class StaticTag { public static bool IsAdminOnly = true; }

        [Theory]
        [InlineData(KyNetworkLevel.None, false)]
        [InlineData(KyNetworkLevel.Minimum, true)]
        [InlineData(KyNetworkLevel.Optional, false)]
        public void OnlyMinimumRequiresTheMod(KyNetworkLevel level, bool required)
        {
            Assert.Equal(required, KyNetworkRules.ModRequired(level));
            // A null level reads as not required rather than throwing.
            Assert.False(KyNetworkRules.ModRequired((Enum)null));
        }

        [Fact]
        public void AnyTagMarkedAdminOnlyMakesTheGroupAdminOnly()
        {
            var plain = new ConfigurationManagerAttributes { Order = 3 };

            // Null entries and tags without the flag are skipped, and one true flag anywhere in
            // the array is enough. Any type with a bool IsAdminOnly property counts, not only
            // ConfigurationManagerAttributes.
            Assert.True(KyNetworkRules.IsAdminOnly(new object[] { null, plain, new ConfigurationManagerAttributes { IsAdminOnly = true } }));
            Assert.True(KyNetworkRules.IsAdminOnly(new object[] { new PropertyTag { IsAdminOnly = true } }));
        }

        [Fact]
        public void UntaggedOrNonBoolTagsAreNotAdminOnly()
        {
            Assert.False(KyNetworkRules.IsAdminOnly(null));
            // A null array, a plain string, a non-bool member, a static member and an explicit
            // false all read as not admin-only.
            Assert.False(KyNetworkRules.IsAdminOnly(new object[] { "x", new TextTag(), new StaticTag(), new ConfigurationManagerAttributes { IsAdminOnly = false } }));
        }
    }
}
