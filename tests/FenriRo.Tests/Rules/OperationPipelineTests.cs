/*
 * Checks OperationPipeline, which runs checks before a decision. Checks run in the order they were
 * added, the first check that is not valid stops the run with its status and reason, and the
 * decision runs only after every check passes. Each run writes exactly one summary line through
 * the Trace callback, starting with the pipeline name. The decision can be an IOperationStep
 * object or a plain function.
 */
using System;
using System.Collections.Generic;
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class OperationPipelineTests
    {
        /// <summary>
        /// Decision step that doubles its input. It covers the constructor that takes a step object
        /// instead of a function.
        /// </summary>
        private sealed class Doubler : IOperationStep<int, int>
        {
            public OperationResponse<int> Run(int input) { return OperationResponse<int>.Success(input * 2); }
        }

        [Fact]
        public void WithoutChecksTheDecisionRunsAndIsTraced()
        {
            var lines = new List<string>();
            // A null pipeline name is traced as pipeline.
            var pipeline = new OperationPipeline<int, int>(null, new Doubler()) { Trace = lines.Add };

            Assert.Equal(OperationResponse<int>.Success(6), pipeline.Run(3));
            Assert.Equal(new[] { "pipeline: 0 checks passed - Success" }, lines);
        }

        [Fact]
        public void ADecisionThatReturnsADefaultResponseIsTracedAsSuccess()
        {
            var lines = new List<string>();
            // A decision returning default(OperationResponse) counts as Success, both for
            // IsSuccess and in the trace.
            var pipeline = new OperationPipeline<int, int>("craft", input => default(OperationResponse<int>)) { Trace = lines.Add };

            Assert.True(pipeline.Run(3).IsSuccess);
            Assert.Equal(new[] { "craft: 0 checks passed - Success" }, lines);
        }

        [Theory]
        [InlineData(ResponseStatus.Rejected, "craft: stopped at check 2 - Rejected: no room")]
        [InlineData(ResponseStatus.Ignored, "craft: stopped at check 2 - Ignored: no room")]
        public void FirstNonValidCheckStopsTheRun(ResponseStatus status, string trace)
        {
            var ran = new List<string>();
            var lines = new List<string>();
            var pipeline = new OperationPipeline<int, string>("craft", i => { ran.Add("decide"); return OperationResponse<string>.Success("done"); })
                { Trace = lines.Add };
            // Validate returns the pipeline, so calls chain. Check names may be null, and the
            // trace numbers checks by position instead.
            pipeline.Validate(null, i => { ran.Add("one"); return ValidationResult.Valid; })
                .Validate(null, i => { ran.Add("two"); return status == ResponseStatus.Rejected ? ValidationResult.Reject("no room") : ValidationResult.Ignore("no room"); })
                .Validate("three", i => { ran.Add("three"); return ValidationResult.Valid; });

            var r = pipeline.Run(1);

            Assert.Equal(status, r.Status);
            Assert.Equal("no room", r.Reason);
            Assert.Null(r.Value);
            // The third check and the decision never run once check two fails. The response
            // carries no value, and the trace numbers the failing check from 1.
            Assert.Equal(new[] { "one", "two" }, ran);
            Assert.Equal(new[] { trace }, lines);
        }

        [Fact]
        public void AllChecksPassingReachesTheDecision()
        {
            var lines = new List<string>();
            // When every check passes, the decision's own response comes back unchanged, even a
            // Failed one. The trace counts the checks that passed and adds the decision's status
            // and reason.
            var pipeline = new OperationPipeline<int, int>("p", i => OperationResponse<int>.Failed("late")) { Trace = lines.Add }
                .Validate("a", i => ValidationResult.RejectUnless(i > 0, "neg"));

            Assert.Equal(OperationResponse<int>.Failed("late"), pipeline.Run(1));
            Assert.Equal("p: 1 checks passed - Failed: late", lines[0]);
        }

        [Fact]
        public void NullDecisionStepOrCheckThrows()
        {
            // A null step is refused with the parameter name decide. A null function or a null
            // check is refused as well.
            Assert.Equal("decide", Assert.Throws<ArgumentNullException>(() => new OperationPipeline<int, int>("p", (IOperationStep<int, int>)null)).ParamName);
            Assert.Throws<ArgumentNullException>(() => new OperationPipeline<int, int>("p", (Func<int, OperationResponse<int>>)null));
            Assert.Throws<ArgumentNullException>(() => new OperationPipeline<int, int>("p", new Doubler()).Validate("x", null));
        }
    }
}
