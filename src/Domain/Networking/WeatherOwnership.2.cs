using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain.Networking;

/// <summary>Hands the server's copies of rite-affected objects to the modded player they are released to, so the player who runs
/// the rites also owns what they change.
/// <para>
/// This runs after the server has released objects around a peer. It changes only objects that a rite affects and that are owned
/// by someone without the mod.
/// </para></summary>
internal static class WeatherOwnership
{
    /// <summary>
    /// Claims reach this far from the player for most kinds; fires are claimed only within the
    /// shorter range below.
    /// </summary>
    private const float ZoneRange = 96f;
    private const float FireRange = 48f;
    /// <summary>
    /// Extra distance added to a rite's radius when checking whether a creature is in reach, so one
    /// standing just outside the edge is still claimed.
    /// </summary>
    private const float CreatureMargin = 20f;
    private const float LuredMargin = 30f;

    /// <summary>The rite-sensitive prefabs by their hash. This is built once, as soon as the scene and the zone system exist.</summary>
    private static Dictionary<int, Kind> _prefabs;

    /// <summary>
    /// Uids of the peers that run the mod, rebuilt lazily and tied to the frame in which it was
    /// built.
    /// </summary>
    private static readonly HashSet<long> ServerModded = [];
    /// <summary>
    /// -1 never matches Time.frameCount, so the first lookup after a clear always rebuilds the set.
    /// </summary>
    private static int _serverModdedFrame = -1;

    /// <summary>Forgets which peers run the mod, so they are asked about again.</summary>
    internal static void ClearSession()
    {
        ServerModded.Clear();
        _serverModdedFrame = -1;
    }

    /// <summary>
    /// A cheap early exit: when no rite is running and no history is held, nothing needs claiming
    /// and the prefab table is not even built.
    /// </summary>
    private static bool AnyRite(bool weather) =>
        weather || WeatherState.Active(EffectSlot.Daylight) is not WeatherKind.None || WeatherState.IsActive(WeatherKind.Verdant)
        || WeatherState.IsActive(WeatherKind.Packward) || WeatherState.IsActive(WeatherKind.Carrion) || WeatherState.IsActive(WeatherKind.VatBoil)
        || WeatherState.IsActive(WeatherKind.PitchBellows) || WeatherState.IsActive(WeatherKind.Kindred) || WeatherState.IsActive(WeatherKind.HarrowSpur)
        || WeatherState.IsActive(WeatherKind.SentrySight) || WeatherState.IsActive(WeatherKind.TaprootSurge) || WeatherState.IsActive(WeatherKind.MantleAnchor)
        || WeatherState.IsActive(WeatherKind.PrimalHearth) || RiteHistory.Any;

    /// <summary>Whether a rite currently affects this object, and how far from the player the claim reaches.</summary>
    private static bool Wanted(ZDO zdo, Vector3 position, bool weatherHere, out float reach)
    {
        // Every kind starts at the zone range; only fires shrink it, since they are set before the
        // switch decides whether the object is wanted at all.
        reach = ZoneRange;
        // A prefab missing from the table falls through to Kind.None and is never wanted.
        Kind kind = _prefabs.TryGetValue(zdo.GetPrefab(), out Kind known) ? known : Kind.None;

        if (kind is Kind.Fire)
        {
            reach = FireRange;
        }

        // Spawners and lures stay wanted while the daylight effect has not ended, wherever they
        // are; the other kinds depend on a rite reaching this position.
        return kind switch
        {
            Kind.Spawner        => weatherHere || WeatherState.Active(EffectSlot.Daylight) is not WeatherKind.None,
            Kind.Fire           => weatherHere,
            Kind.Growing        => WeatherState.Reaches(WeatherKind.Verdant, position) || RiteSpeedup.Owed(zdo, position),
            Kind.Creature       => (WeatherState.Reaches(WeatherKind.Packward, position, CreatureMargin) && CreatureRites.Steered(zdo, WeatherKind.Packward))
                                   || (WeatherState.Reaches(WeatherKind.Carrion, position, CreatureMargin) && CreatureRites.Steered(zdo, WeatherKind.Carrion))
                                   || (WeatherState.Reaches(WeatherKind.Kindred, position) && zdo.GetBool(ZDOVars.s_tamed, false) && RiteSpeedup.KindOf(zdo.GetPrefab()) is WeatherKind.Kindred)
                                   || (zdo.GetBool(ZDOVars.s_tamed, false) && RiteSpeedup.Owed(zdo, position)),
            Kind.Station        => WeatherState.Reaches(RiteSpeedup.KindOf(zdo.GetPrefab()), position) || RiteSpeedup.Owed(zdo, position),
            Kind.Nest           => SpawnerSpur.Reaches(zdo.GetPrefab(), position),
            Kind.Lure           => WeatherState.Active(EffectSlot.Daylight) is not WeatherKind.None || WeatherState.Reaches(WeatherKind.PrimalHearth, position),
            Kind.Lured          => WeatherState.Active(EffectSlot.Daylight) is not WeatherKind.None || WeatherState.Reaches(WeatherKind.PrimalHearth, position, LuredMargin),
            _                   => false,
        };
    }

