/*
 * Checks DumpGate, which decides whether a dump may be written now, given a gap in seconds per
 * kind and a maximum over all kinds.
 */
using FenriRo.Features.Diagnostics.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class DumpGateTests
    {
        [Fact]
        public void GapRunsFromTheLastWrittenDumpPerKind()
        {
            var gate = new DumpGate();

            // The arguments are kind, now, gap and maximum.
            Assert.True(gate.Allow("error:Forge", 0, 30, 30));
            Assert.False(gate.Allow("error:Forge", 20, 30, 30));
            Assert.True(gate.Allow("error:Other", 20, 30, 30));
            // 30 s after the dump written at 0 meets the gap of 30; the refusal at 20 did not
            // restart the gap.
            Assert.True(gate.Allow("error:Forge", 30, 30, 30));
            Assert.Equal(3, gate.Written);
            Assert.Equal(1, gate.Refused);
        }

        [Fact]
        public void MaximumCountsAcrossAllKinds()
        {
            var gate = new DumpGate();

            Assert.True(gate.Allow("testlab", 0, 0, 2));
            Assert.True(gate.Allow("testlab", 0, 0, 2));
            // Two dumps are already written and the maximum is 2, so a manual dump is refused
            // despite its own kind and a long wait.
            Assert.False(gate.Allow("manual", 100, 5, 2));
        }

        [Fact]
        public void NullKindSharesTheEmptyKindsGap()
        {
            var gate = new DumpGate();

            Assert.True(gate.Allow(null, 0, 60, 30));
            // A null kind is kept as the empty kind, so an empty kind one second later falls
            // inside its 60 s gap.
            Assert.False(gate.Allow("", 1, 60, 30));
        }
    }
}
