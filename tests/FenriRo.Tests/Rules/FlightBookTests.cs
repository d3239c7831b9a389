/*
 * Checks FlightBook, which keeps environment notes, mod notes and per-object tracks of samples on
 * a seconds clock. It formats them into a text dump that maps seconds to wall time by pinning the
 * given now to the given wall time. The dump holds only what falls in the window before now, lists
 * tracks newest first up to a maximum, and marks tracks that are gone.
 */
using System;
using FenriRo.Features.Diagnostics.Domain;
using Xunit;

namespace FenriRo.Tests.Rules
{
    public class FlightBookTests
    {
        /// <summary>
        /// Paired with now 500 in each Format call, so 500 s reads as 12:00:10.000 and 470 s as
        /// 11:59:40.000.
        /// </summary>
        private static readonly DateTime Wall = new DateTime(2024, 1, 2, 12, 0, 10);

        /// <summary>
        /// Turns CR LF into LF before splitting, so the checks work with either line ending.
        /// </summary>
        private static string[] Lines(string text) { return text.Replace("\r\n", "\n").Split('\n'); }

        [Fact]
        public void DumpHoldsHeaderWindowedNotesAndTracksNewestFirst()
        {
            var book = new FlightBook(2, 10, 10);
            book.Env(new FlightNote(469, "", "fps 60"));
            book.Env(new FlightNote(470, "", "fps 59"));
            book.Note(new FlightNote(495, "Forge", "STATE idle -> hunt"));
            book.Start("boar#2", "Forge", null, 470);
            book.MarkGone("boar#2", 498);
            book.Start("wolf#1", "Forge", "Wolf", 480);
            book.Add("wolf#1", new FlightSample(485, 0, 0, 0, 0, "hp 20"));
            book.Add("wolf#1", new FlightSample(490, 1.24, -2, 300.06, 4.5, "hp 10"));
            book.Add("wolf#1", new FlightSample(495, 1.24, -2, 300.06, 4.5, "hp 10"));

            // A window of 30 from now 500 starts at 470, so fps 59 at 470 stays and fps 60 at 469
            // is left out. The track maximum is 40, so both tracks are written.
            string text = book.Format("boom", 500, 30, Wall, 40);
            var lines = Lines(text);

            Assert.Equal("FLIGHT RECORDER DUMP - boom", lines[0]);
            Assert.Equal("written 2024-01-02 12:00:10.000, window 30 s (from 11:59:40.000), 2 tracked object(s)", lines[1]);
            Assert.Contains("11:59:40.000  fps 59", lines);
            Assert.DoesNotContain("fps 60", text);
            Assert.Contains("12:00:05.000  [Forge] STATE idle -> hunt", lines);
            // wolf started at 480 and boar at 470, so wolf comes first. boar has no name, so it is
            // shown by its id and marked gone since 498 s.
            int wolf = Array.IndexOf(lines, "== Forge / Wolf (wolf#1)");
            int boar = Array.IndexOf(lines, "== Forge / boar#2 (boar#2)  GONE since 12:00:08.000");
            Assert.InRange(wolf, 1, boar - 1);
            // Numbers are rounded for the columns: 1.24 to 1.2, 300.06 to 300.1 and 4.5 to 4.50.
            // Time 490 maps to 12:00:00.
            Assert.Equal("12:00:00.000       1.2      -2.0     300.1    4.50  hp 10", lines[wolf + 2]);
            // A text equal to the previous sample's is printed as same.
            Assert.Equal("12:00:05.000       1.2      -2.0     300.1    4.50  same", lines[wolf + 3]);
            // The hp 20 sample at 485 lies inside the window yet is absent, leaving only the
            // track's two newest samples.
            Assert.DoesNotContain("hp 20", text);
        }

        [Fact]
        public void DumpCutsTracksAtTheMaximumAndSaysHowManyAreLeftOut()
        {
            var book = new FlightBook(5, 5, 5);
            book.Start("a", "M", "A", 1);
            book.Start("b", "M", "B", 2);
            book.Start("c", "M", "C", 3);

            // A track maximum of 1 keeps only c, the newest start, and reports the other 2.
            var lines = Lines(book.Format(null, 500, 0, Wall, 1));

            Assert.Equal("FLIGHT RECORDER DUMP - (no reason)", lines[0]);
            Assert.Contains("window 0 s (from 12:00:09.000)", lines[1]);
            Assert.Contains("== M / C (c)", lines);
            Assert.DoesNotContain("== M / B (b)", lines);
            Assert.Contains("(2 more tracked object(s) not written)", lines);
        }

        [Fact]
        public void GoneTracksArePrunedAfterTheFirstGoneMarkUnlessSampledAgain()
        {
            var book = new FlightBook(5, 5, 5);
            book.Start("a", "M", "A", 0);
            book.Start("b", "M", "B", 0);
            book.MarkGone("a", 10);
            // This second gone mark does not move the first one at 10, so pruning counts from 10.
            book.MarkGone("a", 20);
            book.MarkGone("b", 10);
            // Sampling b after its gone mark brings it back, so it is not pruned.
            book.Add("b", new FlightSample(11, 0, 0, 0, 0, ""));

            Assert.False(book.Add("ghost", new FlightSample(11, 0, 0, 0, 0, "")));
            // At 40, a has been gone exactly 30 s, which is not past the 30 s limit; at 40.5 it
            // is, and a alone is removed.
            Assert.Equal(0, book.Prune(40, 30));
            Assert.Equal(1, book.Prune(40.5, 30));
            Assert.False(book.IsTracked("a"));
            Assert.True(book.IsTracked("b"));
        }
    }
}
