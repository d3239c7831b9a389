using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>Putting the test zone's terrain back: every TerrainComp near the
    ///  test spot is put back to the shape it had when a mod's visit first saw it. The copies
    ///  are AppDomain-shared with every mod, like the cleanup's template.</summary>
    public static class TestTerrainRestore
    {
        /// <summary>The terrain copy, per area.</summary>
        public const string ZoneSnapshotKey = "Fensaro.TestCleanup.TerrainByZone";

        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> NView = AccessTools.FieldRefAccess<TerrainComp, ZNetView>("m_nview");
        /// <summary>
        /// Looked up by name. When a method is absent, the null-conditional calls below skip it
        /// without error.
        /// </summary>
        private static readonly MethodInfo SaveMethod = AccessTools.Method(typeof(TerrainComp), "Save");
        private static readonly MethodInfo CheckLoadMethod = AccessTools.Method(typeof(TerrainComp), "CheckLoad");

        /// <summary>One visit's terrain part: the first visit records every area near the spot
        ///  that exists THEN - its saved bytes ARE the reset shape - and every later visit puts
        ///  every recorded area whose bytes DIFFER from its copy back to it.</summary>
        /// <returns>the number of areas put back</returns>
        public static int Run(ModContext ctx, Vector3 spot)
        {
            if (CoreLog.On)
            {
                ModLog.Verbose(ctx, "TestTerrainRestore.Run(spot=" + CoreLog.Shown(spot) + ")");
            }

            AppDomain d = AppDomain.CurrentDomain;
            // Shared per zone across mods, so the first mod to see a zone sets its reset shape for
            // all of them.
            Dictionary<(int, int), byte[]> copies = d.GetData(ZoneSnapshotKey) as Dictionary<(int, int), byte[]>;
            if (copies == null)
            {
                copies = new Dictionary<(int, int), byte[]>();
                d.SetData(ZoneSnapshotKey, copies);
            }
            int restored = 0;
            foreach (TerrainComp comp in UnityEngine.Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None))
            {
                ZNetView nv = NView(comp);
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }
                Vector3 offset = comp.transform.position - spot;
                offset.y = 0f;
                // One zone width is added to the cleanup range, so areas whose position lies just
                // outside it still count.
                if (offset.magnitude > TestCleanupRules.RangeMetres + TestCleanupRules.ZoneMetres)
                {
                    continue;
                }
                // Ownership is claimed before the ZDO is saved, read or written.
                if (!nv.IsOwner())
                {
                    nv.ClaimOwnership();
                }
                // The ZONE is the unit: one record per zone.
                Vector3 p = comp.transform.position;
                (int zx, int zz) key = TestCleanupRules.TerrainKey(p.x, p.z);
                byte[] copy;
                if (!copies.TryGetValue(key, out copy))
                {
                    // Save runs first so the ZDO bytes are current when they are recorded.
                    SaveMethod?.Invoke(comp, new object[] { false });
                    // A zone with no terrain data records null and is never put back later.
                    copies[key] = nv.GetZDO().GetByteArray(ZDOVars.s_TCData, null);
                    ModLog.Verbose(ctx, "TestTerrainRestore: copy taken - zone=" + key.zx + "," + key.zz + ", at=" + p.ToString("F0") + ", " + "bytes=" + (copies[key] == null ? 0 : copies[key].Length) + ", zdo=" + nv.GetZDO().m_uid);
                    // The visit that records a zone does not compare it.
                    continue;
                }
                byte[] now = nv.GetZDO().GetByteArray(ZDOVars.s_TCData, null);
                ModLog.Verbose(ctx, "TestTerrainRestore: compare - zone=" + key.zx + "," + key.zz + ", at=" + p.ToString("F0") + ", " + "copy=" + (copy == null ? -1 : copy.Length) + " bytes, " + "now=" + (now == null ? -1 : now.Length) + " bytes, " + "revision=" + nv.GetZDO().DataRevision + ", zdo=" + nv.GetZDO().m_uid);
                // Only an area whose bytes differ from its recorded copy is put back.
                if (copy != null && TestCleanupRules.TerrainChanged(copy, now))
                {
                    nv.GetZDO().Set(ZDOVars.s_TCData, copy);
                    CheckLoadMethod?.Invoke(comp, null);       // reload the area from the recorded bytes
                    ModLog.Info(ctx, "TestTerrainRestore: put back - zone=" + key.zx + "," + key.zz + ", at=" + p.ToString("F0") + ", bytes=" + copy.Length);
                    restored += 1;
                }
            }
            // Heightmaps and colliders are rebuilt only when something was written back.
            if (restored > 0)
            {
                Heightmap.ForceGenerateAll();  // regenerate every loaded heightmap now
                // Colliders follow the rebuilt ground before MovePlayer places the player.
                Physics.SyncTransforms();
                ModLog.Info(ctx, "TestTerrainRestore: " + restored + " terrain area(s) put back to the template - heightmaps rebuilt, " + "colliders synced");
            }
            if (CoreLog.On)
            {
                ModLog.Verbose(ctx, "TestTerrainRestore.Run: returns " + CoreLog.Shown(restored) + " (line 62)");
            }
            return restored;
        }
    }
}
