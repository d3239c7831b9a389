using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>
    /// The test arena: a flat, dry spot per mod on a ring around the lab start, and spawn points in
    /// front of the player.
    /// </summary>
    public static class TestArena
    {
        // The distance of every arena spot from the lab start
        public const float ArenaMetres = 70f;
        // Half the side of the square sampled around each candidate spot
        public const float AreaHalf = 20f;
        // Liquid deeper than this over the ground marks a candidate spot as wet
        public const float MaxWater = 0.1f;
        // The smallest distance a spawn point is placed from the player
        public const float MinSpawnMetres = 16f;

        // The calling mod's test spot, or the zero vector when it has none yet
        public static Vector3 Spot
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { Vector3 p; return Spots.TryGetValue(
                ModContexts.For(Assembly.GetCallingAssembly()).Name, out p)
                ? p : default(Vector3); }
        }

        /// <summary>
        /// Moves the local player to the calling mod's arena spot, turns god mode on and checks the
        /// distance from the lab start.
        /// </summary>
        /// <returns>A short report of where the player was placed.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MovePlayer()
        {
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            // The start and the ranking are worked out once per loaded copy of this class and then
            // shared through the AppDomain. Several mods carrying their own copy of TestArena
            // therefore agree on one start and one ranking.
            if (!_known)
            {
                _known = true;
                // A start and ranking already stored in this AppDomain are reused
                var domain = AppDomain.CurrentDomain;
                object saved = domain.GetData(StartKey);
                // A stored start without a stored ranking is reused as the start, and the ranking
                // is recomputed from it.
                Vector3[] ranked = saved is Vector3 ? domain.GetData(RankedKey) as Vector3[] : null;
                if (ranked != null)
                {
                    _start = (Vector3)saved;
                    _ranked = ranked;
                }
                else
                {
                    _start = saved is Vector3 ? (Vector3)saved : p.transform.position;
                    _ranked = Rank(ctx, _start);
                    domain.SetData(StartKey, _start);
                    domain.SetData(RankedKey, _ranked);
                    // SpotKey is only written here, when this copy is the one that computed the
                    // ranking.
                    domain.SetData(SpotKey, _ranked[0]);
                }
            }

            Vector3 pos;
            if (!Spots.TryGetValue(ctx.Name, out pos))
            {
                // Spots are cached by context name, so a mod keeps the same spot across calls and
                // moves.
                pos = LaneOf(ctx.Name);
                Spots[ctx.Name] = pos;
                ModLog.Info(ctx, "TestArena: lab start " + _start.ToString("F0") + " -> test spot of "
                    + ctx.Name + " " + pos.ToString("F0") + " (" + Flat(pos - _start).ToString("F0")
                    + " m away)");
            }
            // Rotation is identity, so the player always faces +Z after the move.
            Place(p, pos, Quaternion.identity);
            // God mode is turned on only if it is not already on; it is never turned off here.
            if (!p.InGodMode()) p.SetGodMode(true);
            float d = Flat(p.transform.position - _start);
            // The tolerance is 1 m. The check compares ground distance, and the ring radius is
            // ArenaMetres, so a placement that was reverted or moved shows up as CHECK OFF.
            ModLog.Check(ctx, "TestArena: distance from the lab start", d, ArenaMetres, 1f, "m");
            return "arena at " + pos.ToString("F0") + ", " + d.ToString("F0") + " m from the lab start" + ", god mode " + p.InGodMode();
        }

        /// <summary>
        /// A spawn point at an offset in front of the player, on the ground.
        /// </summary>
        /// <param name="dx">The offset along X.</param>
        /// <param name="dz">The offset along Z.</param>
        /// <returns>The spot, slightly above ground height.</returns>
        /// <remarks>
        /// Throws when the offset is not ahead of where the player is looking; an offset shorter than
        /// MinSpawnMetres is stretched to it.
        /// </remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 InFront(float dx, float dz)
        {
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            Player p = Player.m_localPlayer;
            Vector3 offset = new Vector3(dx, 0f, dz);
            // The look direction is flattened, so pitch does not change which side counts as in
            // front. A zero offset fails here because its dot product is 0.
            Vector3 look = p.GetLookDir(); look.y = 0;
            if (Vector3.Dot(offset, look) <= 0f)
                throw new ArgumentException("offset (" + dx + ", " + dz
                    + ") is not in front of the player - spawn in front (lessons D-172)");
            // Example: an offset of (3, 4) has length 5 and is scaled to (9.6, 12.8), which is 16
            // m.
            if (offset.magnitude < MinSpawnMetres) offset = offset.normalized * MinSpawnMetres;
            Vector3 pos = p.transform.position + offset;
            // 0.3 m above the ground keeps a spawned object from starting inside the terrain.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
            ModLog.Verbose(ctx, "TestArena: spawn point " + offset.magnitude.ToString("F1") + " m in front of the player at " + pos.ToString("F0"));
            return pos;
        }

        // Places the player: body, transform, look direction, the stored air altitude (so no fall is
        // taken for the move) and the network reference position
        private static void Place(Player p, Vector3 to, Quaternion rot)
        {
            var rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // The body's velocity is zeroed first, so the player does not carry old momentum
                // into the new spot.
                rb.linearVelocity = Vector3.zero;
                rb.position = to;
                rb.rotation = rot;
            }
            p.transform.position = to;
            p.transform.rotation = rot;
            p.SetLookDir(rot * Vector3.forward, 0f);
            // The fall is measured from the stored air altitude, so setting it to the target
            // height means the move deals no fall damage.
            MaxAirAltitude(p) = to.y;
            if (ZNet.instance != null)
                ZNet.instance.SetReferencePosition(to);
        }

        /// <summary>
        /// The length of a vector, height ignored.
        /// </summary>
        /// <param name="v">The vector.</param>
        /// <returns>The flat length.</returns>
        private static float Flat(Vector3 v)
        {
            v.y = 0;
            return v.magnitude;
        }

        /// <summary>The mod that always gets the first-ranked spot.</summary>
        private const string RankZeroOwner = "SteveTheTroll";

        // The candidate spots, best first
        private static Vector3[] _ranked;
        /// <summary>True once the lab start has been read or established.</summary>
        private static bool _known;
        /// <summary>The lab's start position.</summary>
        private static Vector3 _start;

        /// <summary>
        /// The mod's own spot: each mod gets an order number the first time it asks, kept in the
        /// AppDomain, and takes the ranked spot at that order modulo the number of spots.
        /// </summary>
        /// <returns>The mod's arena position.</returns>
        private static Vector3 LaneOf(string mod)
        {
            var domain = AppDomain.CurrentDomain;
            var lanes = domain.GetData(LanesKey) as Dictionary<string, int>;
            if (lanes == null) { lanes = new Dictionary<string, int>(); domain.SetData(LanesKey, lanes); }
            int order;
            if (!lanes.TryGetValue(mod, out order))
            {
                // The named owner always gets order 0. Every other mod gets 1 plus the number of
                // non-owner mods already listed, so it does not matter whether the owner has asked
                // yet.
                order = mod == RankZeroOwner ? 0
                    : 1 + lanes.Count(kv => kv.Key != RankZeroOwner);
                lanes[mod] = order;
            }
            // The modulo makes mods past the sixteenth share spots again. Example: order 17 with
            // 16 spots uses spot 1.
            return _ranked[order % _ranked.Length];
        }

        /// <summary>Sixteen spots on a ring around the start, ranked by how uneven and wet their ground is.</summary>
        private static Vector3[] Rank(ModContext ctx, Vector3 start)
        {
            var zone = ZoneSystem.instance;
            var cand = new List<KeyValuePair<float, Vector3>>();
            for (int i = 0; i < 16; i++)
            {
                // Sixteen directions 22.5 degrees apart, each ArenaMetres from the start.
                float a = i * Mathf.PI * 2 / 16f;
                Vector3 spawn = start + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * ArenaMetres;
                // With no zone system, the key is the direction index, so the spots stay in
                // angular order at the start's height.
                if (zone == null) { cand.Add(new KeyValuePair<float, Vector3>(i, spawn)); continue; }   // without terrain the directions keep their order
                float lo = float.MaxValue, hi = float.MinValue;
                bool water = false;
                // A 9 by 9 grid at 5 m steps over the 40 m square around each spot.
                for (float ox = -AreaHalf; ox <= AreaHalf; ox += 5f)
                    for (float oz = -AreaHalf; oz <= AreaHalf; oz += 5f)
                    {
                        Vector3 q = spawn + new Vector3(ox, 0, oz);
                        float g = zone.GetGroundHeight(q);
                        lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g);
                        if (Floating.GetLiquidLevel(
                                new Vector3(q.x, g, q.z), 1f, LiquidType.All) - g > MaxWater)
                            water = true;
                    }
                // Wet ground adds 1000, so any dry spot ranks ahead of any wet one. Among dry
                // spots, the one with the smallest height range comes first.
                float uneven = hi - lo + (water ? 1000f : 0f);
                ModLog.Verbose(ctx, "TestArena: direction " + i + " uneven " + (hi - lo).ToString("F1") + " m, water " + water);
                // Spawn on the ground at the spot
                cand.Add(new KeyValuePair<float, Vector3>(uneven,
                    new Vector3(spawn.x, zone.GetGroundHeight(spawn) + 0.2f, spawn.z)));
            }
            // OrderBy is stable, so spots with equal scores keep their direction order.
            return cand.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();
        }

        // Each mod's test spot, by its context name
        private static readonly Dictionary<string, Vector3> Spots = new Dictionary<string, Vector3>();
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        /// <summary>The AppDomain data key of the ranked spots.</summary>
        public const string RankedKey    = "Fensaro.TestArena.Ranked";
        /// <summary>The AppDomain data key of the mod-to-lane map.</summary>
        public const string LanesKey     = "Fensaro.TestArena.Lanes";
        /// <summary>The AppDomain data key of the first-ranked spot.</summary>
        public const string SpotKey      = "Fensaro.TestArena.Spot";
        /// <summary>The AppDomain data key of the lab start.</summary>
        public const string StartKey     = "Fensaro.TestArena.Start";
    }
}
