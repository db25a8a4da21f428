/*
 * Runs a server-side boss rite inside the HoardBane weather zone, driven each frame by Update.
 * When the rite has been performed, Begin claims any chest burnt at the centre, picks an encounter
 * and asks the players inside which bosses they have slain. Pick then scales the bosses and asks
 * one player's client to spawn them. Clients report spawns, deaths and losses back through the
 * registered RPCs: slaying every elite breaks the bosses' shield, and riders leap down when their
 * mount falls. Stop ends the weather, rolls or returns treasure and schedules its delivery through
 * GiveRewardLater. All state is static and shared, and ticket counters reject spawn replies that
 * arrive late.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Ragnarok;
using LanleRel.TempestRite.Settings;
using LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    static class HoardBaneRush
    {
        private const String Feature = "Hoard-Bane Rite";

        /// <summary>
        /// Prefab name of the obliterator object; FindObliterator compares its stable hash against
        /// ZDO prefabs near the centre.
        /// </summary>
        private const String ObliteratorPrefab = "incinerator";
        /// <summary>
        /// Seconds between the checks for a missing obliterator, an empty zone and lost creatures.
        /// </summary>
        private const Single CheckInterval = 1f;
        /// <summary>
        /// Seconds the zone may stay empty of live players before the rite ends as Fallen.
        /// </summary>
        private const Single FallenGrace = 5f;
        /// <summary>
        /// Seconds to wait for roster answers before Pick runs with whatever has arrived.
        /// </summary>
        private const Single AskWait = 4f;
        /// <summary>
        /// Seconds a spawn request may go unanswered before Step sends it again.
        /// </summary>
        private const Single SpawnWait = 8f;
        /// <summary>
        /// Spawn requests sent per rising before it gives up; _spawnTries counts 0 to 4, so five
        /// requests go out.
        /// </summary>
        private const Int32 SpawnTries = 5;
        /// <summary>
        /// Seconds a tracked elite or boss may be missing from ZDOMan before it counts as lost.
        /// </summary>
        private const Single LostGrace = 5f;
        /// <summary>
        /// Seconds between repeated unshield broadcasts once the shield is broken.
        /// </summary>
        private const Single UnshieldInterval = 3f;
        /// <summary>
        /// Seconds between reinforcement attempts during the fight.
        /// </summary>
        private const Single ReinforceInterval = 30f;

        /// <summary>
        /// Seconds between attempts to hand out treasure after the rite has stopped.
        /// </summary>
        private const Single RewardRetry = 5f;
        /// <summary>
        /// Attempts made while nobody owns the obliterator; at 5 s apart that is about two minutes
        /// before the treasure is dropped.
        /// </summary>
        private const Int32 RewardTries = 24;

        /// <summary>
        /// Ending values are cast to Int32 in the HoardBaneEnded broadcast, so their order matters
        /// to receivers; News values are sent the same way.
        /// </summary>
        internal enum Ending { Survived, Obliterator, Fallen, Ended, TimeUp, NoOne, NoSpawn }
        internal enum News { EliteFell, ShieldBroke, BossFell, BossReturns, RiderLeaps }

        private enum Phase { Asking, Rising, Fighting }

        /// <summary>
        /// True from Begin or Abandon until Stop; most RPC handlers ignore input while it is false.
        /// </summary>
        private static Boolean _running;
        /// <summary>
        /// Set by Performed and consumed by Begin, so that the active weather only starts a rite
        /// when it was performed this session.
        /// </summary>
        private static Boolean _performed;
        private static Vector3 _center;
        /// <summary>
        /// ZDO of the obliterator found at the centre; if it disappears while running, the rite
        /// ends as Obliterator.
        /// </summary>
        private static ZDOID _obliterator = ZDOID.None;
        private static Phase _phase;
        /// <summary>
        /// Deadline for the current Asking or Rising phase, compared against Time.time in Step.
        /// </summary>
        private static Single _phaseUntil;
        private static Single _nextCheck;
        /// <summary>
        /// Time the zone was first seen empty; -1 means players were present at the last check.
        /// </summary>
        private static Single _emptySince = -1f;

        /// <summary>
        /// Last chest reported through SendChest, with its position and the peer that reported it;
        /// Begin uses it only if it lies at the centre.
        /// </summary>
        private static String _chest;
        private static Vector3 _chestAt;
        private static Int64 _chestBy;
        /// <summary>
        /// Chest consumed by the current rite; it is handed back on any ending except Survived.
        /// </summary>
        private static String _burnt;
        private static Int64 _burntBy;

        /// <summary>
        /// Index into HoardBaneLoot.Encounters that backs Fight, and is also sent to clients so
        /// both sides read the same encounter.
        /// </summary>
        private static Int32 _encounter;
        private static Single _angle;

        /// <summary>
        /// Peers asked for their roster; Answers holds their replies, keyed by peer, so a second
        /// reply from the same peer overwrites the first.
        /// </summary>
        private static readonly HashSet<Int64> Asked = new HashSet<Int64>();
        private static readonly Dictionary<Int64, HashSet<String>> Answers = new Dictionary<Int64, HashSet<String>>();
        private static List<BossRoster.Boss> Roster = new List<BossRoster.Boss>();
        /// <summary>
        /// Roster index of the strongest boss the answering players have slain, or -1 when none; it
        /// drives both scaling and loot strength.
        /// </summary>
        private static Int32 _strongest = -1;
        /// <summary>
        /// Health and damage multipliers, one per entry of Fight.Bosses in the same order; Rise
        /// reads them by boss place.
        /// </summary>
        private static readonly List<(Single Health, Single Damage)> Power = new List<(Single, Single)>();

        /// <summary>
        /// Live elites by ZDO with their prefab, and live bosses by ZDO with their place in
        /// Fight.Bosses.
        /// </summary>
        private static readonly Dictionary<ZDOID, String> Elites = new Dictionary<ZDOID, String>();
        private static readonly Dictionary<ZDOID, Int32> Bosses = new Dictionary<ZDOID, Int32>();
        /// <summary>
        /// First time each tracked creature was found missing, for the LostGrace timer in
        /// CheckGone.
        /// </summary>
        private static readonly Dictionary<ZDOID, Single> GoneSince = new Dictionary<ZDOID, Single>();
        /// <summary>
        /// Spawned helpers; Reinforce prunes dead ones and asks for more only while fewer than two
        /// remain.
        /// </summary>
        private static readonly List<ZDOID> Followers = new List<ZDOID>();
        /// <summary>
        /// Next reinforcement time; 0 means reinforcements are off until a full rising is
        /// confirmed.
        /// </summary>
        private static Single _nextReinforce;
        /// <summary>
        /// Raised on every reinforce request; RPC_Reinforced keeps only replies carrying the latest
        /// value.
        /// </summary>
        private static Int32 _reinforceTicket;
        private static Int32 _elitesTotal;
        private static Int32 _elitesSlain;
        private static Boolean _shieldBroken;
        private static Single _nextUnshield;
        /// <summary>
        /// Obliterator ZDO that pending treasure is delivered to; ClearFight leaves it alone, so it
        /// survives Stop.
        /// </summary>
        private static ZDOID _rewardAt = ZDOID.None;

        /// <summary>
        /// Raised on every Rise; RPC_Spawned destroys anything spawned for an older ticket.
        /// </summary>
        private static Int32 _ticket;
        private static Int32 _spawnTries;
        /// <summary>
        /// The arguments of the pending Rise, kept so that Step can resend the same request after
        /// SpawnWait.
        /// </summary>
        private static Boolean _risingAll;
        private static Vector3 _risingAt;
        private static readonly List<Int32> RisingBosses = new List<Int32>();

        /// <summary>
        /// Treasure waiting for delivery, as prefab and amount; RollReward merges duplicates into
        /// one entry.
        /// </summary>
        private static readonly List<(String Prefab, Int32 Amount)> Reward = new List<(String, Int32)>();
        /// <summary>
        /// True when the treasure goes into a chest through TreasureChests, false when it is sent
        /// to the obliterator's owner as an RPC.
        /// </summary>
        private static Boolean _rewardInChest;
        private static Int32 _rewardTries;
        private static Single _nextReward;

        internal static Boolean Active => WeatherState.IsActive(WeatherKind.HoardBane);

        /// <summary>
        /// Registers the client-to-server handlers; these names must match those the clients
        /// invoke.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<String, Vector3>("TempestRite_HoardBaneChest", RPC_Chest);
            rpc.Register<ZPackage>("TempestRite_HoardBaneSpawned", RPC_Spawned);
            rpc.Register<ZPackage>("TempestRite_HoardBaneReinforced", RPC_Reinforced);
            rpc.Register<ZDOID, Vector3>("TempestRite_HoardBaneDown", RPC_Down);
            rpc.Register<ZDOID>("TempestRite_HoardBaneLost", RPC_Lost);
        }

        /// <summary>
        /// Resets all rite state, including pending treasure, which Stop keeps.
        /// </summary>
        internal static void ClearSession()
        {
            _running = false;
            _performed = false;
            _center = Vector3.zero;
            _obliterator = ZDOID.None;
            _phase = Phase.Asking;
            _phaseUntil = 0f;
            _nextCheck = 0f;
            _emptySince = -1f;
            _chest = null;
            _burnt = null;
            Asked.Clear();
            Answers.Clear();
            Roster.Clear();
            Power.Clear();
            _strongest = -1;
            ClearFight();
            _rewardAt = ZDOID.None;
            Reward.Clear();
            _rewardTries = 0;
        }

        /// <summary>
        /// Resets per-fight tracking only; Stop calls it after logging the slain count, so the log
        /// still shows the numbers.
        /// </summary>
        private static void ClearFight()
        {
            Elites.Clear();
            Bosses.Clear();
            GoneSince.Clear();
            Followers.Clear();
            _nextReinforce = 0f;
            _elitesTotal = 0;
            _elitesSlain = 0;
            _shieldBroken = false;
            _ticket = 0;
            _spawnTries = 0;
            _risingAll = false;
            RisingBosses.Clear();
            _risingAt = Vector3.zero;
        }

        /// <summary>
        /// On the server, the chest is recorded directly with its own peer id; a client forwards it
        /// to the server for RPC_Chest to check.
        /// </summary>
        internal static void SendChest(String chest, Vector3 at)
        {
            if (ZRoutedRpc.instance == null) return;

            if (IsServer())
            {
                SetChest(chest, at, ZRoutedRpc.instance.m_id);
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TempestRite_HoardBaneChest", chest, at);
        }

        /// <summary>
        /// Accepts the chest only when it matches one of the HoardBane key items, ignoring case;
        /// anything else is logged and dropped.
        /// </summary>
        private static void RPC_Chest(Int64 sender, String chest, Vector3 at)
        {
            if (!IsServer()) return;

            foreach (String key in ObliteratorKeys.Items(WeatherKind.HoardBane))
            {
                if (String.Equals(key, chest, StringComparison.OrdinalIgnoreCase))
                {
                    SetChest(chest, at, sender);
                    return;
                }
            }

            Plugin.ModLogger.LogWarning(Feature + ": ignored a chest that is not one of its key items (" + chest + ").");
        }

        private static void SetChest(String chest, Vector3 at, Int64 by)
        {
            _chest = chest;
            _chestAt = at;
            _chestBy = by;
        }

        /// <summary>
        /// Sanctuary being performed ends a running rite as Ended, while HoardBane only arms the
        /// next Begin.
        /// </summary>
        internal static void Performed(WeatherKind kind)
        {
            if (!IsServer()) return;

            if (kind == WeatherKind.Sanctuary)
            {
                if (_running) Stop(Ending.Ended);
                return;
            }

            if (kind == WeatherKind.HoardBane) _performed = true;
        }

        /// <summary>
        /// Order matters here: pending treasure is tried first, because it is only delivered while
        /// no rite runs. Next, the weather ending stops the rite as TimeUp. Then the periodic
        /// checks run before Step, and Step is skipped when they stop the rite.
        /// </summary>
        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature)) return;

            if (!IsServer()) return;
            if (ZDOMan.instance == null) return;

            try
            {
                // Runs even while the weather is inactive, so treasure from the last rite still
                // reaches the obliterator.
                GiveRewardLater();

                if (!Active)
                {
                    if (_running) Stop(Ending.TimeUp);
                    return;
                }

                if (!_running)
                {
                    // Weather that is active but was never performed this session is wound down by
                    // Abandon.
                    if (_performed) Begin();
                    else Abandon();
                    return;
                }

                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + CheckInterval;

                    if (CheckBroken()) return;
                    CheckGone();
                    if (!_running) return;
                }

                Step();
            }
            catch (Exception ex) { PatchGuard.Fail(Feature, ex); }
        }

        /// <summary>
        /// Sets _running only so that Stop goes through its normal teardown at the weather
        /// position.
        /// </summary>
        private static void Abandon()
        {
            _center = WeatherState.Position(WeatherKind.HoardBane);

            Plugin.ModLogger.LogInfo(Feature + ": still going on from before the server started; it ends.");

            _running = true;
            Stop(Ending.Ended);
        }

        /// <summary>
        /// Starts a run at the weather position. The chest counts only if it was reported within 2
        /// units (XZ) of the centre; otherwise _burnt stays null, but _burntBy still takes the
        /// reporter. The spawn angle is picked once here and sent with every Rise.
        /// </summary>
        private static void Begin()
        {
            _running = true;
            _performed = false;
            _center = WeatherState.Position(WeatherKind.HoardBane);
            _obliterator = FindObliterator(_center);
            _emptySince = -1f;
            _nextCheck = Time.time + CheckInterval;
            ClearFight();

            String burnt = _chest != null && Utils.DistanceXZ(_chestAt, _center) < 2f ? _chest : null;
            _chest = null;
            _burnt = burnt;
            _burntBy = _chestBy;
            _encounter = HoardBaneLoot.EncounterFor(burnt, ObliteratorKeys.Items(WeatherKind.HoardBane),
                n => UnityEngine.Random.Range(0, n));
            _angle = UnityEngine.Random.Range(0f, 360f);

            EndRaidHere();
            Ask();
        }

        /// <summary>
        /// The encounter chosen in Begin; its bosses, leaders, elites and riders are read through
        /// this.
        /// </summary>
        private static HoardBaneLoot.Encounter Fight => HoardBaneLoot.Encounters[_encounter];

        /// <summary>
        /// Resets the current random event when its range plus this zone's radius reaches the
        /// centre. For example, a raid 60 away with range 40 and a radius of 30 is ended, because
        /// 60 ≤ 70.
        /// </summary>
        private static void EndRaidHere()
        {
            RandEventSystem system = RandEventSystem.instance;
            RandomEvent raid = system ? system.m_randomEvent : null;
            if (raid == null || Utils.DistanceXZ(raid.m_pos, _center) > raid.m_eventRange + Radius) return;

            Plugin.ModLogger.LogInfo(Feature + ": ended the raid " + raid.m_name + ".");
            system.ResetRandomEvent();
        }

        /// <summary>
        /// Reads the roster and sends the ask package to each player inside. Nobody inside ends the
        /// rite as NoOne before anything is sent.
        /// </summary>
        private static void Ask()
        {
            _phase = Phase.Asking;
            _phaseUntil = Time.time + AskWait;
            Asked.Clear();
            Answers.Clear();

            Roster = BossRoster.Read(Messages.HoardBaneName);
            ZPackage ask = BossRoster.AskPackage(Roster);

            Asked.UnionWith(PlayersInside());
            if (Asked.Count == 0)
            {
                Stop(Ending.NoOne);
                return;
            }

            foreach (Int64 player in new List<Int64>(Asked))
            {
                // Stops sending once the run has ended or left the Asking phase partway through
                // the loop.
                if (!_running || _phase != Phase.Asking) return;

                ZRoutedRpc.instance.InvokeRoutedRPC(player, "TempestRite_RagnarokAsk", ask, _center);
            }
        }

        /// <summary>
        /// Returns false for replies outside the Asking phase or from peers that were not asked.
        /// Once every asked peer has replied, Pick runs at once instead of waiting out AskWait.
        /// </summary>
        internal static Boolean Answered(Int64 sender, HashSet<String> keys)
        {
            if (!_running || _phase != Phase.Asking || !Asked.Contains(sender)) return false;

            Answers[sender] = keys;
            if (Answers.Count >= Asked.Count) Pick();
            return true;
        }

        /// <summary>
        /// Runs once the answers are in or AskWait has passed. The last entry of the slain list
        /// becomes _strongest, and each boss is scaled. Leaders, the elite count and the centre are
        /// broadcast, and then a full rising begins.
        /// </summary>
        private static void Pick()
        {
            List<Int32> slain = new List<Int32>();
            List<Int32> remaining = new List<Int32>();
            BossRoster.Slain(Roster, Answers.Values, slain, remaining);

            _strongest = slain.Count > 0 ? slain[slain.Count - 1] : -1;

            // Fewer answers than asks means Pick was reached through the AskWait timeout.
            if (Answers.Count < Asked.Count)
            {
                Plugin.ModLogger.LogInfo(
                    Feature + ": " + (Asked.Count - Answers.Count) + " players inside didn't answer (no mod?); left out.");
            }

            Power.Clear();
            foreach (String boss in Fight.Bosses) Power.Add(Strength(boss));

            ZPackage begun = new ZPackage();
            begun.Write(Fight.Leaders.Length);
            foreach (String leader in Fight.Leaders) begun.Write(leader);
            begun.Write(Fight.Elites.Length);
            begun.Write(_center);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneBegun", begun);

            Plugin.ModLogger.LogInfo(Feature + ": " + String.Join(" & ", Fight.Bosses) + " comes for " + Fight.Chest
                + ", as strong as " + (_strongest < 0 ? "no boss slain" : Roster[_strongest].Prefab)
                + ": " + String.Join(", ", Power.ConvertAll(p => String.Format("health x{0:0.##}, damage x{1:0.##}", p.Health, p.Damage))) + ".");

            _spawnTries = 0;
            Rise(true, new List<Int32>(), Vector3.zero);
        }

        /// <summary>
        /// Falls back to health x1.5 and damage x1.2 when the prefab has no Character or no boss
        /// has been slain. Otherwise the slain boss's health, taken and damage values, along with
        /// the configured shares, feed HoardBaneLoot's multipliers; health is also given the boss
        /// count.
        /// </summary>
        private static (Single Health, Single Damage) Strength(String prefab)
        {
            UnityEngine.GameObject guard = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character boss = guard ? guard.GetComponent<Character>() : null;
            if (!boss || _strongest < 0) return (1.5f, 1.2f);

            BossRoster.Boss slain = Roster[_strongest];
            Single health = HoardBaneLoot.HealthMultiplier(
                boss.m_health,
                BossRoster.TakenBy(boss),
                slain.Health,
                slain.Taken,
                PluginConfig.HoardBaneHealthShare.Value,
                Fight.Bosses.Length);

            Single setDamage = RagnarokPower.Damage(prefab, BossRoster.ReadDamage(guard));
            Single damage = HoardBaneLoot.DamageMultiplier(setDamage, slain.Damage, PluginConfig.HoardBaneDamageShare.Value);
            return (health, damage);
        }

        /// <summary>
        /// Asking and Rising wait out their deadline. Asking then runs Pick, and Rising resends the
        /// pending Rise until SpawnTries is reached. Fighting handles the unshield repeat and the
        /// reinforcement timer.
        /// </summary>
        private static void Step()
        {
            switch (_phase)
            {
                case Phase.Asking:
                    if (Time.time < _phaseUntil) return;
                    Pick();
                    return;

                case Phase.Rising:
                    if (Time.time < _phaseUntil) return;

                    // Pre-increment: the first resend happens with tries at 1, and the fifth
                    // expiry (tries reaching 5) ends the rite.
                    if (++_spawnTries >= SpawnTries)
                    {
                        Stop(NoSpawnEnding());
                        return;
                    }
                    Rise(_risingAll, new List<Int32>(RisingBosses), _risingAt);
                    return;

                case Phase.Fighting:
                    if (_shieldBroken && Time.time >= _nextUnshield) Unshield();

                    if (_nextReinforce > 0f && Time.time >= _nextReinforce)
                    {
                        _nextReinforce += ReinforceInterval;
                        // Catches up after a long stall instead of firing repeatedly. With next at
                        // 100 and time at 165, next becomes 130, which is still behind, so it
                        // resets to 195.
                        if (_nextReinforce <= Time.time) _nextReinforce = Time.time + ReinforceInterval;
                        Reinforce();
                    }
                    return;
            }
        }

        /// <summary>
        /// Enters Rising and asks one player inside to spawn the given boss places. A full rising
        /// replaces the list with every boss that is not a rider. The pending arguments are kept
        /// for resends, and a new ticket makes earlier replies stale.
        /// </summary>
        private static void Rise(Boolean all, List<Int32> bosses, Vector3 at = new Vector3())
        {
            if (all)
            {
                bosses = new List<Int32>();
                for (Int32 i = 0; i < Fight.Bosses.Length; i++)
                {
                    if (!Fight.Rides(i)) bosses.Add(i);
                }
            }

            _phase = Phase.Rising;
            _phaseUntil = Time.time + SpawnWait;
            _ticket++;
            _risingAll = all;
            RisingBosses.Clear();
            RisingBosses.AddRange(bosses);
            _risingAt = at;

            // With nobody inside for now, the next try comes at the deadline.
            List<Int64> players = PlayersInside();
            if (players.Count == 0) return;

            // Rotates the spawning player with each try: with three players, tries 0, 1, 2 and 3
            // go to players 0, 1, 2 and 0.
            Int64 owner = players[_spawnTries % players.Count];

            ZPackage package = new ZPackage();
            package.Write(_ticket);
            package.Write(_encounter);
            package.Write(_center);
            package.Write(_angle);
            package.Write(all);
            package.Write(bosses.Count);
            // Each boss entry carries its place and its Power multipliers. The package ends with
            // the position and whether the bosses should spawn shielded, which is true until the
            // shield breaks.
            foreach (Int32 place in bosses)
            {
                package.Write(place);
                package.Write(Power[place].Health);
                package.Write(Power[place].Damage);
            }
            package.Write(at);
            package.Write(!_shieldBroken);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, "TempestRite_HoardBaneSpawn", package);
        }

        /// <summary>
        /// Fields are read in the order the client writes them: ticket, elites (id and prefab),
        /// bosses (id and place), followers, then a further id list. A stale ticket or a finished
        /// run destroys every spawned object; a reply with no bosses destroys the rest and ends the
        /// rite.
        /// </summary>
        private static void RPC_Spawned(Int64 sender, ZPackage package)
        {
            if (!IsServer()) return;

            Int32 ticket = package.ReadInt();
            List<(ZDOID Id, String Prefab)> elites = new List<(ZDOID, String)>();
            Int32 n = package.ReadInt();
            for (Int32 i = 0; i < n; i++) elites.Add((package.ReadZDOID(), package.ReadString()));
            List<(ZDOID Id, Int32 Place)> made = new List<(ZDOID, Int32)>();
            n = package.ReadInt();
            for (Int32 i = 0; i < n; i++) made.Add((package.ReadZDOID(), package.ReadInt()));
            List<ZDOID> followers = new List<ZDOID>();
            n = package.ReadInt();
            for (Int32 i = 0; i < n; i++) followers.Add(package.ReadZDOID());
            List<ZDOID> drowned = new List<ZDOID>();
            n = package.ReadInt();
            for (Int32 i = 0; i < n; i++) drowned.Add(package.ReadZDOID());

            if (!_running || ticket != _ticket || _phase != Phase.Rising)
            {
                foreach ((ZDOID id, String _) in elites) TakeAway(id);
                foreach ((ZDOID id, Int32 __) in made) TakeAway(id);
                foreach (ZDOID id in followers) TakeAway(id);
                foreach (ZDOID id in drowned) TakeAway(id);
                return;
            }

            if (made.Count == 0)
            {
                foreach ((ZDOID id, String _) in elites) TakeAway(id);
                foreach (ZDOID id in followers) TakeAway(id);
                foreach (ZDOID id in drowned) TakeAway(id);
                Stop(NoSpawnEnding());
                return;
            }

            // Bosses spawned by a partial rising, such as a rider or a returning boss, join the
            // fight without resetting the elite count or reinforcements.
            foreach ((ZDOID id, String prefab) in elites) Elites[id] = prefab;
            foreach ((ZDOID id, Int32 place) in made) Bosses[id] = place;

            _phase = Phase.Fighting;
            _spawnTries = 0;

            if (!_risingAll) return;

            Followers.AddRange(drowned);
            _nextReinforce = Time.time + ReinforceInterval;
            _elitesTotal = elites.Count;
            // An encounter with no elites starts with the shield already broken.
            if (_elitesTotal == 0) BreakShield();
        }

        /// <summary>
        /// A partial rising of riders only that never spawned, with no bosses left alive, counts as
        /// Survived, since every other boss is already down; any other failure is NoSpawn.
        /// </summary>
        private static Ending NoSpawnEnding()
        {
            if (!_risingAll && Bosses.Count == 0 && RisingBosses.TrueForAll(Fight.Rides)) return Ending.Survived;
            return Ending.NoSpawn;
        }

        /// <summary>
        /// A death report for an elite advances the shield; one for a boss goes to BossFell with
        /// the reported position. Unknown ids are ignored, so repeated reports do nothing.
        /// </summary>
        private static void RPC_Down(Int64 sender, ZDOID id, Vector3 at)
        {
            if (!IsServer() || !_running || id.IsNone()) return;

            if (Elites.TryGetValue(id, out String prefab))
            {
                Elites.Remove(id);
                EliteFell(prefab);
                return;
            }

            if (Bosses.TryGetValue(id, out Int32 place)) BossFell(id, place, at);
        }

        private static void RPC_Lost(Int64 sender, ZDOID id)
        {
            if (!IsServer() || !_running || id.IsNone()) return;

            Lost(id);
        }

        /// <summary>
        /// A lost elite counts as slain. A lost boss counts as slain once the shield is down;
        /// before that it is removed and raised again, joining any rising already under way.
        /// </summary>
        private static void Lost(ZDOID id)
        {
            GoneSince.Remove(id);

            if (Elites.TryGetValue(id, out String prefab))
            {
                Plugin.ModLogger.LogWarning(Feature + ": elite " + prefab + " was lost; it counts as slain.");
                Elites.Remove(id);
                TakeAway(id);
                EliteFell(prefab);
                return;
            }

            if (!Bosses.TryGetValue(id, out Int32 place)) return;

            ZDO gone = ZDOMan.instance.GetZDO(id);
            // The last known position is used only when the boss is slain; without a ZDO it is the
            // zero vector.
            Vector3 at = gone?.GetPosition() ?? Vector3.zero;
            TakeAway(id);

            if (_shieldBroken)
            {
                Plugin.ModLogger.LogWarning(Feature + ": " + Fight.Bosses[place] + " was lost with its shield down; it counts as slain.");
                BossFell(id, place, at);
                return;
            }

            Plugin.ModLogger.LogWarning(Feature + ": " + Fight.Bosses[place] + " was lost with elites still standing; it rises again.");
            Bosses.Remove(id);
            Tell(News.BossReturns, Fight.Bosses[place], 0, 0);

            _spawnTries = 0;
            List<Int32> bosses = _phase == Phase.Rising ? new List<Int32>(RisingBosses) : new List<Int32>();
            if (!bosses.Contains(place)) bosses.Add(place);
            Rise(_phase == Phase.Rising && _risingAll, bosses);
        }

        /// <summary>
        /// Breaks the shield when the slain count reaches the total; the flag check stops it
        /// breaking twice.
        /// </summary>
        private static void EliteFell(String prefab)
        {
            _elitesSlain++;
            Tell(News.EliteFell, prefab, _elitesSlain, _elitesTotal);

            if (_elitesSlain >= _elitesTotal && !_shieldBroken) BreakShield();
        }

        private static void BreakShield()
        {
            _shieldBroken = true;
            Unshield();
            Tell(News.ShieldBroke, String.Empty, 0, 0);
        }

        /// <summary>
        /// Rebroadcast every UnshieldInterval by Step while the shield stays broken.
        /// </summary>
        private static void Unshield()
        {
            _nextUnshield = Time.time + UnshieldInterval;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneUnshield", _center);
        }

        /// <summary>
        /// A boss with no rider ends the rite as Survived when it was the last one and nothing is
        /// still rising. A boss with a rider raises that rider at the fall position, merged into
        /// any rising under way.
        /// </summary>
        private static void BossFell(ZDOID id, Int32 place, Vector3 at)
        {
            Bosses.Remove(id);
            GoneSince.Remove(id);

            Int32 rider = Fight.RiderOf(place);
            if (rider < 0)
            {
                Tell(News.BossFell, Fight.Bosses[place], 0, 0);

                if (Bosses.Count == 0 && _phase != Phase.Rising) Stop(Ending.Survived);
                return;
            }

            Tell(News.RiderLeaps, Fight.Bosses[rider], 0, 0);
            Plugin.ModLogger.LogInfo(Feature + ": " + Fight.Bosses[place] + " fell; " + Fight.Bosses[rider] + " leaps down.");

            _spawnTries = 0;
            List<Int32> bosses = _phase == Phase.Rising ? new List<Int32>(RisingBosses) : new List<Int32>();
            if (!bosses.Contains(rider)) bosses.Add(rider);
            Rise(_phase == Phase.Rising && _risingAll, bosses, at);
        }

        /// <summary>
        /// Iterates over a copy because Lost changes Elites and Bosses. A creature counts as lost
        /// only after LostGrace seconds missing; if it reappears, its timer resets.
        /// </summary>
        private static void CheckGone()
        {
            List<ZDOID> lost = new List<ZDOID>();
            foreach (ZDOID id in new List<ZDOID>(Elites.Keys.Concat(Bosses.Keys)))
            {
                if (ZDOMan.instance.GetZDO(id) != null)
                {
                    GoneSince.Remove(id);
                    continue;
                }

                if (!GoneSince.TryGetValue(id, out Single since)) GoneSince[id] = since = Time.time;
                if (Time.time - since >= LostGrace) lost.Add(id);
            }

            foreach (ZDOID id in lost)
            {
                // Lost can end the rite through BossFell, so the rest of the list is skipped.
                if (!_running) return;
                Lost(id);
            }
        }

        /// <summary>
        /// The package holds the news value, prefab, count, total and centre. Then come the
        /// positions of live bosses (only for EliteFell, otherwise zero) and the leader names.
        /// </summary>
        private static void Tell(News news, String prefab, Int32 which, Int32 of)
        {
            ZPackage package = new ZPackage();
            package.Write((Int32)news);
            package.Write(prefab);
            package.Write(which);
            package.Write(of);
            package.Write(_center);

            List<Vector3> bosses = new List<Vector3>();
            if (news == News.EliteFell)
            {
                foreach (ZDOID id in Bosses.Keys)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo != null) bosses.Add(zdo.GetPosition());
                }
            }

            package.Write(bosses.Count);
            foreach (Vector3 at in bosses) package.Write(at);
            package.Write(Fight.Leaders.Length);
            foreach (String leader in Fight.Leaders) package.Write(leader);

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneNews", package);
        }

        /// <summary>
        /// Drops followers whose ZDO is gone or marked dead and does nothing while two or more
        /// remain. Otherwise it picks the point within radius minus 6 that is farthest from the
        /// players, and asks the player nearest that point to spawn there.
        /// </summary>
        private static void Reinforce()
        {
            Followers.RemoveAll(id => { ZDO zdo = ZDOMan.instance.GetZDO(id); return zdo == null || zdo.GetBool(ZDOVars.s_dead, false); });
            if (Followers.Count >= 2) return;

            List<(Int64 Owner, Vector3 At)> inside = PlayersInsideAt();
            if (inside.Count == 0) return;

            Vector2 center = HoardBaneLoot.FarthestFrom(
                inside.ConvertAll(p => new Vector2(p.At.x - _center.x, p.At.z - _center.z)),
                Mathf.Max(0f, Radius - 6f));
            Vector3 at = _center + new Vector3(center.x, 0f, center.y);

            Int64 owner = inside[0].Owner;
            Single closest = Single.MaxValue;
            foreach ((Int64 Owner, Vector3 At) in inside)
            {
                Single distance = Utils.DistanceXZ(At, at);
                // Ties keep the earlier player, so with equal distances the first player in the
                // list spawns.
                if (distance >= closest) continue;

                closest = distance;
                owner = Owner;
            }

            ZPackage reinforce = new ZPackage();
            reinforce.Write(++_reinforceTicket);
            reinforce.Write(_encounter);
            reinforce.Write(_center);
            reinforce.Write(at);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, "TempestRite_HoardBaneReinforce", reinforce);
        }

        /// <summary>
        /// Only the reply to the latest reinforce request is kept; an earlier or post-rite spawn is
        /// destroyed.
        /// </summary>
        private static void RPC_Reinforced(Int64 sender, ZPackage package)
        {
            if (!IsServer()) return;

            Int32 ticket = package.ReadInt();
            ZDOID id = package.ReadZDOID();

            if (!_running || ticket != _reinforceTicket)
            {
                TakeAway(id);
                return;
            }

            if (!Followers.Contains(id)) Followers.Add(id);
        }

        /// <summary>
        /// Returns true when it has stopped the rite. A vanished obliterator ends it at once; an
        /// empty zone ends it only after FallenGrace seconds of continuous emptiness.
        /// </summary>
        private static Boolean CheckBroken()
        {
            if (!_obliterator.IsNone() && ZDOMan.instance.GetZDO(_obliterator) == null)
            {
                Stop(Ending.Obliterator);
                return true;
            }

            if (PlayersInside().Count > 0)
            {
                _emptySince = -1f;
                return false;
            }

            if (_emptySince < 0f) _emptySince = Time.time;
            if (Time.time - _emptySince < FallenGrace) return false;

            Stop(Ending.Fallen);
            return true;
        }

        /// <summary>
        /// Teardown for every ending. _running is cleared first, so later RPCs and checks ignore
        /// the run. The weather ends and is broadcast if still active, and loot is rolled only on
        /// Survived. The burnt chest goes back otherwise: into the treasure while an obliterator
        /// exists, or straight to the player who burnt it when none does.
        /// </summary>
        private static void Stop(Ending ending)
        {
            _running = false;

            if (WeatherState.IsActive(WeatherKind.HoardBane))
            {
                WeatherState.End(WeatherKind.HoardBane);
                Domain.Networking.WeatherSync.Broadcast();
            }

            Reward.Clear();
            if (ending == Ending.Survived) RollReward();

            // Searches the centre again when the obliterator is unknown or gone, so treasure can
            // still find a replacement.
            if (_obliterator.IsNone() || ZDOMan.instance.GetZDO(_obliterator) == null)
                _obliterator = FindObliterator(_center);

            // On Survived the chest counts as spent; on any other ending it must go back.
            String burnt = ending == Ending.Survived ? null : _burnt;
            _burnt = null;

            Boolean put = burnt != null && _obliterator.IsNone();
            if (burnt != null && !put) Reward.Add((burnt, 1));

            Plugin.ModLogger.LogInfo(Feature + " ended (" + ending.ToString() + ") with " + _elitesSlain
                + " of " + _elitesTotal + " elites slain"
                + (Reward.Count > 0 ? ", " + (burnt != null ? "the chest goes back" : "treasure") + ": " + String.Join(", ", Reward.ConvertAll(r => r.Item2 + " " + r.Item1)) + "." : "."));

            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneEnded",
                (Int32)ending, Reward.Count > 0, _center);

            // Sent after the ended broadcast, only when no obliterator exists to hold it.
            if (put) GiveChestBack(burnt);

            IncursionArena.SweepOnServer(_center, Radius, Messages.HoardBaneName);

            ClearFight();

            // The treasure chest is used only on Survived; a returned chest alone is sent to the
            // obliterator's owner. The first delivery attempt is made immediately.
            if (Reward.Count > 0)
            {
                _rewardInChest = ending == Ending.Survived;
                _rewardAt = _obliterator;
                _rewardTries = 0;
                _nextReward = 0f;
                GiveRewardLater();
            }
        }

        /// <summary>
        /// The player who burnt the chest is reachable when it is the server itself or a connected
        /// peer; a recorded id of 0 never is.
        /// </summary>
        private static void GiveChestBack(String chest)
        {
            Boolean reachable = _burntBy == 0
                ? false
                : _burntBy == ZRoutedRpc.instance.m_id || ZNet.instance.GetPeer(_burntBy) != null;

            if (!reachable)
            {
                Plugin.ModLogger.LogWarning(Feature + ": no obliterator, and whoever burnt " + chest + " is gone; it is lost.");
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(_burntBy, "TempestRite_HoardBaneChestBack", chest);
        }

        /// <summary>
        /// Builds the treasure for the chosen encounter, with the index clamped to the configured
        /// coin lists. Only the first coin entry counts. The treasure is rolled once per configured
        /// roll, each at the same strength, and idols are rolled from the roster. Amounts are
        /// merged by prefab and the result is scaled for party size.
        /// </summary>
        private static void RollReward()
        {
            List<String> invalid = new List<String>();
            List<(String, Int32)> everything = new List<(String, Int32)>();

            Int32 index = Mathf.Clamp(_encounter, 0, PluginConfig.HoardBaneCoins.Length - 1);
            List<RagnarokLoot.Treasure> coins = RagnarokLoot.Parse(PluginConfig.HoardBaneCoins[index].Value, invalid);
            if (coins.Count > 0) everything.Add((coins[0].Item, HoardBaneLoot.Amount(coins[0], UnityEngine.Random.value)));

            List<RagnarokLoot.Treasure> treasure = RagnarokLoot.Parse(PluginConfig.HoardBaneTreasure[index].Value, invalid);
            Single strength = _strongest < 0 ? 0f : RagnarokLoot.Strength(_strongest, Roster.Count);

            List<Single> strengths = new List<Single>();
            for (Int32 i = 0; i < PluginConfig.HoardBaneTreasureRolls[index].Value; i++) strengths.Add(strength);
            everything.AddRange(RagnarokLoot.Roll(treasure, strengths, () => UnityEngine.Random.value));

            List<HoardBaneLoot.Idol> idols = HoardBaneLoot.ParseIdols(PluginConfig.HoardBaneIdols.Value, invalid);
            everything.AddRange(HoardBaneLoot.RollIdols(idols, Roster.ConvertAll(r => r.Prefab), _strongest, () => UnityEngine.Random.value));

            foreach (String line in invalid) Plugin.ModLogger.LogWarning(Feature + ": couldn't read \"" + line + "\" in its Coins, Treasure or Idols setting.");

            // Non-positive amounts are skipped, and repeats are summed: 50 and then 30 of the same
            // prefab become one entry of 80.
            foreach ((String prefab, Int32 amount) in everything)
            {
                if (amount <= 0) continue;

                Int32 found = Reward.FindIndex(r => r.Prefab == prefab);
                if (found < 0) Reward.Add((prefab, amount));
                else Reward[found] = (prefab, Reward[found].Amount + amount);
            }

            // Counts at least one player, so the multiplier is defined even when the zone has
            // emptied.
            Int32 inside = Math.Max(1, PlayersInside().Count);
            Single multiplier = PartyReward.Multiplier(inside,
                PluginConfig.HoardBaneRewardPerPlayer.Value, PluginConfig.HoardBaneMaxPlayers.Value);
            PartyReward.ScaleAll(Reward, multiplier, () => UnityEngine.Random.value);

            Plugin.ModLogger.LogInfo(String.Format(Feature + ": {0} players inside, treasure x{1:0.##}.", inside, multiplier));
        }

        /// <summary>
        /// Tries at most every RewardRetry seconds and only while no rite runs. It drops the
        /// treasure when the obliterator ZDO is gone, or after RewardTries attempts while nobody
        /// owns it.
        /// </summary>
        private static void GiveRewardLater()
        {
            if (Reward.Count == 0 || _running || Time.time < _nextReward) return;
            _nextReward = Time.time + RewardRetry;

            ZDO at = _rewardAt.IsNone() ? null : ZDOMan.instance.GetZDO(_rewardAt);
            if (at == null)
            {
                Plugin.ModLogger.LogWarning(Feature + ": no obliterator to put the treasure in.");
                Reward.Clear();
                return;
            }

            Int64 owner = at.GetOwner();
            if (owner == 0L)
            {
                if (++_rewardTries < RewardTries) return;

                Plugin.ModLogger.LogWarning(Feature + ": nobody has the obliterator loaded; the treasure is lost.");
                Reward.Clear();
                return;
            }

            if (_rewardInChest)
            {
                TreasureChests.Send(at, Feature, new List<(String, List<(String, Int32)>)> { ("", new List<(String, Int32)>(Reward)) });
            }
            else
            {
                ZPackage package = new ZPackage();
                package.Write(Reward.Count);
                foreach ((String prefab, Int32 amount) in Reward)
                {
                    package.Write(prefab);
                    package.Write(amount);
                }
                // Routed to the ZDO's current owner and aimed at the obliterator object itself.
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, at.m_uid, "TempestRite_HoardBaneReward", package);
            }
            Reward.Clear();
        }

        private static Single Radius => PluginConfig.Radius(WeatherKind.HoardBane);

        private static List<Int64> PlayersInside()
        {
            return PlayersInsideAt().ConvertAll(p => p.Owner);
        }

        /// <summary>
        /// Live character ZDOs within the radius on the XZ plane, one per owning peer. Unowned ZDOs
        /// are skipped, and the first position seen for each owner is kept.
        /// </summary>
        private static List<(Int64 Owner, Vector3 At)> PlayersInsideAt()
        {
            List<(Int64 Owner, Vector3 At)> inside = new List<(Int64, Vector3)>();
            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                if (zdo.GetBool(ZDOVars.s_dead, false) || Utils.DistanceXZ(zdo.GetPosition(), _center) > Radius) continue;

                Int64 owner = zdo.GetOwner();
                if (owner != 0L && !inside.Exists(p => p.Owner == owner)) inside.Add((owner, zdo.GetPosition()));
            }
            return inside;
        }

        /// <summary>
        /// Claims ownership for this session before destroying, so the server can remove objects
        /// that clients spawned. Ids with no ZDO are ignored.
        /// </summary>
        private static void TakeAway(ZDOID id)
        {
            ZDO zdo = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Searches only the zone that contains the point, and returns the first matching prefab
        /// within 2 units (XZ), or None.
        /// </summary>
        private static ZDOID FindObliterator(Vector3 at)
        {
            List<ZDO> objects = new List<ZDO>();
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), objects, new HashSet<ZoneSystem.SectorIndex>());

            Int32 prefab = ObliteratorPrefab.GetStableHashCode();
            foreach (ZDO zdo in objects)
            {
                if (zdo.GetPrefab() == prefab && Utils.DistanceXZ(zdo.GetPosition(), at) < 2f) return zdo.m_uid;
            }
            return ZDOID.None;
        }

        private static Boolean IsServer()
        {
            return ZNet.instance && ZNet.instance.IsServer();
        }
    }
}
