using Xunit;

// FenriRo keeps its state in statics (one plug-in per game), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
