using System;
using System.Collections.Generic;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>The test world is a testing laboratory. A visit removes what
    ///  earlier tests left near the test spot. AppDomain-shared with every mod: whichever
    ///  mod's visit comes first takes the template snapshot of every object that exists then,
    ///  and TestCleanupRules decides what may be removed.</summary>
    public static class TestWorldCleanup
    {
        /// <summary>The template = the set of ZDO uids present at the first visit.</summary>
        public const string TemplateKey = "Fensaro.TestCleanup.Template";

        /// <summary>One visit's cleanup at the test spot, followed by the terrain restore.</summary>
        /// <returns>"cleanup: removed 17 (drops 3, creatures 0, logs 1, stumps 0, pieces 13), terrain 0 restored"</returns>
        public static string Run(ModContext ctx, Vector3 spot)
        {
            if (CoreLog.On)
            {
                ModLog.Verbose(ctx, "TestWorldCleanup.Run(spot=" + CoreLog.Shown(spot) + ")");
            }

            // Gathered once, so a first visit builds the template from the same list the sweep
            // then walks.
            ZNetView[] all = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
            AppDomain d = AppDomain.CurrentDomain;
            HashSet<ZDOID> template = d.GetData(TemplateKey) as HashSet<ZDOID>;
            // The first visit by any mod sets the template, and no later visit changes it.
            if (template == null)
            {
                template = new HashSet<ZDOID>();
                foreach (ZNetView nv in all)
                {
                    if (nv != null && nv.IsValid())
                    {
                        template.Add(nv.GetZDO().m_uid);
                    }
                }
                d.SetData(TemplateKey, template);
                ModLog.Info(ctx, "TestWorldCleanup: template snapshot of " + template.Count + " object(s) taken at the first test");
            }
            // Indexed by the CleanupKind value. The message reads slot 1 as drops through slot 5
            // as pieces, so these slots must follow the enum. Slot 0 stays zero because Other is
            // skipped.
            int[] counts = new int[6];
            foreach (ZNetView nv in all)
            {
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }
                CleanupKind kind = KindOf(nv.gameObject);
                if (kind == CleanupKind.Other)
                {
                    continue;
                }
                // Horizontal distance, so height differences never take an object out of range.
                Vector3 measure = nv.transform.position - spot;
                measure.y = 0f;
                if (!TestCleanupRules.ShouldRemove(kind, template.Contains(nv.GetZDO().m_uid), measure.magnitude))
                {
                    continue;
                }
                // Ownership is claimed before Destroy, as in the terrain restore.
                if (!nv.IsOwner())
                {
                    nv.ClaimOwnership();
                }
                nv.Destroy();
                ++counts[(int)kind];
            }
            int removed = counts[1] + counts[2] + counts[3] + counts[4] + counts[5];
            string msg = "cleanup: removed " + removed.ToString() + " (drops " + counts[1].ToString() + ", creatures " + counts[2].ToString() + ", logs " + counts[3].ToString() + ", stumps " + counts[4].ToString() + ", pieces " + counts[5].ToString() + ")";
            // Every visit puts the recorded terrain areas back to their first-visit shape.
            msg += ", terrain " + TestTerrainRestore.Run(ctx, spot) + " restored";
            // Only removals are logged here; the terrain restore logs its own writes.
            if (removed > 0)
            {
                ModLog.Info(ctx, "TestWorldCleanup: " + msg);
            }
            if (CoreLog.On)
            {
                ModLog.Verbose(ctx, "TestWorldCleanup.Run: returns " + CoreLog.Shown(msg) + " (line 49)");
            }
            return msg;
        }

        private static CleanupKind KindOf(GameObject go)
        {
            if (CoreLog.On)
            {
                CoreLog.Verbose("TestWorldCleanup.KindOf(go=" + CoreLog.Shown(go) + ")");
            }

            CleanupKind kind = CleanupKind.Other;  // anything not listed below is never removed
            // Order matters: a player also carries Character, and ItemDrop is tested before
            // Character. Each object gets the first kind that matches.
            if (go.GetComponent<Player>() != null)
            {
                kind = CleanupKind.Other;  // players are characters too
            }
            else if (go.GetComponent<ItemDrop>() != null)
            {
                kind = CleanupKind.Drop;
            }
            else if (go.GetComponent<Character>() != null)
            {
                kind = CleanupKind.Creature;
            }
            else if (go.GetComponent<TreeLog>() != null)
            {
                kind = CleanupKind.Log;
            }
            else if (go.GetComponent<Piece>() != null || go.GetComponent<TerrainModifier>() != null)
            {
                kind = CleanupKind.Piece;
            }
            else if (go.GetComponent<Destructible>() != null && go.name.IndexOf("_stub", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = CleanupKind.Stump;
            }
            if (CoreLog.On)
            {
                CoreLog.Verbose("TestWorldCleanup.KindOf: returns " + CoreLog.Shown(kind) + " (line 62)");
            }
            return kind;
        }
    }
}
