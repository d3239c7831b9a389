/*
 * Checks WindowStack, the ordered set of open window ids. Opening raises an id to the top and
 * closing removes it. AnyOpenChanged fires only when the stack goes from empty to non-empty (true)
 * or back (false).
 */
using System.Collections.Generic;
using FenriRo.Features.Hub.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class WindowStackTests
    {
        [Fact]
        public void OpeningRaisesToTopAndFiresOnlyOnTheNoneToSomeEdge()
        {
            var stack = new WindowStack();
            var edges = new List<bool>();
            stack.AnyOpenChanged += edges.Add;

            Assert.True(stack.Open("hub"));
            Assert.True(stack.Open("ky"));
            // Opening an id that is already open moves it to the top without adding it again, so
            // the count stays 2. An empty id is refused.
            Assert.True(stack.Open("hub"));
            Assert.False(stack.Open(""));

            Assert.Equal("hub", stack.Top);
            Assert.Equal(2, stack.Count);
            Assert.Equal(new[] { true }, edges);
        }

        [Fact]
        public void ClosingTheLastWindowFiresAndCloseTopTakesTheFrontOne()
        {
            var stack = new WindowStack();
            var edges = new List<bool>();
            stack.Open("a");
            stack.Open("b");
            stack.Open("c");
            // The handler is added after the opens, so only the closing edge can be recorded.
            stack.AnyOpenChanged += edges.Add;

            Assert.True(stack.BringToFront("a"));
            Assert.True(stack.Close("b"));
            Assert.False(stack.Close("b"));
            // CloseTop closes and returns the front id, and gives null once nothing is open.
            // BringToFront returns false for an id that is closed.
            Assert.Equal("a", stack.CloseTop());
            Assert.Equal("c", stack.CloseTop());
            Assert.Null(stack.CloseTop());
            Assert.Equal(new[] { false }, edges);
            Assert.False(stack.BringToFront("a"));
        }
    }
}
