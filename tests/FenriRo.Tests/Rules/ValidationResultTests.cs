/*
 * Checks ValidationResult: RejectUnless and IgnoreUnless give the shared Valid when the condition
 * holds, and a Rejected or Ignored result with the reason when it does not. A default value counts
 * as valid.
 */
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class ValidationResultTests
    {
        [Fact]
        public void PassingConditionGivesTheSharedValidAndDropsTheReason()
        {
            Assert.Equal(ValidationResult.Valid, ValidationResult.RejectUnless(true, "x"));
            Assert.Equal(ValidationResult.Valid, ValidationResult.IgnoreUnless(true, "x"));
            Assert.True(default(ValidationResult).IsValid);
            Assert.Equal("Valid", ValidationResult.Valid.ToString());
        }

        [Fact]
        public void FailingConditionRejectsOrIgnoresWithTheReason()
        {
            var rejected = ValidationResult.RejectUnless(false, "too far");
            var ignored = ValidationResult.IgnoreUnless(false, "busy");

            Assert.False(rejected.IsValid);
            Assert.Equal("Rejected: too far", rejected.ToString());
            Assert.Equal(ResponseStatus.Ignored, ignored.Status);
            Assert.False(ignored.IsValid);
            Assert.NotEqual(ValidationResult.Reject("a"), ValidationResult.Reject("b"));
            // Reasons take part in equality, and a null reason equals an empty one.
            Assert.Equal(ValidationResult.Reject(null), ValidationResult.Reject(""));
        }
    }
}
