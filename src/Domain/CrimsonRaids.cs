/*
 * Runs the Crimson Rite's raid loop on the server, once per frame through Update, for as long as
 * the Crimson weather is active. Begin opens a session at the weather's position and records the
 * obliterator there. Keep starts raids through RandEventSystem, with Pick and RaidCatchUp choosing
 * which one, and RPC_Kill counts the kills clients report inside the ring. CheckBroken ends the
 * session when the obliterator is gone or the ring stays empty. Stop then ends the raid and the
 * weather, works out the reward, tells every client and sweeps the arena. All state is static, so
 * ClearSession must run on a world change.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // The Crimson Rite keeps raiding for as long as the red moon burns. The game does the
    // raiding itself; this only decides, after each raid and a flat pause, whether the moon
    // is still there. When it isn't, nothing new is picked. While the moon is there and
    // nothing is running, the next raid the players are ready for is started at the
    // obliterator, caught up to their progress; kills count only inside the ring.
    internal static class CrimsonRaids
    {
        /// <summary>
        /// The name under which failures are reported to PatchGuard; once it is disabled, Update
        /// does nothing.
        /// </summary>
        private const string Feature = "Crimson Rite raids";
        /// <summary>
        /// Hashed with GetStableHashCode and compared against ZDO prefab ids in FindObliterator.
        /// </summary>
        private const string ObliteratorPrefab = "incinerator";

        // How close a raid must be to the obliterator to count as one this Rite started.
        // Any other raid is elsewhere and stays the game's to finish.
        internal const float SamePlace = 2f;

        /// <summary>
        /// CheckBroken runs at most once per this many seconds.
        /// </summary>
        private const float CheckInterval = 1f;
        /// <summary>
        /// Seconds the ring may hold no living player before the session ends as Fallen.
        /// </summary>
        private const float FallenGrace = 5f;

        // A session this Rite resumed after a restart waits this long for someone to come back
        // before it is abandoned. Once somebody has been there, the ordinary grace applies.
        private const float ResumeGrace = 60f;

        // The server may not own the obliterator's zone at this instant, in which case the
        // RPC has nowhere to land. Retry instead of dropping the reward.
        private const float RewardRetry = 5f;
        /// <summary>
        /// With the 5-second retry this allows about two minutes, 24 × 5 s, for someone to load the
        /// obliterator's zone.
        /// </summary>
        private const int RewardTries = 24;

        /// <summary>
        /// ZDOID.None when no obliterator was found; CheckBroken then skips the destroyed test.
        /// </summary>
        private static ZDOID _obliterator = ZDOID.None;
        private static bool _running;
        /// <summary>
        /// Set from WeatherState.Position in Begin. Every distance test here measures against it on
        /// the XZ plane only.
        /// </summary>
        private static Vector3 _center;
        private static int _kills;
        /// <summary>
        /// Creatures already counted this session, so a repeated report adds no kill. Cleared in
        /// Begin and Stop.
        /// </summary>
        private static readonly HashSet<ZDOID> Counted = new HashSet<ZDOID>();
        /// <summary>
        /// The Time.time from which a new raid may start; 0 means at once.
        /// </summary>
        private static float _nextStart;
        private static float _nextCheck;
        /// <summary>
        /// -1 while the clock is not running, otherwise the time the ring was first seen empty.
        /// </summary>
        private static float _emptySince = -1f;
        /// <summary>
        /// Once true, a resumed session stops using the longer grace.
        /// </summary>
        private static bool _someoneInside;
        /// <summary>
        /// Set by Performed(Crimson) and consumed by the next Begin to tell a cast session from a
        /// resumed one.
        /// </summary>
        private static bool _performed;
        private static bool _resumed;
        /// <summary>
        /// Keeps the no-raid warning to one log line until a pick succeeds again.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Null until this session's first raid. It tells follow-up raids apart and is passed to
        /// Choose.
        /// </summary>
        private static string _lastRaid;
        /// <summary>
        /// Catch-up steps from RaidCatchUp.Steps for the current raid, sent to clients with every
        /// catch-up message.
        /// </summary>
        private static int _steps;

        // How often the players are told what they are being caught up to, so a changing
        // progress and a new raid are both seen.
        private static float _nextTell;
        private const float TellInterval = 10f;

        /// <summary>
        /// How many times each raid name has been started this session; Choose is given this count.
        /// </summary>
        private static readonly Dictionary<string, int> Given = new Dictionary<string, int>();
        /// <summary>
        /// A pending reward: _rewardAmount above zero means a delivery to _rewardAt is still
        /// outstanding.
        /// </summary>
        private static ZDOID _rewardAt = ZDOID.None;
        private static int _rewardAmount;
        private static int _rewardTries;
        private static float _nextReward;

        /// <summary>
        /// Only Survived, where the moon left by itself, pays a reward. Every other ending also
        /// ends the weather.
        /// </summary>
        internal enum Ending
        {
            Survived,
            Obliterator,
            Fallen,
            Ended
        }

        // Echo guard: true while this Rite is picking a raid itself, so the summon it causes
        // doesn't look like a player's.
        internal static bool Starting { get; private set; }

        internal static bool Active => WeatherState.IsActive(WeatherKind.Crimson);

        /// <summary>
        /// The RPC name must match the one clients use to report kills, or RPC_Kill is never
        /// reached.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZDOID, Vector3>("TempestRite_CrimsonKill", RPC_Kill);
        }

        // Forget the session. After a world change the ZDOIDs belong to the old world.
        internal static void ClearSession()
        {
            _running = false;
            _center = Vector3.zero;
            _obliterator = ZDOID.None;
            _kills = 0;
            Counted.Clear();
            _nextStart = 0f;
            _nextCheck = 0f;
            _emptySince = -1f;
            _someoneInside = false;
            _performed = false;
            _resumed = false;
            _warned = false;
            _lastRaid = null;
            Given.Clear();
            _steps = 0;
            _nextTell = 0f;
            _rewardAt = ZDOID.None;
            _rewardAmount = 0;
            _rewardTries = 0;
            Starting = false;
        }

        // Called when a rite is performed. Sanctuary ends any raid and the session; Crimson
        // asks for a raid at once.
        internal static void Performed(WeatherKind kind)
        {
            // Only the server acts, and only once the event system exists.
            if (!IsServer() || !RandEventSystem.instance)
            {
                return;
            }

            switch (kind)
            {
                case WeatherKind.Sanctuary:
                    // Sanctuary ends whichever raid is running, not only one this Rite started.
                    if (RandEventSystem.instance.m_randomEvent != null)
                    {
                        Plugin.ModLogger.LogInfo("Sanctuary Rite: ended the raid " + RandEventSystem.instance.m_randomEvent.m_name + ".");
                        RandEventSystem.instance.ResetRandomEvent();
                    }

                    if (_running)
                    {
                        Stop(Ending.Ended);
                    }
                    break;

                case WeatherKind.Crimson:
                    // A zero start time lets Keep start a raid on the next tick. _performed marks
                    // the coming Begin as a cast session rather than a resumed one.
                    _nextStart = 0f;
                    _performed = true;
                    break;
            }
        }

        internal static void Update()
        {
            // Stopped by a failure or by the console: let go of the event rather than run it.
            if (PatchGuard.IsDisabled(Feature) || !IsServer() || !RandEventSystem.instance)
            {
                return;
            }

            try
            {
                // Runs before the Active check, so a pending reward keeps retrying after the moon
                // has gone.
                GiveRewardLater();

                // Everything runs off the session's own state rather than an edge, so a
                // moon that has gone ends a session that is still running.
                if (!Active)
                {
                    if (_running)
                    {
                        Stop(Ending.Survived);
                    }
                    return;
                }

                // A moon that's already there at startup is handled like one that just
                // came up.
                if (!_running)
                {
                    Begin();
                }

                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + CheckInterval;
                    // True means Stop has already run, so Keep must not start a new raid on the
                    // same tick.
                    if (CheckBroken())
                    {
                        return;
                    }
                }

                Keep(RandEventSystem.instance);
            }
            catch (Exception ex)
            {
                // Exceptions go to PatchGuard instead of escaping the frame update.
                PatchGuard.Fail(Feature, ex);
            }
        }

        private static void Begin()
        {
            _running = true;
            _kills = 0;
            Counted.Clear();
            _emptySince = -1f;
            _someoneInside = false;

            // A session that wasn't started by a cast on this server is a resumed one.
            _resumed = !_performed;
            _performed = false;
            _warned = false;
            _lastRaid = null;
            Given.Clear();
            _steps = 0;
            _nextStart = 0f;
            // The first health check comes one interval after the session opens.
            _nextCheck = Time.time + CheckInterval;
            _center = WeatherState.Position(WeatherKind.Crimson);

            // Found once at Begin. Stop looks for it again only when a reward has to be placed.
            _obliterator = FindObliterator(_center);
            if (_obliterator.IsNone())
            {
                // Without it the session can't tell when the obliterator is destroyed.
                Plugin.ModLogger.LogWarning(
                    "Crimson Rite: found no obliterator at (" + _center.x.ToString("0") + ", " + _center.z.ToString("0") + "); it won't break off if one is destroyed.");
            }
        }

        private static bool CheckBroken()
        {
            // A ZDO missing from ZDOMan means the obliterator was destroyed.
            if (!_obliterator.IsNone() && ZDOMan.instance.GetZDO(_obliterator) == null)
            {
                Stop(Ending.Obliterator);
                return true;
            }

            if (PlayersAliveInside() > 0)
            {
                _someoneInside = true;
                _emptySince = -1f;
                return false;
            }

            // A session resumed after a restart, where nobody has been there yet, waits the
            // longer grace. A fresh session, and one where someone has already been there,
            // end after the ordinary grace.
            bool tolerant = _resumed && !_someoneInside;
            // No character ZDOs at all means nobody is connected, so a resumed session waits for
            // logins with no deadline.
            if (tolerant && ZNet.instance.GetAllCharacterZDOS().Count == 0)
            {
                // Nobody has logged in yet: keep waiting rather than starting the clock.
                _emptySince = -1f;
                return false;
            }

            if (_emptySince < 0f)
            {
                _emptySince = Time.time;
            }

            // A fresh session first found empty at t=100 stops on the first check at or after
            // t=105; a resumed one nobody has entered waits until t=160.
            if (Time.time - _emptySince < (tolerant ? ResumeGrace : FallenGrace))
            {
                return false;
            }

            Stop(Ending.Fallen);
            return true;
        }

        // Characters on the server that are alive and in the ring. Each player's character
        // object is a synced ZDO that lives on the server, and whether it is dead is
        // already in it.
        private static int PlayersAliveInside()
        {
            float radius = PluginConfig.Radius(WeatherKind.Crimson);
            int alive = 0;

            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                // Dead characters are skipped even when they are inside the ring.
                if (!zdo.GetBool(ZDOVars.s_dead))
                {
                    if (Utils.DistanceXZ(zdo.GetPosition(), _center) <= radius)
                    {
                        alive++;
                    }
                }
            }

            return alive;
        }

        private static void Stop(Ending ending)
        {
            _running = false;

            // End the raid this Rite started, if it is still running. Only one this Rite
            // started: one that ended on its own has already reset.
            RandEventSystem raids = RandEventSystem.instance;
            // A raid more than SamePlace from the center belongs to someone else and is left
            // running.
            if (raids && raids.m_randomEvent != null && Utils.DistanceXZ(raids.m_randomEvent.m_pos, _center) < SamePlace)
            {
                Plugin.ModLogger.LogInfo("Crimson Rite: ended the raid " + raids.m_randomEvent.m_name + ".");
                raids.ResetRandomEvent();
            }

            // Under Survived the weather has already ended; any other ending ends it here and
            // broadcasts, so clients drop the sky too.
            if (ending != Ending.Survived && WeatherState.IsActive(WeatherKind.Crimson))
            {
                WeatherState.End(WeatherKind.Crimson);
                WeatherSync.Broadcast();
            }

            // At least 1, so a Fallen ending with nobody alive still gets a valid multiplier.
            int alive = Mathf.Max(1, PlayersAliveInside());
            float multiplier = PartyReward.Multiplier(alive, PluginConfig.CrimsonRewardPerPlayer.Value);
            // Only a survived session pays. Kills times the per-kill amount, with a negative
            // setting clamped to 0, gives the base: 12 kills at 5 each is 60. PartyReward.Scale
            // then applies the multiplier and a random value.
            int reward = ending == Ending.Survived ? PartyReward.Scale(_kills * Mathf.Max(0, PluginConfig.CrimsonRewardPerKill.Value), multiplier, UnityEngine.Random.value) : 0;

            Plugin.ModLogger.LogInfo($"Crimson Rite ended ({ending}) with {_kills} kills, {alive} players (x{multiplier:0.##})" +
                (reward > 0 ? $", reward {reward} {PluginConfig.CrimsonRewardItem.Value}." : "."));

            // Given at the obliterator, looked for again if the one known is gone.
            if (reward > 0)
            {
                // Looked for again only if the known one is missing or gone.
                if (_obliterator.IsNone() || ZDOMan.instance.GetZDO(_obliterator) == null)
                {
                    _obliterator = FindObliterator(_center);
                }

                _rewardAt = _obliterator;
                _rewardAmount = reward;
                _rewardTries = 0;
                _nextReward = 0f;
                // The first attempt happens now; if it cannot land, Update keeps retrying every
                // RewardRetry seconds.
                GiveRewardLater();
            }

            // Every client takes its own ring down.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0, "TempestRite_CrimsonEnded", (int)ending, _kills, reward, _center);

            // Sweep the rite's spawns with the arena marker.
            IncursionArena.SweepOnServer(_center, PluginConfig.Radius(WeatherKind.Crimson), Constants.Messages.CrimsonName);

            // Kills reset after they are reported and the reward is worked out.
            _kills = 0;
            Counted.Clear();
        }

        // Retry the reward until somebody actually owns the obliterator's zone, and give up
        // after a number of tries. The item is a count, not a ZDO, so there is nothing else
        // keeping it until then.
        private static void GiveRewardLater()
        {
            if (_rewardAmount <= 0 || Time.time < _nextReward)
            {
                return;
            }

            // The next attempt time is set before anything else, so every early return below waits
            // a full interval.
            _nextReward = Time.time + RewardRetry;

            ZDO zdo = _rewardAt.IsNone() ? null : ZDOMan.instance.GetZDO(_rewardAt);
            // The obliterator has gone since Stop, so the reward is dropped at once rather than
            // retried.
            if (zdo == null)
            {
                Plugin.ModLogger.LogWarning("Crimson Rite: no obliterator to put the reward (" + _rewardAmount + ") in.");
                _rewardAmount = 0;
                return;
            }

            long owner = zdo.GetOwner();
            // An owner of 0 means no peer has the zone loaded, so the RPC has nobody to land on.
            if (owner == 0)
            {
                if (++_rewardTries < RewardTries)
                {
                    return;
                }

                Plugin.ModLogger.LogWarning("Crimson Rite: nobody has the obliterator loaded; the reward (" + _rewardAmount + ") is lost.");
                _rewardAmount = 0;
                return;
            }

            // Sent to the owning peer and addressed to the obliterator's ZDO. The amount is
            // cleared after this single send.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "TempestRite_CrimsonReward", _rewardAmount);
            _rewardAmount = 0;
        }

        // The obliterator at the site, found in the site's own zone instead of enumerating
        // every object, which would be the whole world.
        private static ZDOID FindObliterator(Vector3 at)
        {
            var objects = new List<ZDO>();
            // Only the ZDOs of the one zone containing the point are collected.
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), objects, new HashSet<ZoneSystem.SectorIndex>());

            int prefab = ObliteratorPrefab.GetStableHashCode();
            foreach (ZDO zdo in objects)
            {
                // The first obliterator within SamePlace of the point wins.
                if (zdo.GetPrefab() == prefab && Utils.DistanceXZ(zdo.GetPosition(), at) < SamePlace)
                {
                    return zdo.m_uid;
                }
            }

            return ZDOID.None;
        }

        // Server side: a creature reported dead here. Counted once per creature in case
        // it is reported more than once.
        private static void RPC_Kill(long sender, ZDOID creature, Vector3 position)
        {
            // Reports that arrive after the session or the moon has ended are ignored.
            if (!IsServer() || !_running || !Active)
            {
                return;
            }

            // The 2-unit slack still counts creatures that die just past the ring's edge.
            if (Utils.DistanceXZ(position, _center) > PluginConfig.Radius(WeatherKind.Crimson) + 2f)
            {
                return;
            }

            // A None id can't be deduplicated, so such a report counts every time it arrives.
            if (!creature.IsNone() && !Counted.Add(creature))
            {
                return;
            }

            _kills++;
            // The running total is broadcast to all clients with every counted kill.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "TempestRite_CrimsonKills", _kills, _center);
        }

        // One tick: a raid this Rite started is left to finish, and the next one comes only
        // after a flat pause from the end of the last one.
        private static void Keep(RandEventSystem raids)
        {
            RandomEvent running = raids.m_randomEvent;
            // A raid counts as this Rite's by its position alone: within SamePlace of the center.
            bool ours = running != null && Utils.DistanceXZ(running.m_pos, _center) < SamePlace;

            if (ours)
            {
                // While this Rite's raid runs, the start time keeps moving forward, so the pause
                // counts from its end. With a 30-second pause, a raid ending at t=200 lets the
                // next one start near t=230.
                _nextStart = Time.time + PluginConfig.CrimsonPause.Value;
                if (Time.time >= _nextTell)
                {
                    TellCatchUp(running.m_name);
                }

                return;
            }

            // Only an idle event system waits out the pause; a raid running elsewhere doesn't hold
            // back the pick.
            if (running == null && Time.time < _nextStart)
            {
                return;
            }

            // The next try is scheduled before picking, so a failed pick retries after one pause
            // rather than every frame.
            _nextStart = Time.time + PluginConfig.CrimsonPause.Value;

            int raidTier;
            int partyTier;
            RandomEvent raid = Pick(raids, _center, out raidTier, out partyTier);
            if (raid == null)
            {
                if (!_warned)
                {
                    Plugin.ModLogger.LogWarning("Crimson Rite: no raid the players at the obliterator are ready for.");
                }
                _warned = true;
                return;
            }
            _warned = false;

            // A raid after the first one ends the stretch before it.
            if (_lastRaid != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0, "TempestRite_CrimsonWave", _center);

                // And the arena is taken down as one. The ring stays: the next raid is
                // already on its way.
                IncursionArena.SweepOnServer(_center, PluginConfig.Radius(WeatherKind.Crimson), Constants.Messages.CrimsonName);
            }
            _lastRaid = raid.m_name;
            // The gap between the chosen raid's tier and the players' tier, kept for the catch-up
            // messages.
            _steps = global::LanleRel.TempestRite.Domain.RaidCatchUp.Steps(raidTier, partyTier);

            int given;
            // This raid's start count for the session goes up by one, which Choose weighs on later
            // picks.
            Given[raid.m_name] = Given.TryGetValue(raid.m_name, out given) ? given + 1 : 1;
            TellCatchUp(raid.m_name);

            Starting = true;
            try
            {
                // Setting the raid inside try/finally means an exception can't leave the echo
                // guard stuck on.
                raids.SetRandomEvent(raid, _center);
            }
            finally
            {
                Starting = false;
            }

            Plugin.ModLogger.LogInfo("Crimson Rite: started the raid " + raid.m_name + " (tier " + raidTier + ", players' tier " + partyTier + (_steps > 0 ? ", caught up " + _steps + " steps)." : ")."));
        }

        private static void TellCatchUp(string raid)
        {
            // Each message also sets the next tell time, so Keep repeats it every TellInterval
            // while the raid runs.
            _nextTell = Time.time + TellInterval;
            ZRoutedRpc.instance?.InvokeRoutedRPC(0, "TempestRite_CrimsonCatchUp", raid, _steps, _center);
        }

        // The bosses on the roster, each with the names of the items it drops.
        private static void ReadBosses(List<string> keys, List<ICollection<string>> items)
        {
            // Each boss adds one key and one item set at the same index, so the two lists stay
            // parallel.
            foreach (BossRoster.Boss boss in BossRoster.Read(Constants.Messages.CrimsonName))
            {
                keys.Add(boss.Key);
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Without ZNetScene or a drop table the item set stays empty, but it is still
                // added to keep the indexes aligned.
                GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(boss.Prefab) : null;
                CharacterDrop drop = prefab ? prefab.GetComponent<CharacterDrop>() : null;
                if (drop && drop.m_drops != null)
                {
                    foreach (CharacterDrop.Drop item in drop.m_drops)
                    {
                        if (item.m_prefab)
                        {
                            names.Add(item.m_prefab.name);
                        }
                    }
                }

                items.Add(names);
            }
        }

        // A raid's tier, from its required keys and its known items.
        private static int RaidTier(RandomEvent raid, List<string> bossKeys, List<ICollection<string>> bossItems)
        {
            List<string> global = raid.m_requiredGlobalKeys;
            List<string> any = raid.m_altRequiredPlayerKeysAny;
            List<string> every = raid.m_altRequiredPlayerKeysAll;
            // Global keys and both kinds of alternative player keys are all judged together for
            // the tier.
            List<string> all = new List<string>(global.Count + any.Count + every.Count);
            all.AddRange(global);
            all.AddRange(any);
            all.AddRange(every);

            var items = new List<string>();
            foreach (ItemDrop item in raid.m_altRequiredKnownItems)
            {
                if (item)
                {
                    // Items are judged by their prefab object's name; null entries are skipped.
                    items.Add(((Component)item).gameObject.name);
                }
            }

            return global::LanleRel.TempestRite.Domain.RaidCatchUp.RaidTier(all, items, bossKeys, bossItems);
        }

        // The raid to start: one that some player in the ring is ready for by the game's own
        // HaveGlobalKeys, or any player when nobody is in the ring.
        private static RandomEvent Pick(RandEventSystem raids, Vector3 center, out int raidTier, out int partyTier)
        {
            raidTier = -1;
            partyTier = -1;

            // Keys can change at any time, so the cached data is refreshed first.
            RandEventSystem.RefreshPlayerEventData();

            // With private raids set, only raids the player has unlocked count for them.
            bool privateRaids = ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents) || AdvancementProgression.PrivateRaids();
            float radius = PluginConfig.Radius(WeatherKind.Crimson);
            List<RandEventSystem.PlayerEventData> persons = RandEventSystem.s_playerEventDatas.FindAll(p => Utils.DistanceXZ(p.position, center) <= radius);
            // When nobody is in the ring, every player's data is used instead.
            if (persons.Count == 0)
            {
                persons = RandEventSystem.s_playerEventDatas;
            }

            var bossKeys = new List<string>();
            var bossItems = new List<ICollection<string>>();
            ReadBosses(bossKeys, bossItems);

            var candidates = new List<RandomEvent>();
            var raidTiers = new List<int>();
            var raidNames = new List<string>();
            var raidReady = new List<bool>();
            var persTiers = new List<int>();
            // At least one slot, so persTiers[0] exists for the case with no players at all.
            for (int i = 0; i < Mathf.Max(1, persons.Count); i++)
            {
                persTiers.Add(-1);
            }

            var one = new List<RandEventSystem.PlayerEventData>(1);
            foreach (RandomEvent raid in raids.m_events)
            {
                if (!raid.m_enabled || !raid.m_random)
                {
                    continue;
                }

                // Worked out once per raid and shared by every player who qualifies for it.
                int ravenTier = RaidTier(raid, bossKeys, bossItems);

                // Each player is checked on their own, so every player's tier is the highest
                // raid they are ready for.
                bool ready = false;
                for (int i = 0; i < persons.Count; i++)
                {
                    RandEventSystem.PlayerEventData left = persons[i];
                    one.Clear();
                    one.Add(left);
                    // A one-element list makes HaveGlobalKeys judge this player alone.
                    if (!raids.HaveGlobalKeys(raid, one))
                    {
                        continue;
                    }
                    // Under private raids, the player's own list of possible events must also name
                    // the raid.
                    if (privateRaids && (left.possibleEvents == null || !left.possibleEvents.Contains(raid.m_name)))
                    {
                        continue;
                    }

                    ready = true;
                    // Each player's tier becomes the highest tier among the raids they qualify
                    // for.
                    persTiers[i] = Mathf.Max(persTiers[i], ravenTier);
                }
                // With no players at all, a raid qualifies when its keys hold for the empty list,
                // but never under private raids.
                if (persons.Count == 0 && !privateRaids && raids.HaveGlobalKeys(raid, persons))
                {
                    ready = true;
                    persTiers[0] = Mathf.Max(persTiers[0], ravenTier);
                }
                if (!ready)
                {
                    continue;
                }

                // The four lists are filled together, so the index Choose returns is valid in all
                // of them.
                candidates.Add(raid);
                raidTiers.Add(ravenTier);
                raidNames.Add(raid.m_name);
                // Whether the raid's biome fits the ring's center goes to Choose as that
                // candidate's readiness.
                raidReady.Add(raids.InValidBiome(raid, center));
            }

            // The choice among the candidates, with whether each fits the biome here.
            int pick = global::LanleRel.TempestRite.Domain.RaidCatchUp.Choose(
                raidNames,
                raidReady,
                Given,
                _lastRaid,
                n => UnityEngine.Random.Range(0, n));
            // A negative index means Choose found nothing to start.
            if (pick < 0)
            {
                return null;
            }
            raidTier = raidTiers[pick];
            // Players left at -1 qualified for no raid, and PartyTier receives them as they are.
            partyTier = global::LanleRel.TempestRite.Domain.RaidCatchUp.PartyTier(persTiers);
            return candidates[pick];
        }

        private static bool IsServer() => ZNet.instance && ZNet.instance.IsServer();
    }
}
