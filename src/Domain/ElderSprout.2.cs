using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>The Elder-Sprout Rite: cut stumps around the shrine start growing. The
    /// server picks a stump in range now and then and trades it for its sapling;
    /// whatever that sapling grows into, the regular tree growth picks up. No new
    /// wood is "created" — a stump was already there — so nothing comes out of thin
    /// air, it just comes back sooner.
    /// It only happens inside the rite, and it is the point of the ritual.
    ///
    /// Choosing a stump rather than rolling over the whole block list is what makes
    /// the pace a setting instead of a consequence: at most one swap a second
    /// whatever the forest holds. The block scan only decides which stumps are near
    /// the shrine.</summary>
    internal static class ElderSprout
    {
        /// <summary>
        /// Shared name for the disable check and failure report, so one failing feature switches
        /// off alone.
        /// </summary>
        private const string Feature = "Elder-Sprout Rite";
        /// <summary>
        /// Seconds between swaps, so at most one stump turns a second however many are in range.
        /// </summary>
        private const float SproutInterval = 1f;
        /// <summary>
        /// Seconds between rescans while the centre stays put; a centre move brings the scan
        /// forward anyway.
        /// </summary>
        private const float ScanInterval = 10f;

        /// <summary>Stumps sampled per pick, of which the one farthest from the last
        /// swap is taken.</summary>
        private const int PickTries = 3;
        /// <summary>
        /// Peers farther than this from a swap skip its puff, so distant clients spawn no effects.
        /// </summary>
        private const float PuffRange = 150f;
        private const float MotesRange = 60f;
        /// <summary>
        /// Seconds between motes on the local client; each round marks one stump, never all of
        /// them.
        /// </summary>
        private const float MotesEvery = 3f;
        private const float MotesScale = 0.5f;

        /// <summary>Stump prefab hash to the sapling prefab it grows back as, built once
        /// per scene from the Plant prefabs.</summary>
        private static readonly Dictionary<int, GameObject> Saplings = new Dictionary<int, GameObject>();
        /// <summary>
        /// Scratch list reused per scan and cleared after it, so a scan holds no ZDOs past its own
        /// pass.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>Stumps chosen as candidates, in the order they were found. Held as
        /// IDs rather than proxies because a stump may have been destroyed since, and
        /// its entry is then dropped when picked.</summary>
        private static readonly List<ZDOID> Waiting = new List<ZDOID>();
        /// <summary>
        /// Mirror of Waiting for constant-time duplicate checks; every add or drop has to touch
        /// both.
        /// </summary>
        private static readonly HashSet<ZDOID> WaitingSet = new HashSet<ZDOID>();
        private static readonly List<Vector3> Near = new List<Vector3>();
        private static ZNetScene _builtFor;
        private static float _nextScan;
        private static float _nextSprout;
        /// <summary>
        /// Null means no scan since the last reset; SproutOnServer keys its reset and the first
        /// scan off this.
        /// </summary>
        private static Vector3? _scannedAt;
        /// <summary>
        /// Null until the first swap, and every candidate then scores 0, so the first sampled stump
        /// is taken.
        /// </summary>
        private static Vector3? _lastSprouted;
        private static float _nextMotes;

        internal static void Register(ZRoutedRpc rpc)
        {
            // Arguments are the swap position and the stump's prefab hash; RPC_Puff drops calls
            // that do not come from the server.
            rpc.Register<Vector3, int>("TempestRite_ElderSproutPuff", RPC_Puff);
        }

        /// <summary>Logout. Everything here is a prefab hash or a ZDO reference, so
        /// none of it survives the scene going away — and the server half has to go
        /// too because its scanned centre might be a different zone next login,
        /// where "has it moved far enough to rescan" would change the answer.</summary>
        internal static void ClearSession()
        {
            ResetServer();
            _nextMotes = 0f;
            Near.Clear();
            Saplings.Clear();
            _builtFor = null;
        }

        /// <summary>Forgetting the centre re-enters the scan's first pass, which
        /// rebuilds the candidate list around wherever the shrine is next spawned,
        /// rather than carrying stumps found around the old one.</summary>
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

        /// <summary>Host only. The stump scan and the swap happen once, on the host.
        /// A client only shows the puff and the motes.</summary>
        internal static void Update()
        {
            // Every later step touches these singletons, so all of them must exist before anything
            // runs.
            if (PatchGuard.IsDisabled(Feature)
                || !ZNet.instance || !ZNetScene.instance || ZDOMan.instance == null)
            {
                return;
            }

            try
            {
                if (ZNet.instance.IsServer())
                {
                    SproutOnServer();
                }

                // A listen host is both server and player, so it runs both halves in the same
                // frame.
                if (!ZNet.instance.IsDedicated())
                {
                    ShowWaiting();
                }
            }
            catch (Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
            }
        }

        private static void SproutOnServer()
        {
            if (!WeatherState.IsActive(WeatherKind.ElderSprout))
            {
                // Reset once when the rite ends, not every frame, and the next start rescans from
                // nothing.
                if (_scannedAt != null)
                {
                    ResetServer();
                }

                return;
            }

            Vector3 center = WeatherState.Position(WeatherKind.ElderSprout);

            // A scan per tick would be pointless: chosen stumps stay in the list,
            // and a destroyed one is dropped when picked. What needs watching is the
            // centre moving, or no scan yet, in which case a scan comes forward in
            // time instead.
            if (_scannedAt is not { } last || Utils.DistanceXZ(last, center) > 1f)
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

            // Moved past even when nothing could be picked, so an out-of-season
            // forest is checked the once per interval rather than every frame.
            _nextSprout = Time.time + SproutInterval;

            ZDO stump = Pick();
            if (stump != null)
            {
                Sprout(stump);
            }
        }

        private static void Scan(Vector3 center)
        {
            _nextScan = Time.time + ScanInterval;

            // Read before _scannedAt is overwritten; only the first scan logs the count.
            bool first = _scannedAt == null;
            _scannedAt = center;

            BuildSaplings();
            // No stump maps to a sapling, so no ZDO could pass Sproutable and the area query is
            // skipped.
            if (Saplings.Count == 0)
            {
                return;
            }

            Found.Clear();
            IncursionArena.FindAround(center, PluginConfig.Radius(WeatherKind.ElderSprout), Found);

            foreach (ZDO zdo in Found)
            {
                // WaitingSet.Add fails on an ID already queued, so rescans add only stumps not yet
                // in the list.
                if (Sproutable(zdo) && WaitingSet.Add(zdo.m_uid))
                {
                    Waiting.Add(zdo.m_uid);
                }
            }

            Found.Clear();

            if (first)
            {
                Plugin.ModLogger.LogInfo(
                    $"{Feature}: {Waiting.Count} stumps to sprout around ({center.x:0}, {center.z:0}).");
            }
        }

        /// <summary>A few sampled stumps, keeping the one farthest from the last swap.
        /// Taking stumps in list order would put each swap beside the one before, one
        /// after another — a rite that visibly starts at one tree and works outward
        /// from it.</summary>
        private static ZDO Pick()
        {
            ZDO chosen = null;
            int chosenSlot = -1;
            float bestFrom = -1f;
            int picks = 0;

            // Invalid entries are dropped without counting, so a list full of stale IDs empties
            // rather than spins; up to three live stumps are compared.
            while (picks < PickTries && Waiting.Count > 0)
            {
                int slot = UnityEngine.Random.Range(0, Waiting.Count);
                ZDO zdo = ZDOMan.instance.GetZDO(Waiting[slot]);
                if (zdo == null || !Sproutable(zdo))
                {
                    Drop(slot);

                    // The last entry has just moved into the dropped slot; if that was
                    // the chosen one, it is now found there.
                    if (chosenSlot == Waiting.Count)
                    {
                        chosenSlot = slot;
                    }

                    continue;
                }

                picks++;

                // Without a previous swap every distance is 0 and the strict greater-than keeps
                // the first live stump.
                float from = _lastSprouted is { } lastAt
                    ? Utils.DistanceXZ(zdo.GetPosition(), lastAt)
                    : 0f;
                if (from > bestFrom)
                {
                    chosen = zdo;
                    chosenSlot = slot;
                    bestFrom = from;
                }
            }

            // The winner leaves the list here, so the same stump cannot be picked twice.
            if (chosenSlot >= 0)
            {
                Drop(chosenSlot);
            }

            return chosen;
        }

        private static bool Sproutable(ZDO zdo)
        {
            // Checked again at pick time because the stump may have been cut, replaced, or left
            // the rite's reach since the scan.
            return zdo.IsValid()
                && Saplings.ContainsKey(zdo.GetPrefab())
                && WeatherState.Reaches(WeatherKind.ElderSprout, zdo.GetPosition());
        }

        /// <summary>Order of the list does not matter, so the last entry fills the
        /// hole the dropped one leaves.</summary>
        private static void Drop(int index)
        {
            ZDOID uid = Waiting[index];
            int last = Waiting.Count - 1;
            // Swap-remove: O(1) at the price of order, and it moves the last entry into this
            // index, which Pick relies on.
            Waiting[index] = Waiting[last];
            Waiting.RemoveAt(last);
            WaitingSet.Remove(uid);
        }

        private static void Sprout(ZDO stump)
        {
            GameObject sapling = Saplings[stump.GetPrefab()];
            Vector3 at = stump.GetPosition();

            int stumpHash = stump.GetPrefab();
            // Sent before the stump is destroyed, while its position and prefab can still be read.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody, "TempestRite_ElderSproutPuff", at, stumpHash);

            // Taken over by the host before it is destroyed, then the sapling goes in
            // where the stump stood.
            stump.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(stump);
            Plant(sapling, at);

            _lastSprouted = at;
        }

        /// <summary>Builds the sapling's ZDO by hand rather than instantiating the
        /// prefab, so nothing has to be loaded where it is planted.
        /// Ownership is left open because only the host runs it.</summary>
        private static void Plant(GameObject sapling, Vector3 at)
        {
            ZNetView view = sapling.GetComponent<ZNetView>();
            // The prefab name's stable hash is the prefab ID every peer resolves in the same way.
            int hash = sapling.name.GetStableHashCode();

            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // Plant time is set to now, so growth counts from the swap and not from any earlier
            // time.
            zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);

            // Ownerless, so whoever comes near the sapling first takes it over and
            // runs its growth.
            zdo.SetOwner(0L);
        }

        /// <summary>The stump-to-sapling map, from the Plant prefabs in the scene.
        /// Built once per scene rather than per scan: a TreeBase names exactly one
        /// stump, the Plant that grows it names the sapling, and nothing changes mid
        /// session.</summary>
        private static void BuildSaplings()
        {
            // Reference check per ZNetScene instance: a new scene rebuilds, the same one returns
            // at once.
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
                // A Plant without a ZNetView cannot be spawned as a networked object, so Plant
                // would have nothing to read from it.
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

                    TreeBase log = grown.GetComponent<TreeBase>();
                    if (log == null || !log.m_stubPrefab)
                    {
                        continue;
                    }

                    // Keyed by hash to match ZDO.GetPrefab on the stumps found by the scan.
                    int stub = log.m_stubPrefab.name.GetStableHashCode();

                    // The first prefab claiming a stump wins.
                    if (!Saplings.ContainsKey(stub))
                    {
                        Saplings[stub] = prefab;
                    }
                }
            }
        }

        /// <param name="stumpHash">The stump that was swapped. Prefab hashes are the
        /// same on every peer, so the hash is sent rather than the name.</param>
        private static void RPC_Puff(long sender, Vector3 at, int stumpHash)
        {
            // Only the server may trigger this, and a dedicated server has no one to show it to.
            if (!ZNet.instance || ZNet.instance.IsDedicated()
                || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            Player local = Player.m_localPlayer;
            if (!local || Utils.DistanceXZ(local.transform.position, at) > PuffRange
                || !ZNetScene.instance)
            {
                return;
            }

            // The client builds its own map from local prefabs, as the server never sends it.
            BuildSaplings();

            // The stump's own effect, which is what a stump being cleared would do.
            GameObject stumpPrefab = ZNetScene.instance.GetPrefab(stumpHash);
            if (stumpPrefab)
            {
                Destructible destructible = stumpPrefab.GetComponent<Destructible>();
                if (destructible != null)
                {
                    destructible.m_destroyedEffect.Create(
                        at, Quaternion.identity, null, 1f, -1);
                }
            }

            // The sapling's own place effect, as for a player's own planting.
            if (Saplings.TryGetValue(stumpHash, out GameObject sapling))
            {
                Piece piece = sapling.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_placeEffect.Create(at, Quaternion.identity, null, 1f, -1);
                }
            }

            if (PluginConfig.ShowDomainEffects.IsOn())
            {
                DomainVisuals.Burst(
                    WeatherKind.ElderSprout, at + Vector3.up * 0.6f,
                    DomainVisuals.RiteColor(WeatherKind.ElderSprout), 1f);
            }
        }

        /// <summary>Marks, every few seconds, one of the stumps near the local player
        /// that the rite can still sprout. The stump map is built from local prefabs,
        /// so this needs nothing from the server: it reads which loaded ZDOs are stumps
        /// and whether the rite reaches them.</summary>
        private static void ShowWaiting()
        {
            // All three conditions are checked before the timer advances, so motes start at once
            // when the rite begins.
            if (Time.time < _nextMotes || !PluginConfig.ShowDomainEffects.IsOn()
                || !WeatherState.IsActive(WeatherKind.ElderSprout))
            {
                return;
            }

            Player local = Player.m_localPlayer;
            if (!local)
            {
                return;
            }

            _nextMotes = Time.time + MotesEvery;

            BuildSaplings();
            Vector3 at = local.transform.position;

            Near.Clear();
            // Only ZDOs with a loaded instance near this client are looked at, never the whole
            // world.
            foreach (KeyValuePair<ZDO, ZNetView> instance in ZNetScene.instance.m_instances)
            {
                ZDO zdo = instance.Key;
                if (!Saplings.ContainsKey(zdo.GetPrefab()))
                {
                    continue;
                }

                Vector3 position = zdo.GetPosition();
                if (Utils.DistanceXZ(position, at) <= MotesRange
                    && WeatherState.Reaches(WeatherKind.ElderSprout, position))
                {
                    Near.Add(position);
                }
            }

            if (Near.Count == 0)
            {
                return;
            }

            // One at a time rather than all of them, so a clearing full of stumps is
            // not dressed in motes. Random rather than cycled.
            Vector3 mote = Near[UnityEngine.Random.Range(0, Near.Count)];
            // Cleared straight away so the position list is not held between rounds.
            Near.Clear();

            DomainVisuals.Burst(
                WeatherKind.ElderSprout, mote + Vector3.up * 0.4f,
                DomainVisuals.RiteColor(WeatherKind.ElderSprout), MotesScale, false);
        }
    }
}
