/*
 * Pins how FeatureRegistry keeps features by id, ignoring case. Refresh starts each feature whose
 * gate is open and stops each running one whose gate has closed, recording a feature as running
 * only when its Start succeeded. A throwing gate counts as closed, and a refused or throwing start
 * is retried on the next Refresh. StopAll stops running features but keeps those that refuse.
 */
using System;
using System.Collections.Generic;
using FenriRo.Core;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class FeatureRegistryTests
    {
        /// <summary>
        /// A stub whose gate, start and stop are swappable delegates, with counters so tests can
        /// see how often Start and Stop ran.
        /// </summary>
        private sealed class Feature : IFeature
        {
            public Feature(string id) { Id = id; }
            public string Id { get; }
            public Func<bool> Gate = () => true;
            public Func<bool> OnStart = () => true;
            public Func<bool> OnStop = () => true;
            public int Starts, Stops;
            public bool IsEnabled() { return Gate(); }
            public bool Start() { Starts++; return OnStart(); }
            public bool Stop() { Stops++; return OnStop(); }
        }

        [Fact]
        public void AddRefusesNullBlankAndDuplicateIds()
        {
            var registry = new FeatureRegistry();

            Assert.Equal(OperationResponse<int>.Success(1), registry.Add(new Feature("hub")));
            Assert.Equal(OperationResponse<int>.Rejected("null feature"), registry.Add(null));
            Assert.Equal(OperationResponse<int>.Rejected("feature without an id"), registry.Add(new Feature("")));
            // Ids are compared ignoring case, and the message quotes the refused id as given.
            Assert.Equal(OperationResponse<int>.Rejected("duplicate feature id 'HUB'"), registry.Add(new Feature("HUB")));
            Assert.Equal(1, registry.Count);
        }

        [Fact]
        public void RefreshStartsOnlyOpenGatesAndOnlyOnce()
        {
            var lines = new List<string>();
            var registry = new FeatureRegistry(lines.Add);
            var on = new Feature("diagnostics");
            var off = new Feature("hub") { Gate = () => false };
            registry.Add(on);
            registry.Add(off);

            // Only diagnostics has an open gate, so one feature switches; the second Refresh finds
            // nothing to change and does not start it again.
            Assert.Equal(OperationResponse<int>.Success(1, "1 feature(s) switched"), registry.Refresh());
            Assert.Equal(OperationResponse<int>.Success(0, "no change"), registry.Refresh());
            // IsRunning finds the id ignoring case.
            Assert.True(registry.IsRunning("DIAGNOSTICS"));
            Assert.False(registry.IsRunning("hub"));
            Assert.Equal(1, on.Starts);
            Assert.Equal(0, off.Starts);
            Assert.Contains("FeatureRegistry: 'diagnostics' started", lines);
        }

        [Fact]
        public void ClosedOrThrowingGateStopsARunningFeature()
        {
            var lines = new List<string>();
            var registry = new FeatureRegistry(lines.Add);
            var f = new Feature("items");
            registry.Add(f);
            registry.Refresh();

            // A throwing gate counts as closed, so the running feature is stopped once and the
            // exception is logged.
            f.Gate = () => throw new InvalidOperationException("gone");
            registry.Refresh();

            Assert.False(registry.IsRunning("items"));
            Assert.Equal(1, f.Stops);
            Assert.Contains("FeatureRegistry: gate of 'items' threw InvalidOperationException: gone - treated as off", lines);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RefusedOrThrowingStartIsNotRecordedAndRetried(bool throws)
        {
            var registry = new FeatureRegistry();
            // Both rows fail the start, one by returning false and one by throwing, so the
            // registry does not record the feature as running.
            var f = new Feature("a") { OnStart = () => throws ? throw new Exception("x") : false };
            registry.Add(f);

            Assert.Equal(OperationResponse<int>.Failed("could not switch: a"), registry.Refresh());
            Assert.False(registry.IsRunning("a"));

            f.OnStart = () => true;
            // Start runs a second time because the failed start was not recorded, and this time it
            // holds.
            Assert.True(registry.Refresh().IsSuccess);
            Assert.Equal(2, f.Starts);
            Assert.True(registry.IsRunning("a"));
        }

        [Fact]
        public void StopAllStopsRunningFeaturesAndKeepsRefusersRunning()
        {
            var registry = new FeatureRegistry();
            var good = new Feature("good");
            var stuck = new Feature("stuck") { OnStop = () => false };
            var never = new Feature("never") { Gate = () => false };
            registry.Add(good);
            registry.Add(stuck);
            registry.Add(never);
            registry.Refresh();

            // good stops, and stuck refuses and stays running. never was never started, so it is
            // not stopped.
            Assert.Equal(OperationResponse<int>.Failed("could not stop: stuck"), registry.StopAll());
            Assert.False(registry.IsRunning("good"));
            Assert.True(registry.IsRunning("stuck"));
            Assert.Equal(0, never.Stops);

            stuck.OnStop = () => true;
            // Only stuck is still running, so the count is 1 and good is not stopped a second
            // time.
            Assert.Equal(OperationResponse<int>.Success(1), registry.StopAll());
            Assert.Equal(1, good.Stops);
        }
    }
}
