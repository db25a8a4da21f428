/*
 * Hooks the game's random events, difficulty, spawning, building, portals, deaths and incinerator
 * RPCs so that rite arenas act as closed areas. Our Crimson raid is recognised by an active event
 * whose position lies within 2 units of the Crimson weather position. The spawn patches share the
 * _confining flag. The UpdateSpawnList prefix sets it, the FindBaseSpawnPoint and IsSpawnPointGood
 * patches read it, and the finalizer clears it. Most patches send exceptions to PatchGuard.Fail
 * and then let the base method run unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    // On the server, no random event replaces a running rite or a pending
    // incursion, except while a Crimson raid is being started.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
    internal static class CrimsonPatch
    {
        /// <summary>
        /// Returning false skips SetRandomEvent, so the new event is dropped. That happens only on
        /// a server with a non-null event when no Crimson raid is starting and a Crimson raid, a
        /// Ragnarök or Hoard-Bane rush, or a pending incursion is active. For example, a pending
        /// incursion on a client still lets the event through.
        /// </summary>
        private static bool Prefix(RandomEvent ev)
        {
            if (ev == null ||
                !ZNet.instance ||
                !ZNet.instance.IsServer() ||
                CrimsonRaids.Starting ||
                (!CrimsonRaids.Active &&
                 !RagnarokRush.Active &&
                 !HoardBaneRush.Active &&
                 !IncursionPending.Now(out _, out _)))
            {
                return true;
            }
            return false;
        }
    }

    // Inside a Crimson arena the difficulty scales with the players in it.
    [HarmonyPatch(typeof(Game), nameof(Game.GetPlayerDifficulty))]
    internal static class CrimsonDifficultyPatch
    {
        private const string Feature = "Crimson Rite player scaling";

        private static bool Prefix(Game __instance, Vector3 pos, ref int __result)
        {
            // A player count forced in the game settings wins, and the base calculation runs
            // untouched.
            if (__instance.m_forcePlayers > 0 || PatchGuard.IsDisabled(Feature)) return true;
            try
            {
                int? raiders = IncursionArena.CrimsonPlayersInside(pos);
                // A null count leaves the base calculation in charge.
                if (!raiders.HasValue) return true;
                // The upper bound is held at least 1 so Clamp's range never inverts. With 5
                // raiders and a scale maximum of 3 the result is 3, and with 0 raiders it is 1.
                __result = Mathf.Clamp(raiders.Value, 1, Mathf.Max(1, __instance.m_difficultyScaleMaxPlayers));
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                // If this fails, the base calculation runs.
                return true;
            }
        }
    }

    // Our Crimson raid's event area covers at least the whole arena.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.IsInsideRandomEventArea))]
    internal static class CrimsonRaidAreaPatch
    {
        private static bool Prefix(RandomEvent re, Vector3 position, ref bool __result)
        {
            if (re == null || !CrimsonRaids.Active) return true;
            Vector3 center = WeatherState.Position(WeatherKind.Crimson);
            // Any event not centred on the Crimson weather position keeps the base area check.
            if (Utils.DistanceXZ(re.m_pos, center) >= 2f) return true;
            // The range is at least the arena radius plus 2. With a radius of 60 and an event
            // range of 50 the range is 62.
            float range = Mathf.Max(re.m_eventRange, PluginConfig.Radius(WeatherKind.Crimson) + 2f);
            // Points above a height of 3000 are outside whatever their horizontal distance.
            __result = position.y <= 3000f && Utils.DistanceXZ(position, re.m_pos) < range;
            return false;
        }
    }

    // Incursion arenas play their own music when no event music is set.
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.GetMusicOverride))]
    internal static class IncursionMusicPatch
    {
        private const string Feature = "Incursion music";

        private static void Postfix(ref string __result)
        {
            // An override the game already chose is kept, and only an empty result is filled in.
            if (!string.IsNullOrEmpty(__result) || PatchGuard.IsDisabled(Feature)) return;
            try
            {
                __result = ArenaMusic.Now();
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
            }
        }
    }

    // The map pins of incursion arenas are tinted after every pin update.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    internal static class IncursionPinPatch
    {
        private const string Feature = "Incursion map marks";

        private static void Postfix()
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                IncursionArena.TintPins();
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
            }
        }
    }

    // Placing, repairing and removing pieces is refused where the incursion
    // arena forbids building; the local player is told why.
    internal static class IncursionBuildPatches
    {
        private const string Feature = "Incursion building";

        /// <summary>
        /// Returns true to let the action go ahead. A null reason means building is allowed, and a
        /// failure also allows it. The message appears only when the acting player is the local
        /// one.
        /// </summary>
        private static bool Allowed(Player player, Vector3 at)
        {
            if (PatchGuard.IsDisabled(Feature)) return true;
            try
            {
                string reason = IncursionArena.BuildRefused(at);
                if (reason == null) return true;
                if (player == Player.m_localPlayer)
                    player.Message(MessageHud.MessageType.Center, reason);
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                return true;
            }
        }

        /// <summary>
        /// When there is no target object, the player's own position is checked instead.
        /// </summary>
        private static Vector3 Target(Player player, GameObject at)
        {
            return at ? at.transform.position : player.transform.position;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class Place
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                // When refused, setting __result to false and skipping TryPlacePiece reports the
                // placement as failed.
                if (Allowed(__instance, Target(__instance, __instance.m_placementGhost))) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
        private static class Repair
        {
            private static bool Prefix(Player __instance)
            {
                Piece hovering = __instance.GetHoveringPiece();
                // Repair's result is not set here, so a refusal just skips the repair.
                return Allowed(__instance, Target(__instance, hovering ? hovering.gameObject : null));
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static class Remove
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                Piece hovering = __instance.GetHoveringPiece();
                // When nothing is hovered, the check uses the player's position. On refusal the
                // removal is skipped and reported as failed.
                if (Allowed(__instance, Target(__instance, hovering ? hovering.gameObject : null))) return true;
                __result = false;
                return false;
            }
        }
    }

    // Portal travel the incursion arena refuses is stopped, and the player is
    // told why. The linked portal's position is passed along when known.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class IncursionPortalPatch
    {
        private const string Feature = "Incursion portals";

        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            // Without a player, or with the feature disabled, the teleport runs as usual.
            if (!player || PatchGuard.IsDisabled(Feature)) return true;
            try
            {
                Vector3? linked = null;
                ZDO source = __instance.m_nview && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
                // The paired portal is found through the source ZDO's portal connection. linked
                // stays null when the view is invalid or no paired ZDO is found.
                ZDO pair = source == null ? null : ZDOMan.instance.GetZDO(source.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                if (pair != null) linked = pair.GetPosition();
                // The portal's position, the player's position and the linked position (or null)
                // decide the refusal. null means travel is allowed.
                string refusal = IncursionArena.PortalBlocked(__instance.transform.position, player.transform.position, linked);
                if (refusal == null) return true;
                // Unlike the build refusal, this message goes to the travelling player whether or
                // not they are local.
                player.Message(MessageHud.MessageType.Center, refusal);
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                // If this fails, the teleport goes ahead.
                return true;
            }
        }
    }

    // Every death is reported to the rite arenas, which decide whether it
    // counts.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class CrimsonKillPatch
    {
        private const string Feature = "Crimson and Ragnarök Rite kills";

        /// <summary>
        /// As a prefix, this reports the death before OnDeath's own body runs. The three arenas are
        /// called in order inside one try, so an exception from an earlier one skips the later
        /// ones.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                CrimsonArena.CreatureDied(__instance);
                RagnarokArena.CreatureDied(__instance);
                HoardBaneArena.CreatureDied(__instance);
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
            }
        }
    }

    // Every incinerator registers the rite reward RPCs when it wakes up.
    [HarmonyPatch(typeof(Incinerator), nameof(Incinerator.Awake))]
    internal static class CrimsonRewardPatch
    {
        /// <summary>
        /// Registration is skipped when the incinerator has no network view or the view has no ZDO.
        /// Each handler catches and logs its own exceptions, so a failed reward does not leave the
        /// handler.
        /// </summary>
        private static void Postfix(Incinerator __instance)
        {
            ZNetView view = __instance.m_nview;
            if (!view || view.GetZDO() == null) return;
            // The handler is looked up by this name, so whoever invokes it must use the same
            // string.
            view.Register<int>("TempestRite_CrimsonReward", (sender, amount) =>
            {
                try
                {
                    CrimsonArena.Reward(__instance, sender, amount);
                }
                catch (Exception e)
                {
                    Plugin.ModLogger.LogError($"Crimson Rite reward failed: {e}");
                }
            });
            view.Register<ZPackage>("TempestRite_RagnarokReward", (sender, treasure) =>
            {
                try
                {
                    RagnarokArena.Reward(__instance, sender, treasure, Constants.Messages.RagnarokName);
                }
                catch (Exception e)
                {
                    Plugin.ModLogger.LogError($"Ragnarök Rite treasure failed: {e}");
                }
            });
            // Refused-rite key items go back through the same reward routine as Ragnarök treasure,
            // only with a different label.
            view.Register<ZPackage>("TempestRite_ObliteratorRefund", (sender, keys) =>
            {
                try
                {
                    RagnarokArena.Reward(__instance, sender, keys, "Refused rite");
                }
                catch (Exception e)
                {
                    Plugin.ModLogger.LogError($"Refused rite's key items failed: {e}");
                }
            });
            // Hoard-Bane treasure is also handed out by RagnarokArena.Reward, labelled with the
            // Hoard-Bane name.
            view.Register<ZPackage>("TempestRite_HoardBaneReward", (sender, treasure) =>
            {
                try
                {
                    RagnarokArena.Reward(__instance, sender, treasure, Constants.Messages.HoardBaneName);
                }
                catch (Exception e)
                {
                    Plugin.ModLogger.LogError($"Hoard-Bane Rite treasure failed: {e}");
                }
            });
        }
    }

    // While our Crimson raid runs, its event spawners are boosted and their
    // spawns are kept inside the arena.
    internal static class CrimsonSpawnPatches
    {
        private const string Feature = "Crimson Rite spawns";
        /// <summary>
        /// NearPlayerShare is the share of the Crimson radius that spawner minimum radii are capped
        /// at, and Tries is the number of random points tried per base spawn point.
        /// </summary>
        private const float NearPlayerShare = 0.35f;
        private const int Tries = 30;

        // The active event, if it is our Crimson raid.
        private static RandomEvent OurRaid()
        {
            // Returns null when the feature is disabled, no Crimson raid is active or there is no
            // event system.
            if (PatchGuard.IsDisabled(Feature) || !CrimsonRaids.Active || !RandEventSystem.instance) return null;
            RandomEvent ev = RandEventSystem.instance.GetActiveEvent();
            if (ev == null || Utils.DistanceXZ(ev.m_pos, WeatherState.Position(WeatherKind.Crimson)) >= 2f) return null;
            return ev;
        }

        // Spawner values are always derived from the snapshot taken the first
        // time, so repeated updates do not compound.
        private static void Give(SpawnSystem.SpawnData spawner, Snapshot original, float more, int steps)
        {
            // Recording what was given lets SpawnList skip Give until the multiplier or step count
            // changes.
            original.GivenMore = more;
            original.GivenSteps = steps;
            RaidCatchUp.Boost boost = RaidCatchUp.For(steps, PluginConfig.CrimsonCatchUp.Value);
            // With a multiplier of 2 and a catch-up count of 1.5 the factor is 3. MaxSpawned 4
            // then becomes 12 and an interval of 90 becomes 30. When the factor is not above 1,
            // the snapshot values come back.
            float factor = more * boost.Count;
            // The original + 1 floor means any boost adds at least one. For example, a factor of
            // 1.1 on 4 rounds to 4 but gives 5. A MaxSpawned of 0 is left at 0.
            spawner.m_maxSpawned = original.MaxSpawned > 0 && factor > 1f
                ? Mathf.Max(original.MaxSpawned + 1, Mathf.RoundToInt(original.MaxSpawned * factor))
                : original.MaxSpawned;
            spawner.m_spawnInterval = factor > 1f
                ? Mathf.Max(1f, original.Interval / factor)
                : original.Interval;
            // Group sizes grow with the catch-up count only, the minimum by
            // half as much as the maximum.
            spawner.m_groupSizeMax = Mathf.Max(original.GroupMax, Mathf.RoundToInt(original.GroupMax * boost.Count));
            spawner.m_groupSizeMin = Mathf.Min(spawner.m_groupSizeMax,
                Mathf.Max(original.GroupMin, Mathf.RoundToInt(original.GroupMin * (1f + (boost.Count - 1f) / 2f))));
            // Without a boost the level fields are restored from the snapshot, which undoes any
            // raise from an earlier Give.
            if (!boost.Any)
            {
                spawner.m_minLevel = original.MinLevel;
                spawner.m_maxLevel = original.MaxLevel;
                spawner.m_overrideLevelupChance = original.LevelUpChance;
                spawner.m_levelUpMinCenterDistance = original.LevelUpDistance;
                return;
            }
            // Levels never drop below the declared ones, and the minimum never
            // exceeds the maximum.
            spawner.m_maxLevel = Mathf.Max(original.MaxLevel, boost.MaxLevel);
            spawner.m_minLevel = Mathf.Min(spawner.m_maxLevel,
                Mathf.Max(original.MinLevel, boost.MinLevel));
            spawner.m_overrideLevelupChance = Mathf.Max(original.LevelUpChance, boost.LevelUpChance);
            // A zero minimum centre distance removes that condition on level-ups for boosted
            // spawners.
            spawner.m_levelUpMinCenterDistance = 0f;
        }

        /// <summary>
        /// Keys are spawner references, so each spawner is snapshotted once and its entry lives
        /// only as long as the spawner.
        /// </summary>
        private static readonly ConditionalWeakTable<SpawnSystem.SpawnData, Snapshot> Originals =
            new ConditionalWeakTable<SpawnSystem.SpawnData, Snapshot>();

        private sealed class Snapshot
        {
            internal readonly int MaxSpawned;
            internal readonly float Interval;
            internal readonly int GroupMin;
            internal readonly int GroupMax;
            internal readonly int MinLevel;
            internal readonly int MaxLevel;
            internal readonly float LevelUpChance;
            internal readonly float LevelUpDistance;
            internal float GivenMore;
            internal int GivenSteps;

            public Snapshot(SpawnSystem.SpawnData spawner)
            {
                MaxSpawned = spawner.m_maxSpawned;
                Interval = spawner.m_spawnInterval;
                GroupMin = spawner.m_groupSizeMin;
                GroupMax = spawner.m_groupSizeMax;
                MinLevel = spawner.m_minLevel;
                MaxLevel = spawner.m_maxLevel;
                LevelUpChance = spawner.m_overrideLevelupChance;
                LevelUpDistance = spawner.m_levelUpMinCenterDistance;
                // -1 can never equal the multiplier, which SpawnList keeps at least 1, so the
                // first pass over a spawner always calls Give.
                GivenMore = -1f;
                GivenSteps = -1;
            }
        }

        // Set only while our raid's event spawners are being updated; the
        // spawn point patches confine spawns to the arena only then.
        private static bool _confining;

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
        private static class SpawnList
        {
            private static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
            {
                // Cleared first so that a world-spawner update, or an update for another event, is
                // never confined.
                _confining = false;
                RandomEvent raid = eventSpawners ? OurRaid() : null;
                if (raid == null) return;
                try
                {
                    // With an arena radius of 80, spawner minimum radii are capped at 28.
                    float near = PluginConfig.Radius(WeatherKind.Crimson) * NearPlayerShare;
                    float multiplier = Mathf.Max(1f, PluginConfig.CrimsonSpawnMultiplier.Value);
                    int steps = CrimsonArena.CatchUpSteps(raid.m_name);
                    foreach (SpawnSystem.SpawnData spawner in spawners)
                    {
                        // A minimum radius beyond the arena's inner share is
                        // pulled in so spawns can land inside the arena.
                        float authored = spawner.m_spawnRadiusMin > 0f ? spawner.m_spawnRadiusMin : 40f;
                        if (authored > near)
                            spawner.m_spawnRadiusMin = near;
                        // The snapshot is taken only the first time this spawner is seen, before
                        // Give changes any of its values.
                        Snapshot original = Originals.GetValue(spawner, static s => new Snapshot(s));
                        if (original.GivenMore != multiplier || original.GivenSteps != steps)
                            Give(spawner, original, multiplier, steps);
                    }
                    // Set only after every spawner went through without an exception, so a failure
                    // leaves spawns unconfined.
                    _confining = true;
                }
                catch (Exception e)
                {
                    PatchGuard.Fail(Feature, e);
                }
            }

            // The flag is cleared once the update is done, even if it threw.
            private static Exception Finalizer(Exception __exception)
            {
                // Returning the exception rethrows it after the flag is cleared.
                _confining = false;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.FindBaseSpawnPoint))]
        private static class BasePoint
        {
            private static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer, ref bool __result)
            {
                // Out parameters must be assigned before any return, including the one that runs
                // the base method.
                spawnCenter = Vector3.zero;
                targetPlayer = null;
                if (!_confining) return true;
                Vector3 center = WeatherState.Position(WeatherKind.Crimson);
                // With a radius of 60 and a group radius of 3 the reach is 55, and it never drops
                // below 5.
                float reach = Mathf.Max(5f, PluginConfig.Radius(WeatherKind.Crimson) - spawn.m_groupRadius - 2f);
                for (int attempt = 0; attempt < Tries; attempt++)
                {
                    Vector2 flat = UnityEngine.Random.insideUnitCircle * reach;
                    Vector3 point = center + new Vector3(flat.x, 0f, flat.y);
                    // IsSpawnPointGood may move the point through its ref argument, and the
                    // GoodPoint postfix rejects any point that ends up outside the arena.
                    if (!__instance.IsSpawnPointGood(spawn, ref point)) continue;
                    spawnCenter = point;
                    // The spawn targets the first player, if there is one.
                    targetPlayer = allPlayers.Count > 0 ? allPlayers[0] : null;
                    __result = true;
                    return false;
                }
                // After 30 misses no point is reported and the base search is still skipped, so
                // confined spawns never fall back to normal placement.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.IsSpawnPointGood))]
        private static class GoodPoint
        {
            private static void Postfix(ref Vector3 spawnPoint, ref bool __result)
            {
                // Only points the base check already accepted are tested, and only while
                // confining.
                if (!_confining || !__result) return;
                // Accepted points must lie inside the arena.
                if (Utils.DistanceXZ(spawnPoint, WeatherState.Position(WeatherKind.Crimson)) > PluginConfig.Radius(WeatherKind.Crimson))
                    __result = false;
            }
        }
    }
}
