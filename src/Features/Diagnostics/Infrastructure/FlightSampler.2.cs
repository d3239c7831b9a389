/*
 * Turns game state into the short text lines the recorder stores: one environment line per call,
 * and one facts line per tracked object, whether it is loaded or known only from saved data. Each
 * builder appends comma-separated parts to a StringBuilder through Sep. AppendWhere adds the zone
 * and distance parts that loaded and unloaded objects share. Numbers use invariant culture with no
 * decimals. A mod's own facts callback goes through ModFacts, so a failure in it ends up as text
 * in the line.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using FenriRo.Features.Diagnostics.Domain;
using UnityEngine;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    internal static class FlightSampler
    {
        /// <summary>
        /// Built once and reused, this reads the MonsterAI field m_targetCreature by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        internal static string Environment(double fps, int tracked)
        {
            var sb = new StringBuilder();
            sb.Append("fps ").Append(fps.ToString("0", CultureInfo.InvariantCulture));
            sb.Append(" | sim ").Append(Simulation());
            int quality = QualitySettings.GetQualityLevel();
            string[] names = QualitySettings.names;
            // The quality name is added only when the index falls inside QualitySettings.names;
            // otherwise only the number is shown.
            sb.Append(" | quality ").Append(quality).Append(quality >= 0 && quality < names.Length ? " " + names[quality] : "");
            Player p = Player.m_localPlayer;
            sb.Append(" | player ").Append(p != null ? Pos(p.transform.position) : "none");
            sb.Append(" | tracked ").Append(tracked);
            return sb.ToString();
        }

        internal static string Simulation()
        {
            // Without a network instance there is no synced distance to report, so this part shows
            // a dash.
            if (ZNet.instance == null) { return "-"; }
            var d = ZNet.instance.GetSyncedSimulationDistance();
            return "near " + d.NearSimulationDistance + " total " + d.TotalSimulationDistance +
                   (d.IsClassic ? " classic" : "");
        }

        internal static string Facts(Character character, MonsterAI ai, ZNetView view, Vector3 position)
        {
            var sb = new StringBuilder();
            if (character != null)
            {
                sb.Append("hp ").Append(character.GetHealth().ToString("0", CultureInfo.InvariantCulture))
                  .Append('/').Append(character.GetMaxHealth().ToString("0", CultureInfo.InvariantCulture));
                if (character.IsDead()) { sb.Append(" DEAD"); }
            }
            if (ai != null)
            {
                Character target = TargetOf(ai);
                Sep(sb).Append("target ").Append(target != null ? target.name : "none");
                if (ai.IsAlerted()) { sb.Append(", alerted"); }
            }
            if (view != null && view.IsValid())
            {
                // The owner is read only from a valid view. It shows "me" when this machine owns
                // the object, else the owner's id.
                Sep(sb).Append("owner ").Append(view.IsOwner() ? "me" : view.GetZDO().GetOwner().ToString(CultureInfo.InvariantCulture));
            }
            return AppendWhere(sb, position).ToString();
        }

        internal static string UnloadedFacts(ZDO zdo, Vector3 position)
        {
            var sb = new StringBuilder("NOT LOADED (saved data only)");
            // An owner id of 0 is written as nobody.
            sb.Append(", owner ").Append(zdo.GetOwner() == 0L ? "nobody" : zdo.GetOwner().ToString(CultureInfo.InvariantCulture));
            return AppendWhere(sb, position).ToString();
        }

        private static StringBuilder AppendWhere(StringBuilder sb, Vector3 position)
        {
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(position))
            {
                Sep(sb).Append("zone NOT loaded");
            }
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                Sep(sb).Append(Vector3.Distance(p.transform.position, position).ToString("0", CultureInfo.InvariantCulture))
                       .Append(" m from the player");
            }
            return sb;
        }

        private static StringBuilder Sep(StringBuilder sb)
        {
            // A separator is written only after something, so a line never opens with a comma.
            return sb.Length > 0 ? sb.Append(", ") : sb;
        }

        private static string Pos(Vector3 v)
        {
            return "(" + v.x.ToString("0", CultureInfo.InvariantCulture) + ", " +
                   v.y.ToString("0", CultureInfo.InvariantCulture) + ", " +
                   v.z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>The mod's facts line, made safe: the recorder never throws at a tick.</summary>
        internal static string ModFacts(Func<string> facts)
        {
            if (facts == null) { return ""; }
            try
            {
                string s = facts();
                // The " | " prefix lets the caller append the result directly; an empty or null
                // result adds nothing.
                return string.IsNullOrEmpty(s) ? "" : " | " + s;
            }
            catch (NullReferenceException ex)
            {
                return " | (the mod's facts failed: " + ex.Message + ")";
            }
            catch (Exception ex)
            {
                return " | (the mod's facts failed: " + ex.GetType().Name + ": " + ex.Message + ")";
            }
        }
    }
}
