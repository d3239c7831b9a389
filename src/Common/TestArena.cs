using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>Test laboratory support: the arena around the first player's
    ///  position, the flat dry test spot of each mod inside it, and the move there.</summary>
    public static class TestArena
    {
        /// <summary>The arena radius - the lanes lie on a 70 m circle around the lab start.</summary>
        public const float ArenaMetres = 70f;

        /// <summary>The area the flatness check reads around a lane: 40×40 m.</summary>
        public const float AreaHalf = 20f;

        // Water deeper than 10 cm above the ground makes a lane wet.
        public const float MaxWater = 0.1f;

        // The shortest distance of a spawn point in front of the player.
        public const float MinSpawnMetres = 16f;

        /// <summary>
        /// These keys name AppDomain slots that every mod in the process reads and writes. A mod
        /// using different key text would build a separate lab.
        /// </summary>
        public const string StartKey = "Fensaro.TestArena.Start";
        public const string SpotKey = "Fensaro.TestArena.Spot";
        public const string RankedKey = "Fensaro.TestArena.Ranked";
        public const string LanesKey = "Fensaro.TestArena.Lanes";

        // The mod that always gets the first lane.
        private const string RankZeroOwner = "SteveTheTroll";

        /// <summary>
        /// These cache the shared lab for this class. Once _known is set they are filled and never
        /// read from the AppDomain again.
        /// </summary>
        private static Vector3[] _ranked;
        private static bool _known;
        private static Vector3 _start;

        /// <summary>The calling mod's own test spot: once chosen it stays where it is.
        ///  Zero until MovePlayer has placed the mod.</summary>
        public static Vector3 Spot
        {
            // Kept out of line so GetCallingAssembly sees the mod that reads the property, not
            // this assembly or an inlining caller.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                Vector3 found;
                // A mod that MovePlayer has not placed yet gets Vector3.zero.
                return Spots.TryGetValue(ModContexts.For(Assembly.GetCallingAssembly()).Name, out found) ? found : default(Vector3);
            }
        }

        /// <summary>Move the player to the calling mod's test spot, in one move:
        ///  the lab start and its ranked lanes are shared between the mods through the AppDomain,
        ///  each mod gets its own lane. Before the move the world around
        ///  the spot is cleaned and its terrain put back; god mode is
        ///  switched on.</summary>
        /// <returns>a short report of the move</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MovePlayer()
        {
            // The caller's assembly picks the mod context, so this method must not be inlined
            // either.
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            Player p = Player.m_localPlayer;
            // Returning before the shared block means no lab centre is ever taken while there is
            // no local player.
            if (p == null)
            {
                if (CoreLog.On)
                {
                    ModLog.Verbose("TestArena.MovePlayer: returns \"no player\" (line 40)");
                }
                return "no player";
            }

            // The AppDomain is shared between the mods - the rank is computed ONCE
            // for all of them, and the start is STICKY: once the test lab exists it stays where it is.
            if (!_known)
            {
                // Set before the lookup, so the shared state is read at most once. Later calls use
                // the cached _start and _ranked.
                _known = true;
                AppDomain d = AppDomain.CurrentDomain;
                object savedStart = d.GetData(StartKey);
                Vector3[] savedRanked = d.GetData(RankedKey) as Vector3[];
                // Only a complete pair is reused. A start without ranks still leads to a fresh
                // ranking below.
                if (savedStart is Vector3 && savedRanked != null)
                {
                    _start = (Vector3)savedStart;
                    _ranked = savedRanked;
                }
                else
                {
                    // The first player makes the lab: the starting point is its
                    // centre, the ranked points are its lanes.
                    object existingStart = d.GetData(StartKey);
                    // A start already stored by another mod is kept, so the lab centre never
                    // moves. Only the first caller uses its own player position.
                    _start = existingStart is Vector3 ? (Vector3)existingStart : p.transform.position;
                    // Ranking probes the world around the start, so the centre must be fixed
                    // first.
                    _ranked = Rank(ctx, _start);
                    d.SetData(StartKey, _start);
                    d.SetData(RankedKey, _ranked);
                    d.SetData(SpotKey, _ranked[0]);
                }
            }
            // The spot is chosen once per mod name and kept. Later visits go to the same lane even
            // if the ground there has changed.
            if (!Spots.TryGetValue(ctx.Name, out Vector3 spot))
            {
                spot = LaneOf(ctx.Name);
                Spots[ctx.Name] = spot;
                ModLog.Info(ctx, "TestArena: lab start " + _start.ToString("F0") + " -> test spot of " + ctx.Name + " " + spot.ToString("F0") + " (" + Flat(spot - _start).ToString("F0") + " m away)");
            }
            // The visit cleans the world and puts the terrain back FIRST.
            string cleaned = TestWorldCleanup.Run(ctx, spot);
            // One Place = one move = the player is once ON the ground.
            Place(p, spot, Quaternion.identity);
            // Switched on only when it is off, so a second visit leaves god mode on.
            if (!p.InGodMode())
            {
                p.SetGodMode(true);
            }
            // Horizontal distance only. A start of (0, 30, 0) and a lane of (70, 32, 0) give 70 m,
            // which is passed to Check with ArenaMetres and 1 m.
            float moved = Flat(p.transform.position - _start);
            ModLog.Check(ctx, "TestArena: distance from the lab start", moved, ArenaMetres, 1f, "m");
            return "arena at " + spot.ToString("F0") + ", " + moved.ToString("F0") + " m from the lab start, god " + "mode " + p.InGodMode() + ", " + cleaned;
        }

        /// <summary>A spot in front of the player: <paramref name="dx"/>/<paramref name="dz"/>
        ///  is a horizontal offset from the player's feet; it must point along the player's look
        ///  direction and is lengthened to at least MinSpawnMetres.</summary>
        /// <returns>the ground point, raised a little</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 InFront(float dx, float dz)
        {
            // The caller's assembly picks the mod context here too.
            ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
            Player p = Player.m_localPlayer;
            Vector3 offset = new Vector3(dx, 0f, dz);
            // THE GUARD: an item spawned behind the player is an item the player
            // does not see. Forward is the character's look direction.
            Vector3 ahead = p.GetLookDir();
            // Flattened so that looking up or down does not change which side counts as in front.
            ahead.y = 0f;
            // A zero dot product rejects sideways offsets and the zero offset, so the normalize
            // below never meets a zero vector.
            if (Vector3.Dot(offset, ahead) <= 0f)
            {
                throw new ArgumentException(string.Format("offset ({0}, {1}) is not in front of the player - spawn in front (lessons D-172)", dx, dz));
            }
            // Short offsets keep their direction: (3, 0, 4) is 5 m long and becomes (9.6, 0,
            // 12.8), which is 16 m.
            if (offset.magnitude < MinSpawnMetres)
            {
                offset = offset.normalized * MinSpawnMetres;
            }
            Vector3 spot = p.transform.position + offset;
            // The height comes from the ground at the target rather than from the player, raised
            // 0.3 m above it.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.3f;
            ModLog.Verbose(ctx, "TestArena: spawn point " + offset.magnitude.ToString("F1") + " m in front of the player at " + spot.ToString("F0"));
            return spot;
        }

        // The test spot of each mod, by mod name.
        private static readonly Dictionary<string, Vector3> Spots = new Dictionary<string, Vector3>();
        /// <summary>
        /// This private game field is reached by name and is written on every move.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        private static void Place(Player p, Vector3 to, Quaternion rot) {
            if (CoreLog.On) {
                ModLog.Verbose("TestArena.Place(p=" + CoreLog.Shown(p) + ", to=" + CoreLog.Shown(to) + ", rot=" + CoreLog.Shown(rot) + ")");
            }

            // The body and the transform are set directly, in one move.
            Rigidbody body = p.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Clearing the velocity stops momentum from before the move carrying on at the
                // target.
                body.linearVelocity = Vector3.zero;
                // Body and transform both get the target, so neither holds the old position after
                // the move.
                body.position = to;
                body.rotation = rot;
            }
            p.transform.position = to;
            p.transform.rotation = rot;
            // With Quaternion.identity the player faces world +z.
            p.SetLookDir(rot * Vector3.forward, 0f);
            // The air-altitude field is set to the target height, so the old position's height is
            // not carried over.
            MaxAirAltitude(p) = to.y;

            // Tell the network where the player now is, so the world around the spot is loaded.
            if (ZNet.instance != null)
            {
                // Skipped when there is no network instance; the move itself still happens.
                ZNet.instance.SetReferencePosition(to);
            }
        }

        /// <summary>Horizontal distance only - heights are not what the ring is about.</summary>
        private static float Flat(Vector3 v)
        {
            // The height is dropped so that a lane on a slope still measures ArenaMetres away.
            v.y = 0f;
            ModLog.Every("TestArena.Flat:177", 2d, "TestArena.Flat returns");
            return v.magnitude;
        }

        /// <summary>The lane of a mod: the creator mod gets the flattest
        ///  ranked point, every other mod the next one in rank order. The lane numbers are
        ///  AppDomain-shared with every mod.</summary>
        /// <returns>the mod's test spot</returns>
        private static Vector3 LaneOf(string mod)
        {
            if (CoreLog.On)
            {
                ModLog.Verbose("TestArena.LaneOf(mod=" + CoreLog.Shown(mod) + ")");
            }

            AppDomain d = AppDomain.CurrentDomain;
            // The name-to-lane map lives in the AppDomain, so a lane number given to a mod name is
            // kept for later calls from any mod.
            Dictionary<string, int> lanes = d.GetData(LanesKey) as Dictionary<string, int>;
            if (lanes == null)
            {
                lanes = new Dictionary<string, int>();
                d.SetData(LanesKey, lanes);
            }
            int at = 0;
            if (!lanes.TryGetValue(mod, out at))
            {
                // The creator mod gets the FIRST lane (zero), every other mod the next free one.
                at = mod == RankZeroOwner ? 0 : 1 + lanes.Where(kv => kv.Key != RankZeroOwner).Count();
                lanes[mod] = at;
            }
            // Lanes wrap past the last ranked point: with 16 points, lane 16 shares the flattest
            // spot with lane 0.
            Vector3 spot = _ranked[at % _ranked.Length];
            if (CoreLog.On)
            {
                ModLog.Verbose("TestArena.LaneOf: returns " + CoreLog.Shown(spot) + " (line 117)");
            }
            return spot;
        }

        /// <summary>
        /// Scores 16 points on the ArenaMetres circle, 22.5 degrees apart, and returns them
        /// flattest first.
        /// </summary>
        private static Vector3[] Rank(ModContext ctx, Vector3 start)
        {
            ZoneSystem z = ZoneSystem.instance;
            List<KeyValuePair<float, Vector3>> scored = new List<KeyValuePair<float, Vector3>>();
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI * 2f / 16f;
                Vector3 c = start + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ArenaMetres;
                if (z == null)
                {
                    // Without a zone system the score is the direction index, so the order is by
                    // angle. Each point keeps the start's height.
                    scored.Add(new KeyValuePair<float, Vector3>(i, c));  // no world: anywhere
                    continue;
                }
                // LUMPINESS is the height spread of the area, PLUS water: a lane
                // with water in it ranks behind every dry lane.
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                bool water = false;
                // The grid runs from -20 to 20 in 5 m steps with both ends included, giving 9 × 9
                // = 81 probes per direction.
                for (float dx = -AreaHalf; dx <= AreaHalf; dx += 5f)
                {
                    for (float dz = -AreaHalf; dz <= AreaHalf; dz += 5f)
                    {
                        Vector3 probe = c + new Vector3(dx, 0f, dz);
                        float ground = z.GetGroundHeight(probe);
                        lowest = Mathf.Min(lowest, ground);
                        highest = Mathf.Max(highest, ground);
                        // Water counts only where the liquid surface is more than MaxWater above
                        // the ground. One wet probe marks the whole lane.
                        if (Floating.GetLiquidLevel(new Vector3(probe.x, ground, probe.z), 1f, LiquidType.All) - ground > MaxWater)
                        {
                            water = true;
                        }
                    }
                }
                // The penalty puts a wet lane behind any dry lane whose spread is under 1000 m:
                // dry at 2.5 m scores 2.5, wet at 0.5 m scores 1000.5.
                float score = (highest - lowest) + (water ? 1000f : 0f);
                ModLog.Verbose(ctx, "TestArena: direction " + i + " uneven " + (highest - lowest).ToString("F1") + " m, water " + water);
                // Grounded here: the spot sits just above the ground.
                scored.Add(new KeyValuePair<float, Vector3>(score, new Vector3(c.x, z.GetGroundHeight(c) + 0.2f, c.z)));
            }
            // OrderBy is stable, so equal scores keep their angle order.
            return scored.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray();
        }
    }
}
