/*
 * Checks KyItemRules: how an item id is checked against the GUID of the mod that owns it and then
 * stored, and how the mod id is taken from a GUID.
 */
using FenriRo.Core;
using FenriRo.Features.Items.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class KyItemRulesTests
    {
        /// <summary>
        /// A good id is trimmed and lower-cased before it is stored. The GUID is compared without
        /// regard to case, so an upper-case GUID still owns the lower-case forge namespace.
        /// </summary>
        [Theory]
        [InlineData(" Forge:Iron_Anvil-2.0 ", "com.kydldev.Forge", "forge:iron_anvil-2.0")]
        [InlineData("forge:anvil", "COM.KYDLDEV.FORGE", "forge:anvil")]
        public void GoodIdComesBackTrimmedAndLowerCased(string id, string guid, string stored)
        {
            Assert.Equal(OperationResponse<string>.Success(stored), KyItemRules.ValidateId(id, guid));
        }

        /// <summary>
        /// Each rejection has its own reason constant: a missing id, an empty mod GUID, a GUID
        /// outside the com.kydldev. prefix, an id without exactly one colon and a name after it, or
        /// a space in the name. A namespace that differs from the mod id is rejected with a message
        /// that names both.
        /// </summary>
        [Theory]
        [InlineData(null, "com.kydldev.Forge", KyItemRules.NoId)]
        [InlineData("forge:anvil", "", KyItemRules.NoMod)]
        [InlineData("forge:anvil", "com.other.Forge", KyItemRules.NotUserMod)]
        [InlineData("anvil", "com.kydldev.Forge", KyItemRules.BadShape)]
        [InlineData("forge:", "com.kydldev.Forge", KyItemRules.BadShape)]
        [InlineData("forge:a:b", "com.kydldev.Forge", KyItemRules.BadShape)]
        [InlineData("forge:iron anvil", "com.kydldev.Forge", KyItemRules.BadChars)]
        [InlineData("mill:anvil", "com.kydldev.Forge", "the id namespace 'mill' is not the owning mod 'forge'")]
        public void BadIdIsRejectedWithItsReason(string id, string guid, string reason)
        {
            Assert.Equal(OperationResponse<string>.Rejected(reason), KyItemRules.ValidateId(id, guid));
        }

        /// <summary>
        /// The mod id is the lower-cased text after com.kydldev., so com.kydldev.FenriRo gives
        /// fenriro. A GUID with nothing after the prefix gives an empty id, not null.
        /// </summary>
        [Theory]
        [InlineData("com.kydldev.FenriRo", "fenriro")]
        [InlineData("com.kydldev.", "")]
        public void ModIdIsTheGuidAfterThePrefix(string guid, string modId)
        {
            Assert.Equal(modId, KyItemRules.ModId(guid));
        }
    }
}
