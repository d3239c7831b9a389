using System;
using System.Globalization;
using System.Text;
using FenriRo.Common;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Features.Diagnostics.Infrastructure
{
    // Turns the game into the plain text the recorder stores.
    //
    // Facts a mod chose to put on a tracked object go through the `facts`
    // callback. This file reads what is true of ANY object in the game: its
    // position, its health, its target, whether it is loaded here or known only
    // by its save data.
    internal static class FlightSampler
    {
        // CULTURE: NEUTRAL - values are handed to ToString for the log file, so
        // the numbers are written invariant rather than locale-grouped.
        internal static string Environment(double fps, int tracked)
        {
            if (CoreLog.Due("FlightSampler.Environment", 2.0)) ModLog.Every("FlightSampler.Environment", 2.0, "FlightSampler.Environment(fps=" + CoreLog.Shown(fps) + ", tracked=" + CoreLog.Shown(tracked) + ")");
            StringBuilder sb = new StringBuilder();
            // Whole frames only, e.g. 59.6 is written as "60".
            sb.Append("fps ").Append(fps.ToString("0", CultureInfo.InvariantCulture));

            sb.Append(" | sim ").Append(Simulation());

            int quality = UnityEngine.QualitySettings.GetQualityLevel();
            string[] names = UnityEngine.QualitySettings.names;
            sb.Append(" | quality ").Append(quality)
                .Append(quality >= 0 && quality < names.Length ? " " + names[quality] : "");

            Player player = Player.m_localPlayer;
            // Without a local player the position reads "none" instead of failing.
            sb.Append(" | player ").Append(player != null ? Pos(player.transform.position) : "none");

            sb.Append(" | tracked ").Append(tracked);
            string line = sb.ToString();
            if (CoreLog.Due("FlightSampler.Environment:37", 2.0)) ModLog.Every("FlightSampler.Environment:37", 2.0, "FlightSampler.Environment: returns " + CoreLog.Shown(line) + " (line 37)");
            return line;
        }

        // The game's synced simulation distances, near and total, with a
        // "classic" note when the game answers with its classic distance.
        internal static string Simulation()
        {
            if (CoreLog.Due("FlightSampler.Simulation", 2.0)) ModLog.Every("FlightSampler.Simulation", 2.0, "FlightSampler.Simulation()");
            ZNet net = ZNet.instance;
            // Before the network object exists there are no synced distances, so a single "-"
            // stands in.
            if (net == null)
            {
                if (CoreLog.Due("FlightSampler.Simulation:46", 2.0)) ModLog.Every("FlightSampler.Simulation:46", 2.0, "FlightSampler.Simulation: returns \"-\" (line 46)");
                return "-";
            }
            SimulationDistance d = net.GetSyncedSimulationDistance();
            // Reads e.g. "near X total Y classic"; the " classic" tail appears only when IsClassic
            // is set.
            string distances = string.Format("near {0} ", d.NearSimulationDistance)
                + string.Format("total {0}{1}", d.TotalSimulationDistance, d.IsClassic ? " classic" : "");
            if (CoreLog.Due("FlightSampler.Simulation:50", 2.0)) ModLog.Every("FlightSampler.Simulation:50", 2.0, "FlightSampler.Simulation: returns " + CoreLog.Shown(distances) + " (line 50)");
            return distances;
        }

        // What an ACTIVE object is doing, which an unloaded one cannot tell:
        // its health, the character it is watching, whether it is alerted,
        // and who owns it.
        internal static string Facts(Character character, MonsterAI ai, ZNetView view, Vector3 position)
        {
            if (CoreLog.Due("FlightSampler.Facts", 2.0)) ModLog.Every("FlightSampler.Facts", 2.0, "FlightSampler.Facts(character=" + CoreLog.Shown(character) + ", ai=" + CoreLog.Shown(ai) + ", view=" + CoreLog.Shown(view) + ", position=" + CoreLog.Shown(position) + ")");
            StringBuilder sb = new StringBuilder();
            if (character != null)
            {
                // Health is rounded to whole points, e.g. "hp 37/100 DEAD".
                sb.Append("hp ").Append(character.GetHealth().ToString("0", CultureInfo.InvariantCulture))
                    .Append('/').Append(character.GetMaxHealth().ToString("0", CultureInfo.InvariantCulture));
                if (character.IsDead()) sb.Append(" DEAD");
            }

            if (ai != null)
            {
                // Reads the game's private chase-target field through the cached accessor below.
                Character target = TargetOf(ai);
                // Sep adds ", " only after earlier text, so the row never starts with a comma when
                // there is no character.
                Sep(sb).Append("target ").Append(target != null ? target.name : "none");
                if (ai.IsAlerted()) sb.Append(", alerted");
            }

            if (view != null && view.IsValid())
            {
                // "me" when this client owns the object, otherwise the owner id in invariant
                // digits.
                Sep(sb).Append("owner ").Append(view.IsOwner() ? "me" : view.GetZDO().GetOwner().ToString(CultureInfo.InvariantCulture));
            }

            string facts = AppendWhere(sb, position).ToString();
            if (CoreLog.Due("FlightSampler.Facts:83", 2.0)) ModLog.Every("FlightSampler.Facts:83", 2.0, "FlightSampler.Facts: returns " + CoreLog.Shown(facts) + " (line 83)");
            return facts;
        }

        // An object the game holds nowhere, known only by its saved data.
        internal static string UnloadedFacts(ZDO zdo, Vector3 position)
        {
            if (CoreLog.Due("FlightSampler.UnloadedFacts", 2.0)) ModLog.Every("FlightSampler.UnloadedFacts", 2.0, "FlightSampler.UnloadedFacts(zdo=" + CoreLog.Shown(zdo) + ", position=" + CoreLog.Shown(position) + ")");
            StringBuilder sb = new StringBuilder("NOT LOADED (saved data only)");
            // An owner of 0 is written as "nobody" rather than as a number.
            sb.Append(", owner ").Append(zdo.GetOwner() != 0L ? zdo.GetOwner().ToString(CultureInfo.InvariantCulture) : "nobody");
            string facts = AppendWhere(sb, position).ToString();
            if (CoreLog.Due("FlightSampler.UnloadedFacts:92", 2.0)) ModLog.Every("FlightSampler.UnloadedFacts:92", 2.0, "FlightSampler.UnloadedFacts: returns " + CoreLog.Shown(facts) + " (line 92)");
            return facts;
        }

        // Where, as the player would find it: whether the game is even holding the
        // ground there, and how far from them. Shared by the loaded and the
        // unloaded case.
        private static StringBuilder AppendWhere(StringBuilder sb, Vector3 position)
        {
            if (CoreLog.Due("FlightSampler.AppendWhere", 2.0)) ModLog.Every("FlightSampler.AppendWhere", 2.0, "FlightSampler.AppendWhere(sb=" + CoreLog.Shown(sb) + ", position=" + CoreLog.Shown(position) + ")");
            // The zone note is written only when the zone system exists and reports the spot
            // unloaded; with no zone system nothing is said.
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(position))
            {
                Sep(sb).Append("zone NOT loaded");
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Distance is rounded to whole metres, e.g. "12 m from the player"; it is left out
                // when there is no local player.
                Sep(sb).Append(Vector3.Distance(player.transform.position, position)
                    .ToString("0", CultureInfo.InvariantCulture)).Append(' ').Append("m from the player");
            }

            if (CoreLog.Due("FlightSampler.AppendWhere:109", 2.0)) ModLog.Every("FlightSampler.AppendWhere:109", 2.0, "FlightSampler.AppendWhere: returns " + CoreLog.Shown(sb) + " (line 109)");
            return sb;
        }

        private static StringBuilder Sep(StringBuilder sb)
        {
            // Adds a separator only between items, never before the first.
            return sb.Length > 0 ? sb.Append(", ") : sb;
        }

        private static string Pos(Vector3 v)
        {
            // Each axis is rounded to a whole unit, e.g. "(12, 34, -5)".
            return "(" + v.x.ToString("0", CultureInfo.InvariantCulture)
                + ", " + v.y.ToString("0", CultureInfo.InvariantCulture)
                + ", " + v.z.ToString("0", CultureInfo.InvariantCulture) + ")";
        }

        // A mod's facts callback. The mod knows what it is holding and reads it,
        // so the recorder stays generic. A failing callback is reported in the
        // row instead of taking the caller down with it.
        internal static string ModFacts(Func<string> facts)
        {
            if (CoreLog.Due("FlightSampler.ModFacts", 2.0)) ModLog.Every("FlightSampler.ModFacts", 2.0, "FlightSampler.ModFacts(facts=" + CoreLog.Shown(facts) + ")");
            // A mod without a callback adds nothing to the row.
            if (facts == null)
            {
                if (CoreLog.Due("FlightSampler.ModFacts:123", 2.0)) ModLog.Every("FlightSampler.ModFacts:123", 2.0, "FlightSampler.ModFacts: returns \"\" (line 123)");
                return "";
            }
            try
            {
                string text = facts();
                // The " | " prefix lets the result be appended straight onto a sampler row; null
                // or empty text adds nothing.
                string suffix = string.IsNullOrEmpty(text) ? "" : " | " + text;
                if (CoreLog.Due("FlightSampler.ModFacts:129", 2.0)) ModLog.Every("FlightSampler.ModFacts:129", 2.0, "FlightSampler.ModFacts: returns " + CoreLog.Shown(suffix) + " (line 129)");
                return suffix;
            }
            catch (NullReferenceException e)
            {
                string suffix = " | (the mod's facts failed: " + e.Message + ")";
                if (CoreLog.Due("FlightSampler.ModFacts:133", 2.0)) ModLog.Every("FlightSampler.ModFacts:133", 2.0, "FlightSampler.ModFacts: returns " + CoreLog.Shown(suffix) + " (line 133)");
                return suffix;
            }
            catch (Exception e)
            {
                string suffix = " | (the mod's facts failed: " + e.GetType().Name + ": " + e.Message + ")";
                if (CoreLog.Due("FlightSampler.ModFacts:137", 2.0)) ModLog.Every("FlightSampler.ModFacts:137", 2.0, "FlightSampler.ModFacts: returns " + CoreLog.Shown(suffix) + " (line 137)");
                return suffix;
            }
        }

        // The chase target, by reflection because the game keeps it private.
        // Looked up once.
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            HarmonyLib.AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    }
}
