/*
 * Given a player uid and a reference position, AfterServerRelease moves ownership of nearby
 * rite-sensitive objects to that player. It returns early unless some rite or rite history is
 * active, the prefab table can be built and the player is modded. It then walks
 * zdoMan.m_tempNearObjects, classifies each object by prefab hash through the lazily built
 * _prefabs table, and hands over those that Wanted accepts within that kind's reach. The
 * modded-peer set is rebuilt at most once per frame, and ClearSession resets it between sessions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LanleRel.TempestRite.Common.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain.Networking
{
    /// <summary>
    /// Hands rite-affected objects near a modded player over to that player while a rite runs, so the
    /// rite's effects are simulated by someone who has the mod. Objects already owned by a modded peer
    /// are left alone, and nothing moves once every rite has ended.
    /// </summary>
    internal static class WeatherOwnership
    {
        /// <summary>
        /// Classification of a prefab, fixed once in Prefabs by the first component test that
        /// matches; None is only the fallback for a hash missing from the table.
        /// </summary>
        private enum Kind { None, Spawner, Fire, Growing, Creature, Station, Nest, Lure, Lured }

        /// <summary>
        /// Keyed by stable name hash and matched against ZDO.GetPrefab; null until Prefabs
        /// succeeds, then kept, since ClearSession does not reset it.
        /// </summary>
        private static Dictionary<int, Kind> _prefabs;

        /// <summary>
        /// Default hand-over distance for every kind except Fire; it is compared squared in
        /// AfterServerRelease.
        /// </summary>
        private const float ZoneRange = 96f;

        private const float FireRange = 48f;

        /// <summary>
        /// Passed as the margin argument to WeatherState.Reaches for Packward and Carrion
        /// creatures.
        /// </summary>
        private const float CreatureMargin = 20f;

        /// <summary>
        /// Passed as the margin argument to WeatherState.Reaches for lured objects under
        /// PrimalHearth.
        /// </summary>
        private const float LuredMargin = 30f;

        /// <summary>
        /// Time.frameCount is never -1, so the next IsModdedOnServer call rebuilds the set.
        /// </summary>
        internal static void ClearSession()
        {
            ServerModded.Clear();
            _serverModdedFrame = -1;
        }

        private static readonly HashSet<long> ServerModded = new HashSet<long>();
        private static int _serverModdedFrame = -1;

        /// <summary>
        /// Early exit for AfterServerRelease: true if the weather slot is set (passed in to avoid a
        /// second lookup), the daylight slot holds anything, any listed rite is active, or
        /// RiteHistory has entries.
        /// </summary>
        private static bool AnyRite(bool weather) =>
            weather
            || WeatherState.Active(EffectSlot.Daylight) != WeatherKind.None
            || WeatherState.IsActive(WeatherKind.Verdant)
            || WeatherState.IsActive(WeatherKind.Packward)
            || WeatherState.IsActive(WeatherKind.Carrion)
            || WeatherState.IsActive(WeatherKind.VatBoil)
            || WeatherState.IsActive(WeatherKind.PitchBellows)
            || WeatherState.IsActive(WeatherKind.Kindred)
            || WeatherState.IsActive(WeatherKind.HarrowSpur)
            || WeatherState.IsActive(WeatherKind.SentrySight)
            || WeatherState.IsActive(WeatherKind.TaprootSurge)
            || WeatherState.IsActive(WeatherKind.MantleAnchor)
            || WeatherState.IsActive(WeatherKind.PrimalHearth)
            || RiteHistory.Any;

        /// <summary>
        /// Decides for one object whether the current rites make it worth moving, and reports the
        /// reach allowed; reach stays ZoneRange for every kind but Fire.
        /// </summary>
        private static bool Wanted(ZDO zdo, Vector3 position, bool weatherHere, out float reach)
        {
            reach = ZoneRange;

            // A prefab missing from the table falls through to the final return false.
            switch (_prefabs.TryGetValue(zdo.GetPrefab(), out var kind) ? kind : Kind.None)
            {
                case Kind.Spawner:
                    // Spawners move for weather in their own biome or for any daylight rite,
                    // wherever it is.
                    return weatherHere || WeatherState.Active(EffectSlot.Daylight) != WeatherKind.None;

                case Kind.Fire:
                    // Only while the weather rite holds where the fire stands.
                    reach = FireRange;
                    return weatherHere;

                case Kind.Growing:
                    // Growing objects move inside Verdant's area, or when RiteSpeedup.Owed holds
                    // for this object and position.
                    return WeatherState.Reaches(WeatherKind.Verdant, position)
                        || RiteSpeedup.Owed(zdo, position);

                case Kind.Creature:
                    // Herd rites need the wider CreatureMargin plus CreatureRites.Steered for that
                    // rite; Kindred and RiteSpeedup.Owed apply only to tamed creatures.
                    return (WeatherState.Reaches(WeatherKind.Packward, position, CreatureMargin)
                            && CreatureRites.Steered(zdo, WeatherKind.Packward))
                        || (WeatherState.Reaches(WeatherKind.Carrion, position, CreatureMargin)
                            && CreatureRites.Steered(zdo, WeatherKind.Carrion))
                        || (WeatherState.Reaches(WeatherKind.Kindred, position)
                            && zdo.GetBool(ZDOVars.s_tamed)
                            && RiteSpeedup.KindOf(zdo.GetPrefab()) == WeatherKind.Kindred)
                        || (zdo.GetBool(ZDOVars.s_tamed) && RiteSpeedup.Owed(zdo, position));

                case Kind.Station:
                    // A station follows the rite RiteSpeedup.KindOf gives for its prefab, so it
                    // checks only that rite's area.
                    return WeatherState.Reaches(RiteSpeedup.KindOf(zdo.GetPrefab()), position)
                        || RiteSpeedup.Owed(zdo, position);

                case Kind.Nest:
                    return SpawnerSpur.Reaches(zdo.GetPrefab(), position);

                case Kind.Lure:
                    return WeatherState.Active(EffectSlot.Daylight) != WeatherKind.None
                        || WeatherState.Reaches(WeatherKind.PrimalHearth, position);

                case Kind.Lured:
                    return WeatherState.Active(EffectSlot.Daylight) != WeatherKind.None
                        || WeatherState.Reaches(WeatherKind.PrimalHearth, position, LuredMargin);
            }

            return false;
        }

        /// <summary>
        /// Works on whatever zdoMan.m_tempNearObjects holds at call time; referencePosition is both
        /// the zone anchor and the centre of the reach check.
        /// </summary>
        internal static void AfterServerRelease(ZDOMan zdoMan, Vector3 referencePosition, long uid)
        {
            var weatherActive = WeatherState.Active(EffectSlot.Weather) != WeatherKind.None;
            // Cheapest test first: AnyRite is a few lookups, Prefabs may scan every prefab once,
            // and IsModdedOnServer may rebuild the peer set.
            if (!AnyRite(weatherActive) || !Prefabs() || !IsModdedOnServer(uid))
            {
                return;
            }

            var zone = ZoneSystem.GetZone(referencePosition);
            // Read once so every object in this pass is judged against the same biome setting.
            var biomes = PluginConfig.AffectedBiomes.Value;

            foreach (var zdo in zdoMan.m_tempNearObjects)
            {
                if (!_prefabs.ContainsKey(zdo.GetPrefab()))
                {
                    continue;
                }

                var owner = zdo.GetOwner();
                // Unowned objects, those this player already owns and those held by another modded
                // peer are skipped, so ownership is only taken from unmodded owners.
                if (owner == 0 || owner == uid || IsModdedOnServer(owner))
                {
                    continue;
                }

                var position = zdo.GetPosition();
                // Objects outside the active area around the reference zone are left with their
                // owner.
                if (!ZNetScene.InActiveArea(position, zone))
                {
                    continue;
                }

                // Weather counts for this object only if the weather slot is active and its biome
                // is included in AffectedBiomes.
                var weatherHere = weatherActive && biomes.Includes((int)WorldGenerator.instance.GetBiome(position));
                if (!Wanted(zdo, position, weatherHere, out var reach))
                {
                    continue;
                }

                // Squared distances avoid a square root; with reach 48, a fire 50 away gives 2500
                // > 2304 and stays with its owner.
                if ((position - referencePosition).sqrMagnitude > reach * reach)
                {
                    continue;
                }

                zdo.SetOwner(uid);
            }
        }

        /// <summary>
        /// Rebuilds the set on the first call in each frame and answers from it after that, so one
        /// pass over many objects scans the peer list once.
        /// </summary>
        private static bool IsModdedOnServer(long uid)
        {
            if (_serverModdedFrame != Time.frameCount)
            {
                _serverModdedFrame = Time.frameCount;
                ServerModded.Clear();

                // On a listen server the host runs this code itself, so its own session ID counts
                // as modded; a dedicated server adds no local id.
                if (!ZNet.instance.IsDedicated())
                {
                    ServerModded.Add(ZDOMan.GetSessionID());
                }

                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // Only peers whose RPC is in ValidatedPeers count as modded.
                    if (RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
                    {
                        ServerModded.Add(peer.m_uid);
                    }
                }
            }

            return ServerModded.Contains(uid);
        }

        /// <summary>
        /// Builds the classification table once; while ZNetScene or ZoneSystem is missing it
        /// returns false without caching, so a later call can retry.
        /// </summary>
        private static bool Prefabs()
        {
            if (_prefabs != null)
            {
                return true;
            }

            if (!ZNetScene.instance || !ZoneSystem.instance)
            {
                return false;
            }

            _prefabs = new Dictionary<int, Kind>();

            if (ZoneSystem.instance.m_zoneCtrlPrefab)
            {
                // The zone control prefab is tagged as a Spawner before the scan of m_prefabs.
                _prefabs[ZoneSystem.instance.m_zoneCtrlPrefab.name.GetStableHashCode()] = Kind.Spawner;
            }

            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab)
                {
                    continue;
                }

                var hash = prefab.name.GetStableHashCode();
                var fireplace = prefab.GetComponent<Fireplace>();
                var character = prefab.GetComponent<Character>();

                // The first matching test wins, so the order of these branches decides the kind of
                // a prefab that fits several.
                if (prefab.GetComponent<CreatureSpawner>())
                {
                    _prefabs[hash] = Kind.Spawner;
                }
                else if (prefab.GetComponentInChildren<SpawnArea>(true))
                {
                    _prefabs[hash] = Kind.Nest;
                }
                else if (prefab.GetComponentInChildren<WispSpawner>(true))
                {
                    _prefabs[hash] = Kind.Lure;
                }
                else if (prefab.GetComponent<LuredWisp>())
                {
                    _prefabs[hash] = Kind.Lured;
                }
                else if (prefab.GetComponent<Fire>() || fireplace && fireplace.m_canTurnOff)
                {
                    _prefabs[hash] = Kind.Fire;
                }
                else if (VerdantGrowth.IsGrowing(hash))
                {
                    _prefabs[hash] = Kind.Growing;
                }
                else if (prefab.GetComponent<BaseAI>() && character && !character.IsBoss() && !character.IsPlayer())
                {
                    _prefabs[hash] = Kind.Creature;
                }
                else if (RiteSpeedup.KindOf(hash) != WeatherKind.None)
                {
                    _prefabs[hash] = Kind.Station;
                }
            }

            Plugin.ModLogger.LogDebug($"Rite-sensitive prefabs: {_prefabs.Count}.");

            return true;
        }
    }
}