    /// <summary>Runs after the server has released the objects near a peer. Rite-affected objects nearby that are owned by a peer
    /// without the mod are given to this peer instead.</summary>
    internal static void AfterServerRelease(ZDOMan zdoMan, Vector3 referencePosition, long uid)
    {
        bool weather = WeatherState.Active(EffectSlot.Weather) is not WeatherKind.None;
        // The weather flag is worked out once here and passed on, so every object in this call
        // sees the same answer.
        if (!AnyRite(weather) || !Prefabs())
        {
            return;
        }

        // Only a peer that runs the mod can carry the rites on for the objects it owns.
        if (!IsModdedOnServer(uid))
        {
            return;
        }

        Vector2s zone = ZoneSystem.GetZone(referencePosition);
        WeatherBiomes biomes = PluginConfig.AffectedBiomes.Value;

        // m_tempNearObjects is the list the server has just filled while releasing objects around
        // this peer, which is why this must run after the release.
        foreach (ZDO zdo in zdoMan.m_tempNearObjects)
        {
            if (!_prefabs.ContainsKey(zdo.GetPrefab()))
            {
                continue;
            }

            long owner = zdo.GetOwner();

            // Unowned objects, the peer's own objects and those of other modded peers are left as they are.
            if (owner == 0 || owner == uid || IsModdedOnServer(owner))
            {
                continue;
            }

            Vector3 at = zdo.GetPosition();
            // Objects outside the active area around the peer's zone are not simulated by that
            // peer, so handing them over would gain nothing.
            if (!ZNetScene.InActiveArea(at, zone))
            {
                continue;
            }

            // Weather counts here only if it is running and this object's biome is one the config
            // includes.
            bool weatherHere = weather && biomes.Includes((int)WorldGenerator.instance.GetBiome(at));

            // Squared distances avoid a square root; with the zone range of 96 an object is kept
            // up to 9216 squared metres away.
            if (!Wanted(zdo, at, weatherHere, out float reach) || (at - referencePosition).sqrMagnitude > reach * reach)
            {
                continue;
            }

            zdo.SetOwner(uid);
        }
    }

    /// <summary>Whether a peer runs the mod: the host itself on a world that is not dedicated, and every peer that passed the
    /// version check. The set is rebuilt at most once per frame.</summary>
    private static bool IsModdedOnServer(long uid)
    {
        // Many objects are checked per call and several calls can happen per frame; rebuilding
        // only on a new frame keeps the peer scan to once per frame.
        if (_serverModdedFrame != Time.frameCount)
        {
            _serverModdedFrame = Time.frameCount;
            ServerModded.Clear();

            // On a listen server the host plays too and runs the mod, so its own session id counts
            // as modded.
            if (!ZNet.instance.IsDedicated())
            {
                ServerModded.Add(ZDOMan.GetSessionID());
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (Common.Networking.RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
                {
                    ServerModded.Add(peer.m_uid);
                }
            }
        }

        return ServerModded.Contains(uid);
    }

    /// <summary>Sorts every prefab into the kind of rite that affects it. This runs once, as soon as the scene and the zone system
    /// exist, and returns false until then.</summary>
    private static bool Prefabs()
    {
        // Once built the table is kept for the session; ClearSession leaves it alone because
        // prefabs do not change between worlds.
        if (_prefabs is not null)
        {
            return true;
        }

        if (!ZNetScene.instance || !ZoneSystem.instance)
        {
            return false;
        }

        // Assigned before filling so that later calls return true even if the table ends up empty.
        _prefabs = [];

        // The zone control object drives spawning in a zone, so it is treated like a creature
        // spawner.
        if (ZoneSystem.instance.m_zoneCtrlPrefab)
        {
            _prefabs[ZoneSystem.instance.m_zoneCtrlPrefab.name.GetStableHashCode()] = Kind.Spawner;
        }

        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab)
            {
                continue;
            }

            int id = prefab.name.GetStableHashCode();
            Fireplace fireplace = prefab.GetComponent<Fireplace>();
            Character character = prefab.GetComponent<Character>();

            // The order of this chain decides the kind: a prefab matching several tests takes the
            // first, so a creature that is also a fire counts as a fire.
            if (prefab.GetComponent<CreatureSpawner>())
            {
                _prefabs[id] = Kind.Spawner;
            }
            else if (prefab.GetComponentInChildren<SpawnArea>(true))
            {
                _prefabs[id] = Kind.Nest;
            }
            else if (prefab.GetComponentInChildren<WispSpawner>(true))
            {
                _prefabs[id] = Kind.Lure;
            }
            else if (prefab.GetComponent<LuredWisp>())
            {
                _prefabs[id] = Kind.Lured;
            }
            else if (prefab.GetComponent<Fire>() || (fireplace && fireplace.m_canTurnOff))
            {
                _prefabs[id] = Kind.Fire;
            }
            else if (VerdantGrowth.IsGrowing(id))
            {
                _prefabs[id] = Kind.Growing;
            }
            else if (prefab.GetComponent<BaseAI>() && character && !character.IsBoss() && !character.IsPlayer())
            {
                _prefabs[id] = Kind.Creature;
            }
            else if (RiteSpeedup.KindOf(id) is not WeatherKind.None)
            {
                _prefabs[id] = Kind.Station;
            }
        }

        Plugin.ModLogger.LogDebug($"Rite-sensitive prefabs: {_prefabs.Count}.");
        return true;
    }

    /// <summary>The kind of rite-sensitive object a prefab is.</summary>
    private enum Kind
    {
        None,
        Spawner,
        Fire,
        Growing,
        Creature,
        Station,
        Nest,
        Lure,
        Lured,
    }
}
