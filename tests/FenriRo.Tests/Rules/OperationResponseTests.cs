/*
 * Checks OperationResponse: non-success responses carry a reason and no value, and ToString prints
 * the status followed by any reason. Equality compares status, value and reason, with null and
 * empty reasons treated alike. As changes the value type but keeps the status and reason.
 */
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class OperationResponseTests
    {
        [Theory]
        [InlineData(ResponseStatus.Rejected)]
        [InlineData(ResponseStatus.Ignored)]
        [InlineData(ResponseStatus.Failed)]
        public void NonSuccessCarriesReasonAndNoValue(ResponseStatus status)
        {
            // Builds the response through the factory that matches the status, so each non-success
            // factory is covered by one case.
            OperationResponse<string> r = status == ResponseStatus.Rejected ? OperationResponse<string>.Rejected("full")
                : status == ResponseStatus.Ignored ? OperationResponse<string>.Ignored("full")
                : OperationResponse<string>.Failed("full");

            Assert.False(r.IsSuccess);
            Assert.Equal(status, r.Status);
            Assert.Null(r.Value);
            // A non-success response prints as status, colon and reason, e.g. Rejected: full.
            Assert.Equal(status + ": full", r.ToString());
        }

        [Fact]
        public void SuccessWithoutNotePrintsStatusOnly()
        {
            var r = OperationResponse<int>.Success(7);

            Assert.True(r.IsSuccess);
            Assert.Equal(7, r.Value);
            Assert.Equal("Success", r.ToString());
            // A success with no note equals a success with an empty note.
            Assert.Equal(OperationResponse<int>.Success(7, ""), r);
        }

        [Fact]
        public void EqualityTakesValueAndReasonAndTreatsNullReasonAsEmpty()
        {
            Assert.NotEqual(OperationResponse<int>.Success(1, "a"), OperationResponse<int>.Success(1, "b"));
            Assert.True(OperationResponse<int>.Success(1) != OperationResponse<int>.Success(2));
            // A null reason and an empty reason give responses that are equal and share a hash
            // code.
            Assert.True(OperationResponse<int>.Failed(null) == OperationResponse<int>.Failed(""));
            Assert.Equal(OperationResponse<int>.Failed(null).GetHashCode(), OperationResponse<int>.Failed("").GetHashCode());
            // Responses with different value types are not equal through Equals(object), even when
            // their status and reason match.
            Assert.False(OperationResponse<int>.Failed("x").Equals((object)OperationResponse<long>.Failed("x")));
        }

        [Fact]
        public void AsKeepsStatusAndReasonButDropsTheValue()
        {
            var rejected = OperationResponse<int>.Rejected("full").As<string>();
            var success = OperationResponse<int>.Success(5, "note").As<long>();

            Assert.Equal(OperationResponse<string>.Rejected("full"), rejected);
            Assert.True(success.IsSuccess);
            // As puts the target type's default value in place, here 0L, even on success. Only the
            // status and the reason carry over.
            Assert.Equal(0L, success.Value);
            Assert.Equal("note", success.Reason);
        }
    }
}
