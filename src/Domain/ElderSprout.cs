/*
 * Drives the Elder-Sprout rite on both sides of the network. Update runs the server loop on the
 * server and the mote display on any non-dedicated peer, so a listen host does both. The server
 * rescans for stumps every ScanInterval seconds, or at once when the rite's center shifts, queues
 * new ones in Waiting and sprouts at most one per SproutInterval. Each sprout broadcasts
 * TempestRite_ElderSproutPuff, destroys the stump ZDO and creates a sapling ZDO in its place. The
 * Saplings map serves both the server and client paths and is rebuilt only when ZNetScene.instance
 * changes.
 */
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>Elder-Sprout Rite: while the rite is active, the server turns stumps inside its reach back into saplings, one per second, and every client
/// near a sprout sees a puff; clients also see occasional motes over stumps still waiting to sprout. The stump-to-sapling map is built once per
/// ZNetScene instance from each sapling's grown prefabs, and all state is cleared on leaving a world.</summary>
internal static class ElderSprout
{
    private const string Feature = "Elder-Sprout Rite";
    private const float SproutInterval = 1f;
    private const float ScanInterval = 10f;
    /// <summary>Valid candidates compared per sprout; a candidate that is gone or no longer sproutable is dropped for good.</summary>
    private const int PickTries = 3;
    private const float PuffRange = 150f;
    private const float MotesRange = 60f;
    private const float MotesEvery = 3f;
    private const float MotesScale = 0.5f;

    /// <summary>
    /// Scene the Saplings map was last built for; null makes the next BuildSaplings call rebuild
    /// it.
    /// </summary>
    private static ZNetScene _builtFor;
    private static float _nextScan;
    private static float _nextSprout;
    /// <summary>
    /// Center of the last scan; null means no scan since the last reset, and SproutOnServer checks
    /// it so it resets only once after the rite ends.
    /// </summary>
    private static Vector3? _scannedAt;
    /// <summary>
    /// While null, Pick scores every candidate 0 and so keeps its first valid pick.
    /// </summary>
    private static Vector3? _lastSprouted;
    private static readonly Dictionary<int, GameObject> Saplings = new Dictionary<int, GameObject>();
    private static readonly List<ZDO> Found = new List<ZDO>();
    /// <summary>
    /// Candidate stump ids, in no order because Drop swaps the last entry into a removed slot.
    /// WaitingSet mirrors this list so a rescan never queues an id twice, so the two must always
    /// change together.
    /// </summary>
    private static readonly List<ZDOID> Waiting = new List<ZDOID>();
    private static readonly HashSet<ZDOID> WaitingSet = new HashSet<ZDOID>();
    private static readonly List<Vector3> Near = new List<Vector3>();
    private static float _nextMotes;

    internal static void Register(ZRoutedRpc rpc)
    {
        // The argument types must match the position and stump hash that Sprout sends.
        rpc.Register<Vector3, int>("TempestRite_ElderSproutPuff", RPC_Puff);
    }

    internal static void ClearSession()
    {
        ResetServer();
        _nextMotes = 0f;
        Near.Clear();
        Saplings.Clear();
        // Nulling this makes the next world rebuild Saplings from its own scene.
        _builtFor = null;
    }

    private static void ResetServer()
    {
        Found.Clear();
        Waiting.Clear();
        WaitingSet.Clear();
        _nextScan = 0f;
        _nextSprout = 0f;
        _scannedAt = null;
        _lastSprouted = null;
    }

