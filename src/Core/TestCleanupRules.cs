namespace FenriRo.Core
{
    using System;

    /// <summary>The kinds of prefab the test cleanup looks at.</summary>
    public enum CleanupKind
    {
        /// <summary>Anything else: never removed.</summary>
        Other,

        /// <summary>A dropped item left on the ground.</summary>
        Drop,

        /// <summary>An animal or monster.</summary>
        Creature,

        /// <summary>A tree a hit felled, left as a log.</summary>
        Log,

        /// <summary>A tree stump.</summary>
        Stump,

        /// <summary>A piece a player built.</summary>
        Piece
    }

    /// <summary>
    /// The test cleanup's decisions, as pure maths.
    /// Within the cleanup range, loose objects (drops and creatures) always
    /// go, while logs, stumps and built pieces go only when they are not part
    /// of the test template; nothing beyond the range is removed. Terrain is
    /// restored per 64-metre zone.
    /// </summary>
    public static class TestCleanupRules
    {
        /// <summary>The neighbourhood cleared around a player, in metres.</summary>
        public static float RangeMetres { get; } = 90f;

        /// <summary>The plot the test left around the cleaner, in metres.</summary>
        public static float ZoneMetres { get; } = 32f;

        /// <summary>One side of a terrain zone, in metres.</summary>
        public static float ZoneSizeMetres { get; } = 64f;

        /// <summary>
        /// Whether an object gets removed: it lies within the cleanup range,
        /// and it is loose (a drop or creature), or a log, stump or piece that
        /// is not part of the test template.
        /// </summary>
        public static bool ShouldRemove(CleanupKind kind, bool inTemplate, float distance)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose("TestCleanupRules.ShouldRemove(kind="
                    + CoreLog.Shown(kind) + ", inTemplate=" + CoreLog.Shown(inTemplate)
                    + ", distance=" + CoreLog.Shown(distance) + ")");
            }

            bool r;
            // The test is strictly greater, so an object at exactly 90 m is inside the range and
            // gets the kind rules.
            if (distance > RangeMetres)
            {
                r = false;
            }
            else if (kind == CleanupKind.Drop || kind == CleanupKind.Creature)
            {
                r = true;
            }
            else if (kind == CleanupKind.Log || kind == CleanupKind.Stump
                || kind == CleanupKind.Piece)
            {
                // Template membership matters only for these three kinds. Drops and creatures go
                // even when inTemplate is true.
                r = !inTemplate;
            }
            else
            {
                // An undefined kind, such as a cast int, is never removed.
                r = false;
            }

            if (CoreLog.On)
            {
                CoreLog.Verbose("TestCleanupRules.ShouldRemove: returns " + CoreLog.Shown(r) + " (line 22)");
            }
            return r;
        }

        /// <summary>
        /// The 64-metre grid terrain zone (col, row) an object stands in: a
        /// zone is centred on a multiple of 64 and spans from minus 32 to
        /// plus 32 around it, and the cleanup restores the whole zone.
        /// </summary>
        public static (int, int) TerrainKey(float x, float z)
        {
            // Floor is used rather than a cast, so negative positions go to the lower zone. x 31.9
            // gives 0, x 32 gives 1, x -32 gives 0 and x -32.1 gives -1. Zone 0 covers -32 up to
            // but not including 32.
            if (CoreLog.On)
            {
                CoreLog.Verbose("TestCleanupRules.TerrainKey(x=" + CoreLog.Shown(x)
                    + ", z=" + CoreLog.Shown(z) + ")");
            }

            (int, int) r = (
                (int)Math.Floor((x + (ZoneSizeMetres / 2)) / ZoneSizeMetres),
                (int)Math.Floor((z + (ZoneSizeMetres / 2)) / ZoneSizeMetres));
            if (CoreLog.On)
            {
                CoreLog.Verbose("TestCleanupRules.TerrainKey: returns " + CoreLog.Shown(r) + " (line 35)");
            }
            return r;
        }

        /// <summary>Whether the current ground no longer matches the saved copy.</summary>
        public static bool TerrainChanged(byte[] copy, byte[] now)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose("TestCleanupRules.TerrainChanged(copy=" + CoreLog.Shown(copy) + ", now=" + CoreLog.Shown(now) + ")");
            }

            // Both null means unchanged. Exactly one null, or a different length, means changed
            // before any byte is read.
            bool changed = copy == null ? now != null : now == null || copy.Length != now.Length;
            // Compares byte by byte and stops at the first difference. Two empty arrays count as
            // unchanged.
            for (int i = 0; !changed && copy != null && now != null && i < copy.Length; i++)
            {
                changed = copy[i] != now[i];
            }

            if (CoreLog.On)
            {
                CoreLog.Verbose("TestCleanupRules.TerrainChanged: returns " + CoreLog.Shown(changed) + " (line 44)");
            }
            return changed;
        }
    }
}
