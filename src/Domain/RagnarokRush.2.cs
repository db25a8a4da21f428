/*
 * Runs the server side of a Ragnarök rite as a phase machine driven by Update. It asks the players
 * inside the bubble which bosses they have slain, picks a list of roster indices, then asks one
 * client at a time to raise each boss and tracks the reported ZDOIDs until they are down or lost.
 * When the last pick falls, a rolled treasure scaled to the party is sent to the owner of the
 * obliterator ZDO. All state is static and shared between Update and the RPC handlers that
 * Register installs, and a ticket keeps spawn reports for superseded requests from counting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Ragnarök: asks who is inside which bosses they have slain, then raises
    /// them one at a time and waits for each to fall. When the last one falls,
    /// a treasure scaled to the party goes to whoever owns the obliterator.
    /// </summary>
    internal static class RagnarokRush
    {
        /// <summary>
        /// Name under which PatchGuard can switch this off and under which exceptions from Update
        /// are reported.
        /// </summary>
        private const string Feature = "Ragnarök Rite bosses";

        /// <summary>The obliterator at the center; the treasure goes to its owner.</summary>
        private const string ObliteratorPrefab = "incinerator";

        /// <summary>
        /// Seconds between CheckBroken runs; Step still runs on every update.
        /// </summary>
        private const float CheckInterval = 1f;

        /// <summary>How long the bubble may stand empty before the run ends.</summary>
        private const float FallenGrace = 5f;

        /// <summary>How long players inside have to answer before the pick.</summary>
        private const float AskWait = 4f;

        /// <summary>How long to wait for a raised boss to be reported before
        /// trying again.</summary>
        private const float SpawnWait = 8f;

        /// <summary>
        /// Step counts each SpawnWait deadline that passes without a report, and the fifth stops
        /// the run with NoSpawn: five spawn requests, about 40 s in all.
        /// </summary>
        private const int SpawnTries = 5;

        /// <summary>How long raised bosses may be missing before they rise again.</summary>
        private const float LostGrace = 5f;

        private const float FirstRiseDelay = 4f;

        /// <summary>Retried until whoever owns the obliterator answers.</summary>
        private const float RewardRetry = 5f;

        /// <summary>Attempts at 5 s: nothing online that could own the obliterator
        /// means the treasure is lost, not retried forever.</summary>
        private const int RewardTries = 24;

        /// <summary>
        /// True from Begin or Abandon until Stop; every RPC handler except RPC_Answer's hand-off
        /// ignores reports while it is false.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// Set by Performed and consumed by Begin; an active Ragnarök seen without it goes to
        /// Abandon instead.
        /// </summary>
        private static bool _performed;
        private static Vector3 _center;
        /// <summary>
        /// ZDOID of an obliterator found within 2 m of the center, or None, in which case
        /// CheckBroken never stops the run for it.
        /// </summary>
        private static ZDOID _obliterator = ZDOID.None;
        private static Phase _phase;
        private static float _phaseUntil;
        private static float _nextCheck;
        /// <summary>
        /// Time the bubble was first seen empty; -1 means nobody has been missing.
        /// </summary>
        private static float _emptySince = -1f;
        /// <summary>
        /// Peers inside when Ask ran; only they may answer, and their count is the target for an
        /// early Pick.
        /// </summary>
        private static readonly HashSet<long> Asked = new HashSet<long>();
        /// <summary>
        /// Keyed by peer id; FillEarly later adds to these sets in place, so Slain sees the
        /// filled-in versions.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> Answers = new Dictionary<long, HashSet<string>>();
        /// <summary>
        /// Reread on every Ask; Picked, _strongest and the Stars and RaisedTo results are all
        /// indices into it.
        /// </summary>
        private static List<BossRoster.Boss> Roster = new List<BossRoster.Boss>();
        /// <summary>
        /// Roster indices in fight order; _current is the position of the pick now being fought.
        /// </summary>
        private static readonly List<int> Picked = new List<int>();
        private static int _strongest;
        private static int _current;
        /// <summary>
        /// ZDOIDs raised for the current pick that have not yet been reported down or lost.
        /// </summary>
        private static readonly HashSet<ZDOID> Bosses = new HashSet<ZDOID>();
        private static Vector3 _bossAt;
        /// <summary>
        /// Bumped by every Rise; a spawn report carrying any other value is treated as late.
        /// </summary>
        private static int _ticket;
        /// <summary>
        /// How many bosses the last Rise asked for, so a timed-out try asks for the same number
        /// again.
        /// </summary>
        private static int _rising;
        /// <summary>
        /// Whether the current pick's rise was announced; reset only in BeginNext, so raising again
        /// after a loss stays quiet.
        /// </summary>
        private static bool _told;
        /// <summary>
        /// Also chooses which player is asked to spawn, cycling through those inside.
        /// </summary>
        private static int _spawnTries;
        private static float _lostSince = -1f;
        /// <summary>
        /// Obliterator the pending treasure is addressed to, fixed when Stop rolls it.
        /// </summary>
        private static ZDOID _rewardAt = ZDOID.None;
        private static readonly List<(string item, int amount)> Reward = new List<(string item, int amount)>();
        private static int _rewardTries;
        private static float _nextReward;

        /// <summary>Whether the Ragnarök weather is up.</summary>
        internal static bool Active => WeatherState.IsActive(WeatherKind.Ragnarok);

        /// <summary>
        /// Installs the four handlers clients call back on; each handler checks IsServer itself.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("TempestRite_RagnarokAnswer", RPC_Answer);
            rpc.Register<ZPackage>("TempestRite_RagnarokSpawned", RPC_Spawned);
            rpc.Register<ZDOID>("TempestRite_RagnarokDown", RPC_Down);
            rpc.Register<ZDOID>("TempestRite_RagnarokLost", RPC_Lost);
        }

        /// <summary>
        /// Drops every part of a run, including any treasure still waiting to be delivered.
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
            Asked.Clear();
            Answers.Clear();
            Roster.Clear();
            Picked.Clear();
            _strongest = 0;
            _current = 0;
            Bosses.Clear();
            _rising = 0;
            _told = false;
            _ticket = 0;
            _spawnTries = 0;
            _lostSince = -1f;
            _rewardAt = ZDOID.None;
            Reward.Clear();
            _rewardTries = 0;
        }

        /// <summary>Marks a Ragnarök as started on purpose; a Sanctuary ends a
        /// running one.</summary>
        internal static void Performed(WeatherKind kind)
        {
            if (!IsServer())
            {
                return;
            }

            // Sanctuary stops a run with Ended, which also takes the Ragnarök weather down;
            // without a run it changes nothing.
            if (kind == WeatherKind.Sanctuary)
            {
                if (_running)
                {
                    Stop(Ending.Ended);
                }

                return;
            }

            if (kind == WeatherKind.Ragnarok)
            {
                _performed = true;
            }
        }

        // Server only; called from every game update.

        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature) || !IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            try
            {
                // Runs before the Active check so treasure keeps being retried after the weather
                // is gone; it does nothing while a run is going.
                GiveRewardLater();

                // The weather went away on its own; Stop finds it inactive and only cleans up.
                if (!Active)
                {
                    if (_running)
                    {
                        Stop(Ending.TimeUp);
                    }

                    return;
                }

                if (!_running)
                {
                    if (_performed)
                    {
                        Begin();
                    }
                    else
                    {
                        Abandon();
                    }

                    return;
                }

                // CheckBroken is throttled to once per CheckInterval.
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + CheckInterval;
                    // The run has been stopped, so Step must not act on the cleared state.
                    if (CheckBroken())
                    {
                        return;
                    }
                }

                Step();
            }
            catch (Exception exception)
            {
                PatchGuard.Fail(Feature, exception);
            }
        }

        /// <summary>
        /// A Ragnarök that is up without having been started in this session
        /// ends.
        /// </summary>
        private static void Abandon()
        {
            // Read first because Stop ends the weather, reports and sweeps around _center.
            _center = WeatherState.Position(WeatherKind.Ragnarok);
            Plugin.ModLogger.LogInfo("Ragnarök Rite: still going on from before the server started; it ends.");
            _running = true;
            Stop(Ending.Ended);
        }

        private static void Begin()
        {
            _running = true;
            _performed = false;
            _center = WeatherState.Position(WeatherKind.Ragnarok);
            // May be None when nothing matching stands within 2 m of the center.
            _obliterator = FindObliterator(_center);
            _emptySince = -1f;
            _nextCheck = Time.time + CheckInterval;
            Picked.Clear();
            _current = 0;
            Bosses.Clear();
            _lostSince = -1f;
            // Done before Ask so a raid overlapping the bubble does not run alongside the bosses.
            EndRaidHere();
            Ask();
        }

        /// <summary>
        /// Ends a raid whose area reaches into the bubble.
        /// </summary>
        private static void EndRaidHere()
        {
            RandEventSystem events = RandEventSystem.instance;
            RandomEvent raid = events == null ? null : events.m_randomEvent;
            // Overlap is horizontal: with a raid range of 30 and a radius of 20, a raid 45 m away
            // is ended and one 60 m away stays.
            if (raid == null || Utils.DistanceXZ(raid.m_pos, _center) > raid.m_eventRange + Radius)
            {
                return;
            }

            Plugin.ModLogger.LogInfo($"Ragnarök Rite: ended the raid {raid.m_name}.");
            events.ResetRandomEvent();
        }

        // Asking

        private static void Ask()
        {
            _phase = Phase.Asking;
            _phaseUntil = Time.time + AskWait;
            Asked.Clear();
            Answers.Clear();
            // The roster is read fresh for each run and sent along with the question.
            Roster = BossRoster.Read(Constants.Messages.RagnarokName);
            ZPackage package = BossRoster.AskPackage(Roster);

            // With nobody inside, there is no one to ask or fight, so the run stops at once.
            Asked.UnionWith(PlayersInside());
            if (Asked.Count == 0)
            {
                Stop(Ending.NoOne);
                return;
            }

            // A copy is enumerated, and the run state is rechecked before each send so nothing
            // more goes out once the run has stopped or left Asking.
            foreach (long peer in new List<long>(Asked))
            {
                if (!_running || _phase != Phase.Asking)
                {
                    return;
                }

                ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TempestRite_RagnarokAsk", package, _center);
            }
        }

        /// <summary>An answer counts only while asking and only from a player
        /// who was asked.</summary>
        private static void RPC_Answer(long sender, ZPackage package)
        {
            if (!IsServer())
            {
                return;
            }

            HashSet<string> keys = new HashSet<string>();
            // Layout is a count followed by that many strings; duplicates collapse in the set.
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                keys.Add(package.ReadString());
            }

            // HoardBaneRush gets first claim on the answer; if it takes it, the answer does not
            // count here.
            if (HoardBaneRush.Answered(sender, keys))
            {
                return;
            }

            if (!_running || _phase != Phase.Asking || !Asked.Contains(sender))
            {
                return;
            }

            // A repeated answer replaces the earlier one and does not raise the count.
            Answers[sender] = keys;
            // Everyone asked has answered, so the choice is made without waiting for the AskWait
            // deadline.
            if (Answers.Count >= Asked.Count)
            {
                Pick();
            }
        }

        // Picking

        private static void Pick()
        {
            List<int> eligible = new List<int>();
            List<int> spare = new List<int>();
            // Reached only from the Step deadline, when Pick runs before everyone has answered.
            if (Answers.Count < Asked.Count)
            {
                Plugin.ModLogger.LogInfo(
                    $"Ragnarök Rite: {Asked.Count - Answers.Count} players inside didn't answer (no mod?); left out of the choice.");
            }

            // FillEarly also fills the answer sets in place, which matters for Slain below.
            if (Roster.Count > 0 && !FillEarly())
            {
                // Nobody has come far enough: the key items are given back.
                var returned = IncursionPending.GiveBack(WeatherKind.Ragnarok, _center);
                // Names the third roster entry, or the last when there are fewer than three; with
                // two bosses that is index 1.
                Plugin.ModLogger.LogInfo(
                    $"Ragnarök Rite: nobody inside has slain {Roster[System.Math.Min(3, Roster.Count) - 1].Prefab} or a stronger boss" + (returned ? "" : " (no key items to give back)") + ".");
                Stop(Ending.TooEarly);
                return;
            }

            BossRoster.Slain(Roster, Answers.Values, eligible, spare);

            if (eligible.Count == 0)
            {
                Stop(Ending.NoBosses);
                return;
            }

            // The last eligible index is treated as the strongest and sets stars, stat targets and
            // treasure strength.
            _strongest = eligible[eligible.Count - 1];
            Picked.Clear();
            // The random source is Unity's integer Range, whose upper bound is exclusive, so it
            // yields 0 to n-1.
            Picked.AddRange(RagnarokLoot.PickBosses(eligible, spare,
                PluginConfig.RagnarokBossCount.Value, n => UnityEngine.Random.Range(0, n)));
            // Sent to every peer (0L) with the number of picks and the center.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_RagnarokBegun", Picked.Count, _center);
            Plugin.ModLogger.LogInfo(
                "Ragnarök Rite: as strong as " + Roster[_strongest].Prefab + ", the bosses rise: "
                + string.Join(", ", Picked.ConvertAll(p => Roster[p].Prefab)) + ".");
            _current = 0;
            _spawnTries = 0;
            // Resting for AskWait before BeginNext raises the first pick.
            Rest(AskWait);
        }

        /// <summary>
        /// Adds the bosses slain in the world to every answer and fills in the
        /// earlier ones below them; true when anyone has come far enough.
        /// </summary>
        private static bool FillEarly()
        {
            // The world's slain bosses count even with no answers, so reached can be true before
            // the loop.
            List<string> prefabs = Roster.ConvertAll(boss => boss.Key);
            HashSet<string> world = BossRoster.WorldSlain(Roster);
            bool reached = BossRoster.PastEarly(prefabs, world);
            foreach (HashSet<string> slain in Answers.Values)
            {
                slain.UnionWith(world);
                BossRoster.FillEarly(prefabs, slain);
                reached |= BossRoster.PastEarly(prefabs, slain);
            }

            return reached;
        }

        // The fight

        private static void Step()
        {
            // Only the Fighting phase does work on every update; the other phases wait for their
            // deadlines.
            switch (_phase)
            {
                case Phase.Asking:
                    if (Time.time >= _phaseUntil)
                    {
                        Pick();
                    }

                    break;

                case Phase.Resting:
                    if (Time.time >= _phaseUntil)
                    {
                        BeginNext();
                    }

                    break;

                case Phase.Rising:
                    if (Time.time >= _phaseUntil)
                    {
                        // Pre-increment: deadlines one to four retry, and the fifth stops the run.
                        if (++_spawnTries >= SpawnTries)
                        {
                            Stop(Ending.NoSpawn);
                        }
                        else
                        {
                            Rise(_rising);
                        }
                    }

                    break;

                case Phase.Fighting:
                    // Falls arrive through RPC_Down; here only vanished bosses are looked for.
                    CheckLost();
                    break;
            }
        }

        private static void Rest(float seconds)
        {
            _phase = Phase.Resting;
            _phaseUntil = Time.time + seconds;
        }

        /// <summary>
        /// Each pick starts with a single boss; more are only asked for to replace lost ones.
        /// </summary>
        private static void BeginNext()
        {
            Bosses.Clear();
            _told = false;
            Rise(1);
        }

        private static void Rise(int count)
        {
            int pick = Picked[_current];
            BossRoster.Boss boss = Roster[pick];
            int stars = RagnarokPower.Stars(pick, _strongest);
            // RaisedTo gives the roster index whose stats this boss is scaled toward, and the
            // multipliers below are taken against it.
            BossRoster.Boss strongest = Roster[RagnarokPower.RaisedTo(pick, _strongest)];

            // Scaled to land like the strongest pick, then by the settings.
            float healthMultiplier = RagnarokPower.HealthMultiplier(
                    boss.Health, boss.Taken, strongest.Health, strongest.Taken)
                * PluginConfig.RagnarokHealthMultiplier.Value;
            float damageMultiplier = RagnarokPower.DamageMultiplier(boss.Damage, strongest.Damage)
                * PluginConfig.RagnarokDamageMultiplier.Value;

            // The phase and deadline are set before the player check, so a request that cannot be
            // sent still times out and retries.
            _phase = Phase.Rising;
            _phaseUntil = Time.time + SpawnWait;
            // Any report for an earlier request now carries an old ticket and is treated as late.
            _ticket++;
            _rising = count;
            _lostSince = -1f;

            List<long> inside = PlayersInside();
            if (inside.Count == 0)
            {
                // Nobody inside for now: the next try comes at the deadline, and the grace check
                // ends the run if nobody comes back.
                return;
            }

            // Tries 0, 1 and 2 with two players inside go to the first, second and first peer.
            long peer = inside[_spawnTries % inside.Count];

            // Field order is prefab, center, ticket, count, health, damage, stars; the spawner has
            // to read them in that order.
            ZPackage package = new ZPackage();
            package.Write(Roster[pick].Prefab);
            package.Write(_center);
            package.Write(_ticket);
            package.Write(count);
            package.Write(healthMultiplier);
            package.Write(damageMultiplier);
            package.Write(stars);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TempestRite_RagnarokSpawn", package);
        }

        /// <summary>The spawner says where bosses stepped in and which ones;
        /// bosses reported for a spawn that is no longer awaited are taken away.</summary>
        private static void RPC_Spawned(long sender, ZPackage package)
        {
            if (!IsServer())
            {
                return;
            }

            // Layout is ticket, position, count, then that many ZDOIDs.
            int ticket = package.ReadInt();
            Vector3 at = package.ReadVector3();
            int count = package.ReadInt();
            List<ZDOID> made = new List<ZDOID>();
            for (int i = 0; i < count; i++)
            {
                made.Add(package.ReadZDOID());
            }

            // Also covers a second report for the same ticket, since the first report already
            // moved the phase to Fighting.
            if (!_running || ticket != _ticket || _phase != Phase.Rising)
            {
                foreach (ZDOID late in made)
                {
                    TakeAway(late);
                }

                return;
            }

            // Added to the survivors, since a re-raise after a loss replaces only the missing
            // bosses.
            Bosses.UnionWith(made);
            _bossAt = at;
            _phase = Phase.Fighting;
            // Once a spawn succeeds, the next request goes back to the first player inside.
            _spawnTries = 0;
            if (_told)
            {
                // Raised again after the pick was announced: no "rises".
                return;
            }

            _told = true;
            Tell(false);
        }

        /// <summary>A pick has fallen once every boss raised for it is down.</summary>
        private static void RPC_Down(long sender, ZDOID boss)
        {
            // Remove fails for unknown or already counted bosses, so repeated reports do nothing.
            if (!IsServer() || !_running || boss.IsNone() || !Bosses.Remove(boss))
            {
                return;
            }

            // A pick only advances when its last boss falls while Fighting; if it falls during a
            // re-raise, the new boss still has to be fought.
            if (Bosses.Count > 0 || _phase != Phase.Fighting)
            {
                return;
            }

            // Announced before _current moves, so the message names the pick that fell.
            Tell(true);
            _current++;
            if (_current >= Picked.Count)
            {
                Stop(Ending.Survived);
                return;
            }

            // A negative pause setting is treated as no pause.
            Rest(Mathf.Max(0f, PluginConfig.RagnarokPause.Value));
        }

        private static void RPC_Lost(long sender, ZDOID boss)
        {
            // Contains rather than Remove, so RPC_Down below can do the removal and count the
            // fall.
            if (!IsServer() || !_running || boss.IsNone() || !Bosses.Contains(boss))
            {
                return;
            }

            Plugin.ModLogger.LogWarning(
                "Ragnarök Rite: " + Roster[Picked[_current]].Prefab + " was lost out of the bubble; it counts as slain.");
            // Counted as a fall first, then the ZDO is destroyed from the server.
            RPC_Down(sender, boss);
            TakeAway(boss);
        }

        private static void CheckLost()
        {
            List<ZDOID> gone = new List<ZDOID>();
            foreach (ZDOID boss in Bosses)
            {
                if (ZDOMan.instance.GetZDO(boss) == null)
                {
                    gone.Add(boss);
                }
            }

            // The grace timer restarts whenever every boss is found again.
            if (gone.Count == 0)
            {
                _lostSince = -1f;
                return;
            }

            if (_lostSince < 0f)
            {
                _lostSince = Time.time;
            }

            // Bosses must stay missing for LostGrace seconds in a row before anything happens.
            if (Time.time - _lostSince < LostGrace)
            {
                return;
            }

            Plugin.ModLogger.LogWarning(
                $"Ragnarök Rite: {gone.Count} {Roster[Picked[_current]].Prefab} gone without falling; they rise again.");
            foreach (ZDOID boss in gone)
            {
                Bosses.Remove(boss);
            }

            // Only the missing number is raised again: with two raised and one gone, Rise(1), and
            // no new announcement follows because _told stays set.
            Rise(gone.Count);
        }

        private static void Tell(bool fell)
        {
            // Field order is prefab, position (_current + 1, so the first pick reports as 1 of N),
            // total, fell, center and boss position.
            ZPackage package = new ZPackage();
            package.Write(Roster[Picked[_current]].Prefab);
            package.Write(_current + 1);
            package.Write(Picked.Count);
            package.Write(fell);
            package.Write(_center);
            package.Write(_bossAt);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_RagnarokBoss", package);
        }

        // Ending

        private static bool CheckBroken()
        {
            // Only an obliterator found at Begin can end the run here.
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

            if (_emptySince < 0f)
            {
                _emptySince = Time.time;
            }

            // Because checks are throttled, an empty bubble ends the run between 5 and about 6
            // seconds after it emptied.
            if (Time.time - _emptySince < FallenGrace)
            {
                return false;
            }

            Stop(Ending.Fallen);
            return true;
        }

        private static void Stop(Ending ending)
        {
            // Cleared first so reports arriving during cleanup are ignored.
            _running = false;
            if (WeatherState.IsActive(WeatherKind.Ragnarok))
            {
                WeatherState.End(WeatherKind.Ragnarok);
                WeatherSync.Broadcast();
            }

            // Only a Survived ending rolls treasure; any other ending sends none.
            Reward.Clear();
            if (ending == Ending.Survived)
            {
                RollReward();
            }

            // Logged before _current and Picked are reset, so the counts are the run's.
            Plugin.ModLogger.LogInfo(
                $"Ragnarök Rite ended ({ending}) with {_current} of {Picked.Count} bosses slain"
                + (Reward.Count > 0
                    ? ", treasure " + string.Join(", ", Reward.ConvertAll(r => $"{r.amount} {r.item}")) + "."
                    : "."));
            // The ending travels as its enum number, followed by whether treasure was won.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "TempestRite_RagnarokEnded",
                (int)ending, Reward.Count > 0, _center);
            IncursionArena.SweepOnServer(_center, Radius, Constants.Messages.RagnarokName);

            Bosses.Clear();
            Picked.Clear();
            _current = 0;

            // The treasure goes to whoever owns the obliterator.
            if (Reward.Count > 0)
            {
                // The obliterator is looked up again if it is missing; it can stay None, and
                // GiveRewardLater then drops the treasure.
                if (_obliterator.IsNone() || ZDOMan.instance.GetZDO(_obliterator) == null)
                {
                    _obliterator = FindObliterator(_center);
                }

                _rewardAt = _obliterator;
                _rewardTries = 0;
                // Zero makes the first delivery attempt happen right away.
                _nextReward = 0f;
                GiveRewardLater();
            }
        }

        private static void RollReward()
        {
            List<string> problems = new List<string>();
            List<RagnarokLoot.Treasure> table = RagnarokLoot.Parse(PluginConfig.RagnarokTreasure.Value, problems);
            foreach (string problem in problems)
            {
                Plugin.ModLogger.LogWarning(
                    $"Ragnarök Rite: couldn't read \"{problem}\" in the Treasure setting: use Item: Min-Max.");
            }

            float strength = RagnarokLoot.Strength(_strongest, Roster.Count);
            List<float> strengths = new List<float>();
            // A negative rolls setting counts as zero, and rolls apply per pick: 2 rolls with 3
            // picks give 6 draws at the same strength.
            int rolls = Math.Max(0, PluginConfig.RagnarokTreasureRolls.Value) * Picked.Count;
            for (int i = 0; i < rolls; i++)
            {
                strengths.Add(strength);
            }

            Reward.AddRange(RagnarokLoot.Roll(table, strengths, () => UnityEngine.Random.value));
            ScaleForPlayers();
        }

        /// <summary>A solo run pays one player's worth and a group pays more of
        /// everything.</summary>
        private static void ScaleForPlayers()
        {
            // At least one, so a bubble empty at the end still pays the solo share.
            int players = Math.Max(1, PlayersInside().Count);
            float scale = PartyReward.Multiplier(players, PluginConfig.RagnarokRewardPerPlayer.Value);
            PartyReward.ScaleAll(Reward, scale, () => UnityEngine.Random.value);
            Plugin.ModLogger.LogInfo(
                $"Ragnarök Rite: {players} players inside, treasure x{scale:0.##}.");
        }

        /// <summary>Tried from Update until whoever owns the obliterator can take
        /// the treasure.</summary>
        private static void GiveRewardLater()
        {
            // Delivery waits until the run is over and then tries once every RewardRetry seconds.
            if (Reward.Count == 0 || _running || Time.time < _nextReward)
            {
                return;
            }

            _nextReward = Time.time + RewardRetry;
            ZDO obliterator = _rewardAt.IsNone() ? null : ZDOMan.instance.GetZDO(_rewardAt);
            // A missing obliterator drops the treasure at once, without retries.
            if (obliterator == null)
            {
                Plugin.ModLogger.LogWarning(
                    "Ragnarök Rite: no obliterator to put the treasure in.");
                Reward.Clear();
                return;
            }

            long owner = obliterator.GetOwner();
            // The 24th ownerless attempt drops it, so attempts span about 115 s.
            if (owner == 0L)
            {
                // Nobody owns it right now: try again until the attempts run out.
                if (++_rewardTries < RewardTries)
                {
                    return;
                }

                Plugin.ModLogger.LogWarning(
                    "Ragnarök Rite: nobody has the obliterator loaded; the treasure is lost.");
                Reward.Clear();
                return;
            }

            // Layout is a count followed by item and amount pairs.
            ZPackage package = new ZPackage();
            package.Write(Reward.Count);
            foreach ((string item, int amount) in Reward)
            {
                package.Write(item);
                package.Write(amount);
            }

            // Addressed to the owner and the obliterator's ZDO, and cleared once sent without
            // waiting for any reply.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, obliterator.m_uid, "TempestRite_RagnarokReward", package);
            Reward.Clear();
        }

        // Shared pieces.

        private static float Radius => PluginConfig.Radius(WeatherKind.Ragnarok);

        /// <summary>
        /// Counts distinct owning peers of living characters within the horizontal radius, not the
        /// characters themselves; ZDOs with no owner are skipped.
        /// </summary>
        private static List<long> PlayersInside()
        {
            List<long> peers = new List<long>();
            float radius = Radius;
            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                if (zdo.GetBool(ZDOVars.s_dead, false)
                    || Utils.DistanceXZ(zdo.GetPosition(), _center) > radius)
                {
                    continue;
                }

                long owner = zdo.GetOwner();
                if (owner != 0L && !peers.Contains(owner))
                {
                    peers.Add(owner);
                }
            }

            return peers;
        }

        /// <summary>
        /// The server takes ownership before destroying the ZDO; an id that is not found is
        /// ignored.
        /// </summary>
        private static void TakeAway(ZDOID boss)
        {
            ZDO zdo = boss.IsNone() ? null : ZDOMan.instance.GetZDO(boss);
            if (zdo == null)
            {
                return;
            }

            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Looks in the zone containing the point for the obliterator prefab within 2 m
        /// horizontally; the first match wins, otherwise None.
        /// </summary>
        private static ZDOID FindObliterator(Vector3 at)
        {
            List<ZDO> sector = new List<ZDO>();
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), sector, new HashSet<ZoneSystem.SectorIndex>());
            int prefab = ObliteratorPrefab.GetStableHashCode();
            foreach (ZDO zdo in sector)
            {
                if (zdo.GetPrefab() == prefab && Utils.DistanceXZ(zdo.GetPosition(), at) < 2f)
                {
                    return zdo.m_uid;
                }
            }

            return ZDOID.None;
        }

        /// <summary>
        /// Unity's bool conversion makes a missing ZNet count as not the server.
        /// </summary>
        private static bool IsServer()
        {
            return ZNet.instance && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Sent to clients as its number in the Ended RPC, so reordering these values changes what
        /// receivers see.
        /// </summary>
        internal enum Ending
        {
            Survived,
            Obliterator,
            Fallen,
            Ended,
            TimeUp,
            NoBosses,
            NoOne,
            NoSpawn,
            TooEarly,
        }

        private enum Phase
        {
            Asking,
            Rising,
            Fighting,
            Resting,
        }
    }
}