    internal static void Update()
    {
        // Every stage needs the network, the scene and the ZDO manager, so nothing runs until all
        // of them exist.
        if (PatchGuard.IsDisabled(Feature) || !ZNet.instance || !ZNetScene.instance || ZDOMan.instance == null)
        {
            return;
        }

        try
        {
            if (ZNet.instance.IsServer())
            {
                SproutOnServer();
            }

            if (!ZNet.instance.IsDedicated())
            {
                ShowWaiting();
            }
        }
        catch (System.Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    private static void SproutOnServer()
    {
        if (!WeatherState.IsActive(WeatherKind.ElderSprout))
        {
            // Resets only on the first inactive frame after a scan, not on every frame.
            if (_scannedAt != null)
            {
                ResetServer();
            }

            return;
        }

        Vector3 center = WeatherState.Position(WeatherKind.ElderSprout);
        // A move of more than 1 m forces a rescan this frame; for example, a 3 m shift sets
        // _nextScan to 0. Stumps already queued stay, and Pick drops them once they are out of
        // reach.
        if (_scannedAt == null || Utils.DistanceXZ(_scannedAt.Value, center) > 1f)
        {
            _nextScan = 0f;
        }

        if (Time.time >= _nextScan)
        {
            Scan(center);
        }

        if (Time.time < _nextSprout)
        {
            return;
        }

        // The timer advances even when nothing is picked, so an empty queue is polled once a
        // second.
        _nextSprout = Time.time + SproutInterval;
        ZDO stump = Pick();
        if (stump != null)
        {
            Sprout(stump);
        }
    }

    private static void Scan(Vector3 center)
    {
        // This is set before the early return, so a scene with no saplings is retried every
        // ScanInterval rather than every frame.
        _nextScan = Time.time + ScanInterval;
        bool logged = _scannedAt == null;
        _scannedAt = center;
        BuildSaplings();
        if (Saplings.Count == 0)
        {
            return;
        }

        Found.Clear();
        IncursionArena.FindAround(center, PluginConfig.Radius(WeatherKind.ElderSprout), Found);
        foreach (ZDO stump in Found)
        {
            // WaitingSet.Add returns false for ids already queued, so repeated scans add only new
            // stumps.
            if (Sproutable(stump) && WaitingSet.Add(stump.m_uid))
            {
                Waiting.Add(stump.m_uid);
            }
        }

        // The buffer is emptied again so it holds no ZDO references between scans.
        Found.Clear();
        if (logged)
        {
            Plugin.ModLogger.LogInfo($"{Feature}: {Waiting.Count} stumps to sprout around ({center.x:0}, {center.z:0}).");
        }
    }

    /// <summary>Up to three valid random picks, keeping the one farthest from the last sprout so sprouts scatter; a pick failing the check is dropped for good.</summary>
    private static ZDO Pick()
    {
        ZDO best = null;
        int bestIndex = -1;
        float bestDist = -1f;
        int attempts = 0;
        // Only valid candidates count toward PickTries. Invalid ones are dropped without using a
        // try, so the loop ends after three comparisons or when the queue empties.
        while (attempts < PickTries && Waiting.Count > 0)
        {
            int index = Random.Range(0, Waiting.Count);
            ZDO zdo = ZDOMan.instance.GetZDO(Waiting[index]);
            if (zdo == null || !Sproutable(zdo))
            {
                Drop(index);
                // Drop moved the last entry into index, and if that entry was the best so far,
                // bestIndex follows it. Example: Waiting holds 5 with the best at 4; index 1 is
                // dropped, Count becomes 4, which equals bestIndex, so bestIndex becomes 1.
                if (bestIndex == Waiting.Count)
                {
                    bestIndex = index;
                }

                continue;
            }

            attempts++;
            // With no previous sprout every distance is 0, which beats the starting -1 only once.
            float dist = _lastSprouted.HasValue ? Utils.DistanceXZ(zdo.GetPosition(), _lastSprouted.Value) : 0f;
            if (dist > bestDist)
            {
                best = zdo;
                bestIndex = index;
                bestDist = dist;
            }
        }

        if (bestIndex >= 0)
        {
            // The chosen stump leaves the queue before it is sprouted.
            Drop(bestIndex);
        }

        return best;
    }

    /// <summary>Still valid, still a known stump, still inside the rite's reach.</summary>
    private static bool Sproutable(ZDO zdo)
    {
        return zdo.IsValid() && Saplings.ContainsKey(zdo.GetPrefab())
            && WeatherState.Reaches(WeatherKind.ElderSprout, zdo.GetPosition());
    }

    private static void Drop(int index)
    {
        ZDOID id = Waiting[index];
        int last = Waiting.Count - 1;
        Waiting[index] = Waiting[last];
        Waiting.RemoveAt(last);
        WaitingSet.Remove(id);
    }

    private static void Sprout(ZDO stump)
    {
        GameObject sapling = Saplings[stump.GetPrefab()];
        Vector3 at = stump.GetPosition();
        int stumpHash = stump.GetPrefab();
        // The position and prefab hash are read before the ZDO is destroyed, because clients look
        // up both effects from the hash.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_ElderSproutPuff", at, stumpHash);
        // The server claims the stump ZDO's ownership before destroying it.
        stump.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(stump);
        Plant(sapling, at);
        _lastSprouted = at;
    }

    /// <summary>Creates a fresh sapling ZDO at the stump's spot with the prefab's network flags, a random yaw and the current plant time, left unowned so a nearby peer picks it up and grows it.</summary>
    private static void Plant(GameObject sapling, Vector3 at)
    {
        ZNetView nview = sapling.GetComponent<ZNetView>();
        int hash = StringExtensionMethods.GetStableHashCode(sapling.name);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
        zdo.Persistent = nview.m_persistent;
        zdo.Type = nview.m_type;
        zdo.Distant = nview.m_distant;
        zdo.SetPrefab(hash);
        zdo.SetRotation(Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        zdo.SetOwner(0L);
    }

    private static void BuildSaplings()
    {
        if (_builtFor == ZNetScene.instance)
        {
            return;
        }

        _builtFor = ZNetScene.instance;
        Saplings.Clear();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab)
            {
                continue;
            }

            Plant plant = prefab.GetComponent<Plant>();
            if (plant == null || !prefab.GetComponent<ZNetView>())
            {
                continue;
            }

            foreach (GameObject grown in plant.m_grownPrefabs)
            {
                if (!grown)
                {
                    continue;
                }

                TreeBase tree = grown.GetComponent<TreeBase>();
                if (tree == null || !tree.m_stubPrefab)
                {
                    continue;
                }

                int stumpHash = StringExtensionMethods.GetStableHashCode(tree.m_stubPrefab.name);
                // several saplings can share a stump; the first one found keeps it.
                if (!Saplings.ContainsKey(stumpHash))
                {
                    Saplings[stumpHash] = prefab;
                }
            }
        }
    }

    /// <summary>Client-side puff from the server: the stump's destroyed effect and the sapling's place effect, plus the rite burst when domain effects are shown.</summary>
    private static void RPC_Puff(long sender, Vector3 at, int stumpHash)
    {
        // Only puffs sent by the server peer are shown, and a dedicated server draws nothing.
        if (!ZNet.instance || ZNet.instance.IsDedicated() || sender != ZRoutedRpc.instance.GetServerPeerID())
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (!player || Utils.DistanceXZ(player.transform.position, at) > PuffRange || !ZNetScene.instance)
        {
            return;
        }

        // A pure client never runs Scan, so it builds the map here when first needed.
        BuildSaplings();
        GameObject stumpPrefab = ZNetScene.instance.GetPrefab(stumpHash);
        if (stumpPrefab && stumpPrefab.GetComponent<Destructible>() is Destructible stump)
        {
            stump.m_destroyedEffect.Create(at, Quaternion.identity);
        }

        if (Saplings.TryGetValue(stumpHash, out GameObject sapling) && sapling.GetComponent<Piece>() is Piece mushroom)
        {
            mushroom.m_placeEffect.Create(at, Quaternion.identity);
        }

        if (PluginConfig.ShowDomainEffects.IsOn())
        {
            DomainVisuals.Burst(WeatherKind.ElderSprout, at + Vector3.up * 0.6f, DomainVisuals.RiteColor(WeatherKind.ElderSprout), 1f, fanOut: true);
        }
    }

    private static void ShowWaiting()
    {
        // _nextMotes only advances past this check, so motes resume as soon as effects are
        // switched on.
        if (Time.time < _nextMotes || !PluginConfig.ShowDomainEffects.IsOn() || !WeatherState.IsActive(WeatherKind.ElderSprout))
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }

        _nextMotes = Time.time + MotesEvery;
        BuildSaplings();
        Vector3 listener = player.transform.position;
        Near.Clear();
        // Only ZDOs with a live instance in the local scene are checked, so motes appear only over
        // loaded stumps.
        foreach (KeyValuePair<ZDO, ZNetView> instance in ZNetScene.instance.m_instances)
        {
            ZDO zdo = instance.Key;
            if (Saplings.ContainsKey(zdo.GetPrefab()))
            {
                Vector3 at = zdo.GetPosition();
                if (Utils.DistanceXZ(at, listener) <= MotesRange && WeatherState.Reaches(WeatherKind.ElderSprout, at))
                {
                    Near.Add(at);
                }
            }
        }

        if (Near.Count == 0)
        {
            return;
        }

        // One random nearby stump gets a half-scale burst every MotesEvery seconds.
        Vector3 chosen = Near[Random.Range(0, Near.Count)];
        Near.Clear();
        DomainVisuals.Burst(WeatherKind.ElderSprout, chosen + Vector3.up * 0.4f, DomainVisuals.RiteColor(WeatherKind.ElderSprout), MotesScale);
    }
}
