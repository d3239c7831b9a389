/*
 * Checks ContributionBook, which records each contributed id and prefab under one owning mod and
 * rejects a second claim to either. Both are compared ignoring case.
 */
using FenriRo.Core;
using FenriRo.Features.Items.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class ContributionBookTests
    {
        [Fact]
        public void IdsAndPrefabsAreTakenOnceIgnoringCase()
        {
            var book = new ContributionBook();

            Assert.Equal(OperationResponse<int>.Success(1), book.Add(new ContributionRecord("forge:anvil", "com.kydldev.Forge", "Anvil")));
            // The id differs only in case, so it is refused, and the message names the mod that
            // holds it.
            Assert.Equal(OperationResponse<int>.Rejected("the id 'FORGE:ANVIL' is already registered by com.kydldev.Forge"),
                book.Add(new ContributionRecord("FORGE:ANVIL", "com.kydldev.Other", "anvil")));
            // The id is new, but the prefab anvil matches Anvil ignoring case, so the message
            // points to the id that holds it.
            Assert.Equal(OperationResponse<int>.Rejected("the prefab 'anvil' is already contributed as 'forge:anvil'"),
                book.Add(new ContributionRecord("mill:anvil", "com.kydldev.Mill", "anvil")));
            // A record without a prefab is refused outright, and none of the refused records
            // count.
            Assert.Equal(OperationResponse<int>.Rejected(ContributionBook.NoPrefab),
                book.Add(new ContributionRecord("mill:stone", "com.kydldev.Mill", null)));
            Assert.Equal(1, book.Count);
        }

        [Fact]
        public void RemoveFreesTheIdAndThePrefab()
        {
            var book = new ContributionBook();
            book.Add(new ContributionRecord("forge:anvil", "com.kydldev.Forge", "Anvil"));

            // Removal finds the id ignoring case, and removing an unknown id also returns true.
            Assert.True(book.Remove("Forge:Anvil"));
            Assert.True(book.Remove("unknown"));
            // The prefab freed by the removal can be claimed again under a new id.
            Assert.True(book.Add(new ContributionRecord("mill:anvil", "com.kydldev.Mill", "Anvil")).IsSuccess);
            Assert.Equal("com.kydldev.Mill", book.Find("mill:anvil").ModGuid);
            // Find of a removed id returns a record rather than null.
            Assert.Equal("", book.Find("forge:anvil").Prefab);
        }
    }
}
