using System;
using System.Collections.Generic;
using System.Threading;

namespace FenriRo.Common
{
    // Suppressing an expected warning is dangerous if it stays silenced after
    // it has stopped being expected. A guard is therefore bound
    // to a scope: it exists while the scope is open and once the scope is
    // closed it lets warnings through again.
    public sealed class ExpectedWarning : IDisposable
    {
        /// <summary>
        /// One lock covers every read and change of Active. Open and Dispose change the list while
        /// Absorb walks it, so the walk would fail without the lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly List<ExpectedWarning> Active = new List<ExpectedWarning>();

        /// <summary>
        /// Changed only through Interlocked inside Absorb and read through Volatile, so Count can
        /// be read without taking Gate.
        /// </summary>
        private int _count;

        // The text of the warning this guard expects. It
        // is public API so a mod can confirm what it is guarding.
        public string Text { get; }

        // How many warnings this guard took as expected since it opened.
        public int Count => Volatile.Read(ref _count);

        internal ExpectedWarning(string text)
        {
            // A null text becomes empty, which Absorb skips, so such a guard matches nothing.
            Text = text ?? "";
            ModLog.Verbose($"{nameof(ExpectedWarning)}: scope created for a warning containing '{Text}'");
        }

        // Closes the scope. Calling it a second time does nothing.
        public void Dispose()
        {
            bool removed;
            lock (Gate)
            {
                // Remove returns false when the guard is already gone, which is what makes a
                // second Dispose a no-op.
                removed = Active.Remove(this);
            }
            ModLog.Verbose(removed ? $"{nameof(ExpectedWarning)}: scope closed"
                                   : $"{nameof(ExpectedWarning)}: scope was already closed");
        }

        // Opens a suppression scope. Warnings whose
        // text contains the guard text are taken as expected, until the scope
        // is closed. A guard with an empty text matches nothing.
        internal static ExpectedWarning Open(string text)
        {
            ExpectedWarning guard = new ExpectedWarning(text);
            lock (Gate)
            {
                Active.Add(guard);
            }
            ModLog.Verbose($"{nameof(ExpectedWarning)}: scope opened");
            return guard;
        }

        // Checked for every warning. True = the text matches an open scope and
        // the warning must not show.
        internal static bool Absorb(string message)
        {
            bool taken = false;
            lock (Gate)
            {
                foreach (ExpectedWarning guard in Active)
                {
                    // An empty guard text must be skipped: IndexOf with an empty string finds it
                    // at 0 in every message. A null message never matches.
                    if (guard.Text.Length == 0 || message == null
                        || message.IndexOf(guard.Text, StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }

                    // Only the first matching guard in opening order counts the warning. The break
                    // stops later overlapping guards from counting it too.
                    Interlocked.Increment(ref guard._count);
                    taken = true;
                    break;
                }
            }

            if (taken)
            {
                ModLog.Verbose($"{nameof(ExpectedWarning)}: a warning was taken as expected");
            }
            else
            {
                ModLog.Verbose(
                    $"{nameof(ExpectedWarning)}: the warning matches no open scope, it stays a warning");
            }

            return taken;
        }
    }
}
