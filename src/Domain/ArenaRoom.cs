using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The room an arena's fighters need: standing spots for raiders, elites and
    /// bosses, each tested against the ground and the geometry above it.
    /// </summary>
    internal static class ArenaRoom
    {
        /// <summary>
        /// Capsule radius and standing height of one body; Fits tests a capsule of this size above
        /// the ground.
        /// </summary>
        internal readonly struct Size
        {
            internal Size(float radius, float height)
            {
                Radius = radius;
                Height = height;
            }
            internal float Radius { get; }
            internal float Height { get; }
        }

        /// <summary>The spacing of the candidate cells around an anchor.</summary>
        internal const float Step = 4f;
        /// <summary>
        /// Minimum raider spots for a Crimson fight and boss spots for a Ragnarok fight; Cramped
        /// stops counting once these are reached.
        /// </summary>
        internal const int CrimsonNeeded = 12;
        internal const int RagnarokNeeded = 6;
        private const int Turns = 36;
        /// <summary>
        /// Distances tried outward from a spot that does not fit, each in eight directions, so at
        /// most 32 extra tests.
        /// </summary>
        private static readonly float[] NudgeRings = { 1.5f, 3f, 4.5f, 6f };
        private const int NudgeDirections = 8;

        internal static readonly Size Raider = new Size(0.8f, 2f);
        internal static readonly Size Elite = new Size(1.2f, 2.5f);
        internal static readonly Size Boss = new Size(2f, 4f);

        /// <summary>
        /// Zero means the mask is not built yet; it is built on the first Fits call.
        /// </summary>
        private static int _blockMask;

        /// <summary>Whether a body of the given size can stand at the ground below
        /// <paramref name="point"/>: above water, off lava unless allowed, not in an
        /// interior, and with the capsule above it clear of solid geometry.</summary>
        internal static bool Fits(Vector3 point, Size size, out Vector3 at, bool unknownFits = false, bool lavaFits = false)
        {
            at = point;
            // When no ground is found the caller decides: Cramped passes true so unseen ground
            // never blocks a rite, and the survey passes false so it counts only ground it can
            // see.
            if (!IncursionArena.GroundAt(point, out float y))
                return unknownFits;
            at.y = y;
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones || y < zones.m_waterLevel)
                return false;
            if (!lavaFits && zones.IsLava(at))
                return false;
            if (Character.InInterior(at))
                return false;
            if (_blockMask == 0)
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // The capsule is lifted off the ground so the floor and small slopes do not count as
            // blocking. For a raider (0.8, 2) the inset is 0.58, the bottom centre 1.38 and the
            // top centre 1.78, so the capsule spans 0.58 to 2.58 above the ground.
            float inset = size.Radius * 0.6f + 0.1f;
            Vector3 bottom = at + (Vector3.up * (size.Radius + inset));
            // The Max keeps the top from dropping below the bottom. For a boss (2, 4) both centres
            // are 3.3, so the test is a sphere spanning 1.3 to 5.3.
            Vector3 top = at + (Vector3.up * Mathf.Max(size.Radius + inset, size.Height - size.Radius + inset));
            return !Physics.CheckCapsule(bottom, top, size.Radius, _blockMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>The safe spot nearest <paramref name="point"/> within the arena radius, its own when nothing better is found.</summary>
        internal static Vector3 Nearby(Vector3 point, Size size, Vector3 center, float radius)
        {
            if (Fits(point, size, out Vector3 at))
                return at;
            foreach (float reach in NudgeRings)
            {
                for (int i = 0; i < NudgeDirections; i++)
                {
                    float angle = i * Mathf.PI * 2f / NudgeDirections;
                    Vector3 spot = point + (new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach);
                    // The whole body must stay inside the arena, so the centre may reach only the
                    // arena radius minus the body radius.
                    if (Utils.DistanceXZ(spot, center) > radius - size.Radius)
                        continue;
                    if (Fits(spot, size, out at))
                        return at;
                }
            }
            // When nothing fits, the point comes back unchanged and not snapped to the ground.
            return point;
        }

        /// <summary>Too few spots fit for the kind's fight around the centre.</summary>
        internal static bool Cramped(WeatherKind kind, Vector3 center)
        {
            // Kinds without a room check are never cramped.
            return kind switch
            {
                WeatherKind.Crimson => CrimsonSpots(center, CrimsonNeeded, true) < CrimsonNeeded,
                WeatherKind.Ragnarok => RagnarokSpots(center, null, RagnarokNeeded, true) < RagnarokNeeded,
                WeatherKind.HoardBane => !HoardBaneTurn(center, 0f, true, out _, null),
                _ => false
            };
        }

        /// <summary>
        /// What would fight around a centre, for each enabled kind. Ragnarok looks at
        /// its spawn ring; HoardBane looks for a turn of its lair where every post fits.
        /// </summary>
        internal static void Look(Vector3 center, Survey survey)
        {
            survey.RagnarokSpots.Clear();
            survey.HoardBanePosts.Clear();
            survey.CrimsonAt.Clear();
            // When Crimson is disabled the count is set to the minimum so it reads as passing.
            // int.MaxValue counts every cell and keeps each spot that fits.
            survey.CrimsonSpots = PluginConfig.IsEnabled(WeatherKind.Crimson) ? CrimsonSpots(center, int.MaxValue, false, survey.CrimsonAt) : CrimsonNeeded;
            survey.Crimson = survey.CrimsonSpots >= CrimsonNeeded;
            survey.Ragnarok = !PluginConfig.IsEnabled(WeatherKind.Ragnarok) || RagnarokSpots(center, survey.RagnarokSpots, int.MaxValue, false) >= RagnarokNeeded;
            survey.HoardBane = !PluginConfig.IsEnabled(WeatherKind.HoardBane) || HoardBaneTurn(center, 0f, false, out _, survey.HoardBanePosts);
        }

        /// <summary>Counts the raider spots inside the Crimson radius, up to <paramref name="enough"/>, and keeps what fits.</summary>
        private static int CrimsonSpots(Vector3 center, int enough, bool unknownFits, List<Vector3> all = null)
        {
            float radius = PluginConfig.Radius(WeatherKind.Crimson);
            int found = 0;
            // The outer limit leaves room for the raider's radius inside the Crimson radius.
            foreach (Vector3 cell in Grid(center, 0f, radius - Raider.Radius))
            {
                if (!Fits(cell, Raider, out Vector3 at, unknownFits))
                    continue;
                all?.Add(at);
                if (++found >= enough)
                    break;
            }
            return found;
        }

        /// <summary>
        /// Any kind other than Ragnarok or HoardBane reports missing room for raiders.
        /// </summary>
        internal static string What(WeatherKind kind) => kind switch
        {
            WeatherKind.Ragnarok => Constants.Messages.RoomBosses,
            WeatherKind.HoardBane => Constants.Messages.RoomElites,
            _ => Constants.Messages.RoomRaiders
        };

        /// <summary>
        /// Counts the boss spots inside the Ragnarok spawn ring, up to <paramref name="enough"/>, and keeps what fits.
        /// </summary>
        private static int RagnarokSpots(Vector3 center, List<Vector3> all, int enough, bool unknownFits)
        {
            (float inner, float outer) = RagnarokArena.SpawnRing();
            int found = 0;
            foreach (Vector3 cell in Grid(center, inner, outer))
            {
                if (!Fits(cell, Boss, out Vector3 at, unknownFits))
                    continue;
                all?.Add(at);
                if (++found >= enough)
                    break;
            }
            return found;
        }

        /// <summary>
        /// The turn of the lair, tried in steps around the circle, where the most posts
        /// fit; true when all four do. When <c>posts</c> is given it is filled with each
        /// post of the chosen turn, its standing position, whether it fits and whether
        /// it is the boss's.
        /// </summary>
        internal static bool HoardBaneTurn(Vector3 center, float from, bool unknownFits, out float angle, List<(Vector3 at, bool fits, bool boss)> posts)
        {
            float bank = PluginConfig.Radius(WeatherKind.HoardBane);
            float lair = HoardBaneArena.LairRadius;
            angle = from;
            // Starting below zero means the first turn, at `from`, is always taken even when no
            // post fits.
            int best = -1;
            // 36 turns of 10 degrees each, starting at `from`.
            for (int step = 0; step < Turns; step++)
            {
                float turn = from + (step * (360f / Turns));
                int found = 0;
                foreach (Vector2 post in HoardBaneLoot.LairPosts(bank, lair, turn, 3))
                {
                    if (Fits(center + new Vector3(post.x, 0f, post.y), Elite, out _, unknownFits))
                        found++;
                }
                Vector2 boss = HoardBaneLoot.BossPost(bank, turn, 3);
                if (Fits(center + new Vector3(boss.x, 0f, boss.y), Boss, out _, unknownFits))
                    found++;
                // Only a strictly better score replaces the chosen turn, so ties keep the earliest
                // one. A score of 4 ends the search.
                if (found > best)
                {
                    best = found;
                    angle = turn;
                    if (best == 4)
                        break;
                }
            }
            // The posts are tested again at the chosen turn without unknownFits, so the report
            // shows only ground that is actually seen to fit.
            if (posts != null)
            {
                posts.Clear();
                foreach (Vector2 post in HoardBaneLoot.LairPosts(bank, lair, angle, 3))
                {
                    bool fits = Fits(center + new Vector3(post.x, 0f, post.y), Elite, out Vector3 at);
                    posts.Add((at, fits, false));
                }
                Vector2 boss = HoardBaneLoot.BossPost(bank, angle, 3);
                bool bossFits = Fits(center + new Vector3(boss.x, 0f, boss.y), Boss, out Vector3 spot);
                posts.Add((spot, bossFits, true));
            }
            return best == 4;
        }

        /// <summary>Cells at least <paramref name="inner"/> and at most <paramref name="outer"/> from the anchor.</summary>
        private static IEnumerable<Vector3> Grid(Vector3 center, float inner, float outer)
        {
            // Half-width of the square of cells. An outer limit of 30 gives 8 steps, so 17 by 17
            // cells, which are then cut down to the ring.
            int steps = Mathf.CeilToInt(outer / Step);
            for (int x = -steps; x <= steps; x++)
            {
                for (int z = -steps; z <= steps; z++)
                {
                    Vector3 cell = new Vector3(x, 0f, z) * Step;
                    float distance = cell.magnitude;
                    // Both ends of the ring are inclusive, and the cells stay aligned with the
                    // world axes.
                    if (distance < inner || distance > outer)
                        continue;
                    yield return center + cell;
                }
            }
        }

        /// <summary>Whether the live world could support each enabled fight.</summary>
        internal sealed class Survey
        {
            /// <summary>
            /// Disabled kinds leave their flag true, so only the enabled kinds can make this false.
            /// </summary>
            internal bool Clear => Crimson && Ragnarok && HoardBane;
            internal int CrimsonSpots;
            internal bool Crimson = true;
            internal bool Ragnarok = true;
            internal bool HoardBane = true;
            internal readonly List<Vector3> CrimsonAt = new List<Vector3>();
            internal readonly List<Vector3> RagnarokSpots = new List<Vector3>();
            internal readonly List<(Vector3 at, bool fits, bool boss)> HoardBanePosts =
                new List<(Vector3, bool, bool)>();
        }
    }
}
