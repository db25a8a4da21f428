/*
 * Harmony patches steer the game's random event system around the Crimson rite. They hold back
 * other events while a rite is active or pending, base player difficulty on who is inside the
 * arena, widen the raid's event area to the rite radius, and keep raid spawns inside the rite
 * circle. Spawn confinement follows an order. The UpdateSpawnList prefix boosts the spawners and
 * raises _confining. FindBaseSpawnPoint and IsSpawnPointGood read that flag, and the finalizer
 * lowers it when the pass ends. The raid is recognized as the active event lying within 2 m (XZ)
 * of the Crimson weather position.
 */
using HarmonyLib;
using LanleRel.TempestRite.Settings;
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
    internal static class CrimsonPatch
    {
        /// <summary>
        /// Returning false blocks SetRandomEvent. A null event always passes, as does any call on a
        /// client or while CrimsonRaids.Starting is set. Otherwise the event is refused while a
        /// Crimson, Ragnarök or Hoard-Bane rite is active or an incursion is pending.
        /// </summary>
        private static bool Prefix(RandomEvent ev) =>
            ev == null || !ZNet.instance || !ZNet.instance.IsServer() ||
            CrimsonRaids.Starting || !(CrimsonRaids.Active || RagnarokRush.Active || HoardBaneRush.Active || IncursionPending.Now(out _, out _));
    }

    /// <summary>
    /// While a Crimson Rite is marked, the difficulty counts the players inside it,
    /// unless the player count is forced.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.GetPlayerDifficulty))]
    internal static class CrimsonDifficultyPatch
    {
        private const string Feature = "Crimson Rite player scaling";
        private static bool Prefix(Game __instance, Vector3 pos, ref int __result)
        {
            // A forced player count keeps the game's own calculation.
            if (__instance.m_forcePlayers > 0 || PatchGuard.IsDisabled(Feature)) return true;
            try
            {
                var inside = Domain.IncursionArena.CrimsonPlayersInside(pos);
                // Null means the position is not inside a marked rite, so the original runs.
                if (inside == null) return true;
                // The count is clamped to 1..max(1, m_difficultyScaleMaxPlayers). For example, 0
                // inside gives 1, and 7 inside with a cap of 5 gives 5.
                __result = Mathf.Clamp(inside.Value, 1, Mathf.Max(1, __instance.m_difficultyScaleMaxPlayers));
                return false;
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); return true; }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.IsInsideRandomEventArea))]
    internal static class CrimsonRaidAreaPatch
    {
        private static bool Prefix(RandomEvent re, Vector3 position, ref bool __result)
        {
            if (re == null || !CrimsonRaids.Active) return true;
            var raid = WeatherState.Position(WeatherKind.Crimson);
            // Only the event centred on the Crimson position is overridden; all others use the
            // game's check.
            if (Utils.DistanceXZ(re.m_pos, raid) >= 2f) return true;
            // The reach is the larger of the event range and the rite radius plus 2. Points above
            // y = 3000 count as outside.
            float reach = Mathf.Max(re.m_eventRange, PluginConfig.Radius(WeatherKind.Crimson) + 2f);
            __result = position.y <= 3000f && Utils.DistanceXZ(position, re.m_pos) < reach;
            return false;
        }
    }

    internal static class CrimsonSpawnPatches
    {
        private const string Feature = "Crimson Rite spawns";
        private const float NearPlayerShare = 0.35f;
        private const int Tries = 30;

        /// <summary>
        /// Set by the spawn-list prefix only while our raid is the active event during an event
        /// spawn pass. The spawn-point patches act only while it is true.
        /// </summary>
        private static bool _confining;
        /// <summary>
        /// Returns the active event when it is the Crimson raid. It returns null when the feature
        /// is off, no raid runs, or the active event lies elsewhere.
        /// </summary>
        private static RandomEvent OurRaid()
        {
            if (PatchGuard.IsDisabled(Feature) || !CrimsonRaids.Active || !RandEventSystem.instance) return null;
            var current = RandEventSystem.instance.GetActiveEvent();
            return current != null && Utils.DistanceXZ(current.m_pos, WeatherState.Position(WeatherKind.Crimson)) < 2f
                ? current : null;
        }

        /// <summary>
        /// Holds a spawner's values from before any boost, so each boost is rebuilt from untouched
        /// numbers instead of compounding. GivenMore and GivenSteps record the last multiplier and
        /// catch-up steps applied. They start at -1 so the first pass always applies.
        /// </summary>
        private sealed class Original
        {
            internal readonly int MaxSpawned;
            internal readonly float Interval;
            internal readonly int GroupMin, GroupMax, MinLevel, MaxLevel;
            internal readonly float LevelUpChance, LevelUpDistance;
            internal float GivenMore = -1;
            internal int GivenSteps = -1;
            public Original(SpawnSystem.SpawnData spawner)
            {
                MaxSpawned = spawner.m_maxSpawned; Interval = spawner.m_spawnInterval;
                GroupMin = spawner.m_groupSizeMin; GroupMax = spawner.m_groupSizeMax;
                MinLevel = spawner.m_minLevel; MaxLevel = spawner.m_maxLevel;
                LevelUpChance = spawner.m_overrideLevelupChance; LevelUpDistance = spawner.m_levelUpMinCenterDistance;
            }
        }
        /// <summary>
        /// Keyed weakly on each SpawnData, so a snapshot is taken once, on first sight, and lives
        /// only as long as its spawner.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SpawnSystem.SpawnData, Original>
            Originals = new System.Runtime.CompilerServices.ConditionalWeakTable<SpawnSystem.SpawnData, Original>();

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        private static class SpawnList
        {
            private static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
            {
                // Cleared at the start of every pass, so ordinary passes and passes for other
                // events run unconfined.
                _confining = false;
                var current = eventSpawners ? OurRaid() : null;
                if (current == null) return;
                try
                {
                    // A spawner whose minimum player distance exceeds 35% of the rite radius has
                    // it lowered to that share. A field of 0 counts as 40. For example, a radius
                    // of 80 gives 28.
                    float range = PluginConfig.Radius(WeatherKind.Crimson) * NearPlayerShare;
                    float more = Mathf.Max(1, PluginConfig.CrimsonSpawnMultiplier.Value);
                    int steps = CrimsonArena.CatchUpSteps(current.m_name);
                    foreach (SpawnSystem.SpawnData spawner in spawners)
                    {
                        if ((spawner.m_spawnRadiusMin > 0 ? spawner.m_spawnRadiusMin : 40f) > range)
                            spawner.m_spawnRadiusMin = range;
                        var original = Originals.GetValue(spawner, static s => new Original(s));
                        // Give rewrites the spawner only when the multiplier or the catch-up steps
                        // changed since its last pass.
                        if (original.GivenMore != more || original.GivenSteps != steps) Give(spawner, original, more, steps);
                    }
                    // Raised only after every spawner is adjusted. An exception above leaves it
                    // false, and spawning stays unconfined.
                    _confining = true;
                }
                catch (Exception e) { PatchGuard.Fail(Feature, e); }
            }
            /// <summary>
            /// Lowers the flag however UpdateSpawnList ends. It returns the exception unchanged, so
            /// errors still propagate.
            /// </summary>
            private static Exception Finalizer(Exception __exception) { _confining = false; return __exception; }
        }

        /// <summary>
        /// With a multiplier above 1, the cap grows by at least one and the interval shrinks,
        /// floored at 1 s. For example, MaxSpawned 3 at ×1.5 gives max(4, RoundToInt(4.5) = 4) = 4,
        /// and an interval of 60 becomes 40. A cap of 0 stays 0, and group sizes always return to
        /// the snapshot.
        /// </summary>
        private static void Give(SpawnSystem.SpawnData spawner, Original original, float more, int steps)
        {
            original.GivenMore = more; original.GivenSteps = steps;
            var boost = Domain.RaidCatchUp.For(steps, PluginConfig.CrimsonCatchUp.Value);
            spawner.m_maxSpawned = original.MaxSpawned > 0 && more > 1
                ? Mathf.Max(original.MaxSpawned + 1, Mathf.RoundToInt(original.MaxSpawned * more))
                : original.MaxSpawned;
            spawner.m_spawnInterval = more > 1 ? Mathf.Max(1f, original.Interval / more) : original.Interval;
            spawner.m_groupSizeMin = original.GroupMin;
            spawner.m_groupSizeMax = original.GroupMax;
            // Without a catch-up boost, the level fields go back to the snapshot.
            if (!boost.Any)
            {
                spawner.m_minLevel = original.MinLevel;
                spawner.m_maxLevel = original.MaxLevel;
                spawner.m_overrideLevelupChance = original.LevelUpChance;
                spawner.m_levelUpMinCenterDistance = original.LevelUpDistance;
                return;
            }
            // The ceiling is the higher of the spawner's own max level and VanillaStars.MostLevel
            // for its prefab name, using an empty name without a prefab. For example, original max
            // 2, ceiling 3 and boost max 5 give 3. A boost min of 4 then becomes min(3, 4) = 3.
            int ceiling = Mathf.Max(original.MaxLevel, VanillaStars.MostLevel(spawner.m_prefab ? spawner.m_prefab.name : ""));
            spawner.m_maxLevel = Mathf.Max(original.MaxLevel, Mathf.Min(ceiling, boost.MaxLevel));
            spawner.m_minLevel = Mathf.Min(spawner.m_maxLevel, Mathf.Max(original.MinLevel, boost.MinLevel));
            // The boosted level-up chance applies only when max level actually rose. The minimum
            // centre distance for level-ups is zeroed whenever any boost applies.
            spawner.m_overrideLevelupChance = spawner.m_maxLevel > original.MaxLevel
                ? Mathf.Max(original.LevelUpChance, boost.LevelUpChance) : original.LevelUpChance;
            spawner.m_levelUpMinCenterDistance = 0;
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.FindBaseSpawnPoint))]
        private static class BasePoint
        {
            /// <summary>
            /// While confining, replaces the game's search with up to 30 random points inside the
            /// rite circle. That circle is shrunk by the group radius plus 2, with a minimum of 5.
            /// Each point is checked by IsSpawnPointGood, which is itself confined. The first good
            /// point wins, and the first listed player becomes the target. If none passes, false is
            /// returned without running the original.
            /// </summary>
            private static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData spawn, List<Player> allPlayers,
                out Vector3 spawnCenter, out Player targetPlayer, ref bool __result)
            {
                // Out parameters must be assigned before any return, including the pass-through
                // one.
                spawnCenter = Vector3.zero;
                targetPlayer = null;
                if (!_confining) return true;
                Vector3 crimson = WeatherState.Position(WeatherKind.Crimson);
                float inner = Mathf.Max(5f, PluginConfig.Radius(WeatherKind.Crimson) - spawn.m_groupRadius - 2f);
                for (int i = 0; i < Tries; i++)
                {
                    var r = UnityEngine.Random.insideUnitCircle * inner;
                    var point = crimson + new Vector3(r.x, 0, r.y);
                    if (!__instance.IsSpawnPointGood(spawn, ref point)) continue;
                    spawnCenter = point; targetPlayer = allPlayers.Count > 0 ? allPlayers[0] : null;
                    __result = true; return false;
                }
                __result = false; return false;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood))]
        private static class GoodPoint
        {
            private static bool _result;
            /// <summary>
            /// The very high priority lets this prefix decide early. The last-priority postfix
            /// writes the saved verdict back over any change made by other postfixes.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
            private static bool Prefix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
            {
                if (!_confining) return true;
                // On an exception, the game's own check runs instead.
                try { _result = OnGrounds(spawn, ref spawnPoint); }
                catch (Exception e) { PatchGuard.Fail(Feature, e); return true; }
                __result = _result;
                return false;
            }
            [HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Postfix(ref bool __result)
            {
                if (_confining && !PatchGuard.IsDisabled(Feature)) __result = _result;
            }
        }

        /// <summary>
        /// Accepts a point only inside the rite radius and only where ArenaRoom.Fits finds room for
        /// a raider; the point then moves to the fitted spot. When m_outsideLava is false, the
        /// point must be lava. It must also lie beyond the spawner's minimum player distance (40
        /// when unset) unless the spawner may spawn close.
        /// </summary>
        private static bool OnGrounds(SpawnSystem.SpawnData spawn, ref Vector3 point)
        {
            if (Utils.DistanceXZ(point, WeatherState.Position(WeatherKind.Crimson)) > PluginConfig.Radius(WeatherKind.Crimson)) return false;
            if (!ArenaRoom.Fits(point, ArenaRoom.Raider, out var fitting, false, spawn.m_inLava)) return false;
            point = fitting;
            if (!spawn.m_outsideLava && !ZoneSystem.instance.IsLava(point)) return false;
            float range = spawn.m_spawnRadiusMin > 0 ? spawn.m_spawnRadiusMin : 40f;
            return spawn.m_canSpawnCloseToPlayer || !Player.IsPlayerInRange(point, range);
        }
    }
}
