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
    /// Ragnarök Rite: once the rite has been performed, the bosses the players inside have slain
    /// rise one at a time, each raised toward the strongest of them. The next one rises after the
    /// last one falls. When the last one falls, the treasure goes into the obliterator at the rite.
    /// </summary>
    internal static class RagnarokRush
    {
        /// <summary>
        /// The name PatchGuard uses to switch this feature off, and under which it reports
        /// failures.
        /// </summary>
        private const string Feature = "Ragnarök Rite bosses";
        private const string ObliteratorPrefab = "incinerator";
        private const float CheckInterval = 1f;
        /// <summary>How long nobody may be inside before the rite counts as fallen.</summary>
        private const float FallenGrace = 5f;
        private const float AskWait = 4f;
        private const float SpawnWait = 8f;
        /// <summary>
        /// Counts every spawn request, the first included. Five requests go out before the rite
        /// ends as NoSpawn.
        /// </summary>
        private const int SpawnTries = 5;
        /// <summary>How long a boss may be gone without falling before it rises again.</summary>
        private const float LostGrace = 5f;
        /// <summary>The pause before the first boss rises.</summary>
        private const float FirstRiseDelay = 4f;
        private const float RewardRetry = 5f;
        /// <summary>
        /// With RewardRetry this gives the treasure about two minutes: 24 checks, 5 seconds apart,
        /// the first one at the end of the rite.
        /// </summary>
        private const int RewardTries = 24;
        /// <summary>
        /// Set once the rite has been performed on this session. Only then does it run: the
        /// weather can be on from before the server started.
        /// </summary>
        private static bool _performed;
        /// <summary>
        /// This is only the weather. The rite runs only when _performed is also set, or it is
        /// already running.
        /// </summary>
        internal static bool Active => WeatherState.IsActive(WeatherKind.Ragnarok);

        /// <summary>
        /// These names have to match the ones the clients send, or the messages are never handled.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("TempestRite_RagnarokAnswer", RPC_Answer);
            rpc.Register<ZPackage>("TempestRite_RagnarokSpawned", RPC_Spawned);
            rpc.Register<ZDOID>("TempestRite_RagnarokDown", RPC_Down);
            rpc.Register<ZDOID>("TempestRite_RagnarokLost", RPC_Lost);
        }

        /// <summary>
        /// Clears _performed as well, so weather carried into a new session gets abandoned rather
        /// than run.
        /// </summary>
        internal static void ClearSession()
        {
            _running = false;
            _performed = false;
            _center = Vector3.zero;
            _obliterator = ZDOID.None;
            _phase = Phase.Asking;
            _phaseUntil = 0;
            _nextCheck = 0;
            _emptySince = -1;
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
            _lostSince = -1;
            _rewardAt = ZDOID.None;
            Reward.Clear();
            _rewardTries = 0;
        }

        /// <summary>
        /// A Sanctuary performed during a running rite ends it.
        /// </summary>
        internal static void Performed(WeatherKind kind)
        {
            if (!IsServer()) return;
            if (kind == WeatherKind.Sanctuary)
            {
                if (_running) Stop(Ending.Ended);
            }
            else if (kind == WeatherKind.Ragnarok)
            {
                _performed = true;
            }
        }

        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            if (!IsServer() || ZDOMan.instance == null) return;

            try
            {
                // This comes before the Active check on purpose. The treasure is handed over only
                // after Stop has ended the weather, so behind that check it would never be given.
                GiveRewardLater();

                if (!Active)
                {
                    if (_running) Stop(Ending.TimeUp);
                    return;
                }

                if (!_running)
                {
                    if (_performed) Begin();
                    else Abandon();
                    return;
                }

                // The slower checks run once a second, while Step runs every frame.
                if (Time.time >= _nextCheck)
                {
                    _nextCheck = Time.time + CheckInterval;
                    // Once CheckBroken has stopped the rite, Step must not run on the cleared
                    // state.
                    if (CheckBroken()) return;
                }

                Step();
            }
            catch (Exception exception)
            {
                PatchGuard.Fail(Feature, exception);
            }
        }

        /// <summary>
        /// The weather is on from before this session ever performed the rite, so the rite just ends.
        /// </summary>
        private static void Abandon()
        {
            // Setting the centre first lets the end message and the sweep in Stop use the rite's
            // own position.
            _center = WeatherState.Position(WeatherKind.Ragnarok);
            Plugin.ModLogger.LogInfo("Ragnarök Rite: still going on from before the server started; it ends.");
            _running = true;
            Stop(Ending.Ended);
        }

        private static void Begin()
        {
            _running = true;
            // The flag is used up here, so a later rite needs performing again.
            _performed = false;
            _center = WeatherState.Position(WeatherKind.Ragnarok);
            _obliterator = FindObliterator(_center);
            _emptySince = -1;
            _nextCheck = Time.time + CheckInterval;
            Picked.Clear();
            _current = 0;
            Bosses.Clear();
            _lostSince = -1;
            // This runs before asking, so no raid goes on inside the rite.
            EndRaidHere();
            Ask();
        }

        /// <summary>Ends a raid that reaches into the rite.</summary>
        private static void EndRaidHere()
        {
            var random = RandEventSystem.instance;
            var raid = random ? random.m_randomEvent : null;
            // The raid is left alone when its circle and the rite's circle don't touch. For
            // example, with a raid range of 96 and a radius of 30, a raid centred up to 126 away
            // is ended.
            if (raid == null || Utils.DistanceXZ(raid.m_pos, _center) > raid.m_eventRange + Radius)
                return;
            Plugin.ModLogger.LogInfo($"Ragnarök Rite: ended the raid {raid.m_name}.");
            random.ResetRandomEvent();
        }

        private static void Ask()
        {
            _phase = Phase.Asking;
            _phaseUntil = Time.time + AskWait;
            Asked.Clear();
            Answers.Clear();

            // The config as it is right now, not from when the storm was scheduled.
            Roster = BossRoster.Read(LanleRel.TempestRite.Settings.Constants.Messages.RagnarokName);
            var package = BossRoster.AskPackage(Roster);
            Asked.UnionWith(PlayersInside());
            // With nobody inside there is nobody to answer, and the rite ends at once.
            if (Asked.Count == 0)
            {
                Stop(Ending.NoOne);
                return;
            }

            // The loop goes over a copy and checks the state on every turn. An answer can be
            // handled before the loop ends and move the rite on, and from then on nothing more is
            // sent.
            foreach (var player in new List<long>(Asked))
            {
                if (!_running) break;
                if (_phase != Phase.Asking) break;
                ZRoutedRpc.instance.InvokeRoutedRPC(player, "TempestRite_RagnarokAsk", package, _center);
            }
        }

        private static void RPC_Answer(long sender, ZPackage package)
        {
            if (!IsServer()) return;

            var slain = new HashSet<string>();
            var count = package.ReadInt();
            for (var i = 0; i < count; i++) slain.Add(package.ReadString());

            // The same answer message serves HoardBaneRush. When that feature takes the answer,
            // the rite doesn't count it.
            if (HoardBaneRush.Answered(sender, slain)) return;

            // Only players asked in this round count, and only while it is still asking.
            if (!_running || _phase != Phase.Asking || !Asked.Contains(sender)) return;
            // A second answer from the same player replaces the first, so each player counts once.
            Answers[sender] = slain;

            // Everyone inside has answered — no point waiting out the whole delay.
            if (Answers.Count >= Asked.Count) Pick();
        }

        /// <summary>
        /// Picks the bosses from what the players inside have slain; the strongest of them sets
        /// how strong the others rise.
        /// </summary>
        private static void Pick()
        {
            // BossRoster.Slain fills these. The last entry of late becomes the strongest.
            var late = new List<int>();
            var cheap = new List<int>();

            if (Answers.Count < Asked.Count)
                Plugin.ModLogger.LogInfo($"Ragnarök Rite: {Asked.Count - Answers.Count} players inside didn't answer (no mod?); left out of the choice.");

            // FillEarly has to run before Slain, because it adds the world's slain bosses into
            // every answer that Slain then reads. With an empty roster the check is skipped, and
            // Slain leaves nothing, so the rite ends as NoBosses.
            if (Roster.Count > 0 && !FillEarly())
            {
                var giveBack = IncursionPending.GiveBack(WeatherKind.Ragnarok, _center);
                // This names the third boss, or the last one when the roster has fewer than three.
                // Roster.Count > 0 keeps that index from going negative.
                Plugin.ModLogger.LogInfo($"Ragnarök Rite: nobody inside has slain {Roster[Math.Min(3, Roster.Count) - 1].Prefab} or a stronger boss{(giveBack ? "" : " (no key items to give back)")}.");
                Stop(Ending.TooEarly);
                return;
            }

            BossRoster.Slain(Roster, Answers.Values, late, cheap);
            if (late.Count == 0)
            {
                Stop(Ending.NoBosses);
                return;
            }

            _strongest = late[late.Count - 1];
            Picked.Clear();
            Picked.AddRange(RagnarokLoot.PickBosses(late, cheap, PluginConfig.RagnarokBossCount.Value,
                n => UnityEngine.Random.Range(0, n)));

            ZRoutedRpc.instance.InvokeRoutedRPC(0, "TempestRite_RagnarokBegun", Picked.Count, _center);
            Plugin.ModLogger.LogInfo($"Ragnarök Rite: as strong as {Roster[_strongest].Prefab}, the bosses rise: {string.Join(", ", Picked.ConvertAll(pick => Roster[pick].Prefab))}.");
            _current = 0;
            _spawnTries = 0;
            // Pick always leaves the Asking phase, through Rest or Stop. So it runs once per rite,
            // whether everyone answered or the wait ran out.
            Rest(FirstRiseDelay);
        }

        /// <summary>
        /// Whether anyone inside, or the world itself, is past the early bosses
        /// (<see cref="BossRoster.FillEarly"/>).
        /// </summary>
        private static bool FillEarly()
        {
            var keys = Roster.ConvertAll(boss => boss.Key);
            var shared = BossRoster.WorldSlain(Roster);
            // The world's progress counts on its own, so a rite with no answers can still go
            // ahead.
            var pastEarly = BossRoster.PastEarly(keys, shared);
            foreach (var answered in Answers.Values)
            {
                // This changes the stored answers themselves.
                answered.UnionWith(shared);
                BossRoster.FillEarly(keys, answered);
                pastEarly |= BossRoster.PastEarly(keys, answered);
            }
            return pastEarly;
        }

        private static void Step()
        {
            switch (_phase)
            {
                case Phase.Asking:
                    if (Time.time >= _phaseUntil) Pick();
                    break;

                case Phase.Resting:
                    if (Time.time >= _phaseUntil) BeginNext();
                    break;

                case Phase.Rising:
                    if (Time.time >= _phaseUntil)
                    {
                        // A missing spawn report counts as a failed try. The rise is sent again
                        // with the same count, a new ticket and the next player.
                        if (++_spawnTries >= SpawnTries) Stop(Ending.NoSpawn);
                        else Rise(_rising);
                    }
                    break;

                case Phase.Fighting:
                    CheckLost();
                    break;
            }
        }

        /// <summary>The time before the next one rises, after one falls.</summary>
        private static void Rest(float seconds)
        {
            _phase = Phase.Resting;
            _phaseUntil = Time.time + seconds;
        }

        /// <summary>The next one rises.</summary>
        private static void BeginNext()
        {
            Bosses.Clear();
            _told = false;
            // Bosses and _told were reset above, so the next boss starts with no copies and gets
            // announced.
            Rise(1);
        }

        private static void Rise(int count)
        {
            var pick = Picked[_current];
            var boss = Roster[pick];

            // Stars and health and damage raised toward the strongest boss (RagnarokPower), times
            // the settings' own multipliers.
            var stars = RagnarokPower.Stars(pick, _strongest);
            var strongest = Roster[RagnarokPower.RaisedTo(pick, _strongest)];
            var moreHealth = RagnarokPower.HealthMultiplier(boss.Health, boss.Taken, strongest.Health, strongest.Taken) *
                             PluginConfig.RagnarokHealthMultiplier.Value;
            var moreDamage = RagnarokPower.DamageMultiplier(boss.Damage, strongest.Damage) *
                             PluginConfig.RagnarokDamageMultiplier.Value;

            _phase = Phase.Rising;
            _phaseUntil = Time.time + SpawnWait;
            // Each rise gets a new ticket, so a late report from an earlier try is rejected in
            // RPC_Spawned.
            _ticket++;
            // This is kept so that a retry from Step asks for the same number of copies.
            _rising = count;
            _lostSince = -1;

            var inside = PlayersInside();
            // With nobody inside, nothing is sent; the next try comes at the deadline.
            if (inside.Count == 0) return;

            // Any player inside will do; the tries go round them.
            // The tries go round the players in turn. With 3 players, tries 0 to 4 go to players
            // 0, 1, 2, 0, 1.
            var spawner = inside[_spawnTries % inside.Count];

            var detail = new ZPackage();
            detail.Write(Roster[pick].Prefab);
            detail.Write(_center);
            detail.Write(_ticket);
            detail.Write(count);
            detail.Write(moreHealth);
            detail.Write(moreDamage);
            detail.Write(stars);
            ZRoutedRpc.instance.InvokeRoutedRPC(spawner, "TempestRite_RagnarokSpawn", detail);
        }

        private static void RPC_Spawned(long sender, ZPackage package)
        {
            if (!IsServer()) return;

            var ticket = package.ReadInt();
            var at = package.ReadVector3();
            var count = package.ReadInt();

            var spawned = new List<ZDOID>();
            for (var i = 0; i < count; i++) spawned.Add(package.ReadZDOID());

            // A spawn has to be the one this rise went out to, while the rite still waits for it;
            // any other is taken away.
            if (!_running || ticket != _ticket || _phase != Phase.Rising)
            {
                foreach (var stray in spawned) TakeAway(stray);
                return;
            }

            // Copies that survived a loss stay in Bosses and the re-risen ones are added to them.
            Bosses.UnionWith(spawned);
            _bossAt = at;
            _phase = Phase.Fighting;
            _spawnTries = 0;

            // A re-rise after a loss is not announced again. Only BeginNext resets _told.
            if (_told) return;
            _told = true;
            Tell(false);
        }

        private static void RPC_Down(long sender, ZDOID boss)
        {
            if (!IsServer()) return;
            // A fall has to be one of this rite's bosses...
            if (!_running || boss.IsNone() || !Bosses.Remove(boss)) return;
            // ...and the fight only moves on once all of them have fallen.
            if (Bosses.Count > 0 || _phase != Phase.Fighting) return;

            // Tell runs before _current moves on, so the message names the boss that fell.
            Tell(true);

            // Falls that arrive while a re-rise is still Rising don't advance the fight, because
            // the re-risen copies still have to fall.
            _current++;
            if (_current >= Picked.Count) Stop(Ending.Survived);
            else Rest(Mathf.Max(0f, PluginConfig.RagnarokPause.Value));
        }

        /// <summary>
        /// A boss was lost out of the rite, which is as good as slain; it is taken away.
        /// </summary>
        private static void RPC_Lost(long sender, ZDOID boss)
        {
            if (!IsServer()) return;
            if (!_running || boss.IsNone() || !Bosses.Contains(boss)) return;

            // The log has to come first. RPC_Down may move _current on, or through Stop clear
            // Picked, after which this lookup would fail.
            Plugin.ModLogger.LogWarning($"Ragnarök Rite: {Roster[Picked[_current]].Prefab} was lost out of the Blood Grounds; it counts as slain.");
            RPC_Down(sender, boss);
            TakeAway(boss);
        }

        /// <summary>
        /// A boss that disappeared without falling shouldn't stall the rite forever: it rises
        /// again after a bit.
        /// </summary>
        private static void CheckLost()
        {
            // Runs every frame while fighting. A boss whose ZDO the server no longer has counts as
            // missing.
            var missing = new List<ZDOID>();
            foreach (var boss in Bosses)
                if (ZDOMan.instance.GetZDO(boss) == null) missing.Add(boss);

            if (missing.Count == 0)
            {
                _lostSince = -1;
                return;
            }

            // The grace is measured from the first frame anything was missing, and it resets once
            // nothing is.
            if (_lostSince < 0) _lostSince = Time.time;
            if (Time.time - _lostSince < LostGrace) return;

            Plugin.ModLogger.LogWarning($"Ragnarök Rite: {missing.Count} {Roster[Picked[_current]].Prefab} gone without falling; they rise again.");
            foreach (var boss in missing) Bosses.Remove(boss);
            // Only the missing copies rise again.
            Rise(missing.Count);
        }

        private static void Tell(bool fell)
        {
            var message = new ZPackage();
            message.Write(Roster[Picked[_current]].Prefab);
            // Counting starts at 1 here, so the second of three bosses is sent as 2 and 3.
            message.Write(_current + 1);
            message.Write(Picked.Count);
            message.Write(fell);
            message.Write(_center);
            message.Write(_bossAt);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "TempestRite_RagnarokBoss", message);
        }

        /// <summary>
        /// The rite ends when its obliterator is gone, or when nobody has been inside for a while.
        /// </summary>
        private static bool CheckBroken()
        {
            // When no obliterator was found at the start, losing it can't end the rite.
            if (!_obliterator.IsNone() && ZDOMan.instance.GetZDO(_obliterator) == null)
            {
                Stop(Ending.Obliterator);
                return true;
            }
            if (PlayersInside().Count > 0) { _emptySince = -1; return false; }

            if (_emptySince < 0) _emptySince = Time.time;
            if (Time.time - _emptySince < FallenGrace) return false;

            Stop(Ending.Fallen);
            return true;
        }

        /// <summary>
        /// Ends everything; after a won rite the treasure is rolled and put into the obliterator.
        /// </summary>
        private static void Stop(Ending ending)
        {
            _running = false;
            // Under TimeUp the weather is already over, so it is neither ended nor broadcast
            // again.
            if (WeatherState.IsActive(WeatherKind.Ragnarok))
            {
                WeatherState.End(WeatherKind.Ragnarok);
                WeatherSync.Broadcast();
            }

            Reward.Clear();
            // Only a won rite has treasure. RollReward has to run before Picked is cleared further
            // down.
            if (ending == Ending.Survived) RollReward();

            Plugin.ModLogger.LogInfo($"Ragnarök Rite ended ({ending}) with {_current} of {Picked.Count} bosses slain" +
                      (Reward.Count > 0
                          ? ", treasure chests: " + string.Join(" | ", Reward.Select(chest => $"{chest.Name}: {string.Join(", ", chest.Loot.Select(reward => $"{reward.Count} {reward.Item}"))}")) + "."
                          : "."));

            ZRoutedRpc.instance?.InvokeRoutedRPC(0, "TempestRite_RagnarokEnded", (int)ending, Reward.Count > 0, _center);
            IncursionArena.SweepOnServer(_center, Radius, LanleRel.TempestRite.Settings.Constants.Messages.RagnarokName);

            // _current and Picked are used by the log above, so they are cleared only after it.
            Bosses.Clear();
            Picked.Clear();
            _current = 0;

            if (Reward.Count > 0)
            {
                // A won rite can have lost track of its obliterator, so it is looked up again at
                // the centre.
                if (_obliterator.IsNone() || ZDOMan.instance.GetZDO(_obliterator) == null)
                    _obliterator = FindObliterator(_center);
                _rewardAt = _obliterator;
                _rewardTries = 0;
                _nextReward = 0;
                GiveRewardLater();
            }
        }

        /// <summary>
        /// Each slain boss's loot from the settings, scaled by its stars and by the party inside.
        /// </summary>
        private static void RollReward()
        {
            var problems = new List<string>();
            var party = PartyMultiplier();
            foreach (var pick in Picked)
            {
                var boss = Roster[pick];
                var tiers = new List<RagnarokLoot.Tier>();
                foreach (var line in PluginConfig.RagnarokBossLootOf(boss.Prefab))
                {
                    // Cleared for each line, so every warning lists only the problems of that
                    // line.
                    problems.Clear();
                    tiers.Add(RagnarokLoot.ParseTier(line, problems));
                    foreach (var problem in problems)
                        Plugin.ModLogger.LogWarning($"Ragnarök Rite: couldn't read \"{problem}\" in {boss.Prefab}'s Loot settings: use Item: Min-Max.");
                }

                var starMultiplier = RagnarokLoot.StarMultiplier(RagnarokPower.Stars(pick, _strongest),
                    PluginConfig.RagnarokLootPerStar.Value);
                // Every boss gets the same party factor. A boss whose loot comes out empty gets no
                // chest.
                var loot = RagnarokLoot.BossLoot(tiers, starMultiplier * party, () => UnityEngine.Random.value);
                if (loot.Count > 0) Reward.Add((boss.Prefab, loot));
            }
        }

        private static float PartyMultiplier()
        {
            // At least one player is counted, even when nobody is inside by the time the rite
            // ends.
            var players = Math.Max(1, PlayersInside().Count);
            var multiplier = PartyReward.Multiplier(players, PluginConfig.RagnarokRewardPerPlayer.Value,
                PluginConfig.RagnarokMaxPlayers.Value);
            Plugin.ModLogger.LogInfo($"Ragnarök Rite: {players} players inside, treasure x{multiplier:0.##}.");
            return multiplier;
        }

        /// <summary>
        /// Puts the treasure into the obliterator once someone has it loaded; retried a while,
        /// then given up.
        /// </summary>
        private static void GiveRewardLater()
        {
            if (Reward.Count == 0) return;
            // The treasure waits while a new rite runs.
            if (_running) return;
            if (Time.time < _nextReward) return;
            _nextReward = Time.time + RewardRetry;

            var peek = _rewardAt.IsNone() ? null : ZDOMan.instance.GetZDO(_rewardAt);
            if (peek == null)
            {
                Plugin.ModLogger.LogWarning("Ragnarök Rite: no obliterator to put the treasure in.");
                Reward.Clear();
                return;
            }
            // An owner of 0 means no peer has the obliterator loaded, so the treasure can't be put
            // in yet.
            if (peek.GetOwner() == 0)
            {
                if (++_rewardTries < RewardTries) return;
                Plugin.ModLogger.LogWarning("Ragnarök Rite: nobody has the obliterator loaded; the treasure is lost.");
                Reward.Clear();
                return;
            }

            TreasureChests.Send(peek, "Ragnarök Rite", Reward.ToList());
            Reward.Clear();
        }

        /// <summary>Always the config as it is now.</summary>
        private static float Radius => PluginConfig.Radius(WeatherKind.Ragnarok);

        /// <summary>The owners of every living character within the rite's radius.</summary>
        private static List<long> PlayersInside()
        {
            var found = new List<long>();
            var radius = Radius;
            foreach (var character in ZNet.instance.GetAllCharacterZDOS())
            {
                // The owner is the peer that has the character. A peer counts once, whichever of
                // its characters is inside, and unowned characters are skipped.
                if (character.GetBool(ZDOVars.s_dead, false) || Utils.DistanceXZ(character.GetPosition(), _center) > radius) continue;
                var owner = character.GetOwner();
                if (owner != 0 && !found.Contains(owner)) found.Add(owner);
            }
            return found;
        }

        /// <summary>
        /// Takes a boss's ZDO over and destroys it.
        /// </summary>
        private static void TakeAway(ZDOID boss)
        {
            var peek = boss.IsNone() ? null : ZDOMan.instance.GetZDO(boss);
            if (peek == null) return;
            // The server takes ownership first, so the destroy acts on a ZDO it owns.
            peek.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(peek);
        }

        private static ZDOID FindObliterator(Vector3 at)
        {
            var found = new List<ZDO>();
            // Only the zone holding the point is searched, and a match has to lie within 2 m of it
            // horizontally. The first match wins.
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), found, new HashSet<ZoneSystem.SectorIndex>());
            var prefab = ObliteratorPrefab.GetStableHashCode();
            foreach (var zdo in found)
                if (zdo.GetPrefab() == prefab && Utils.DistanceXZ(zdo.GetPosition(), at) < 2f)
                    return zdo.m_uid;
            return ZDOID.None;
        }

        private static bool IsServer() => ZNet.instance && ZNet.instance.IsServer();

        private static readonly HashSet<long> Asked = new HashSet<long>();
        private static readonly Dictionary<long, HashSet<string>> Answers = new Dictionary<long, HashSet<string>>();

        /// <summary>
        /// This is not readonly, because Ask replaces it with a fresh read.
        /// </summary>
        private static List<BossRoster.Boss> Roster = new List<BossRoster.Boss>();

        private static readonly List<int> Picked = new List<int>();
        private static readonly HashSet<ZDOID> Bosses = new HashSet<ZDOID>();
        private static float _lostSince = -1;
        private static ZDOID _obliterator = ZDOID.None;
        private static float _emptySince = -1;
        private static ZDOID _rewardAt = ZDOID.None;

        /// <summary>
        /// The treasure: one chest per boss, named after it, with its loot.
        /// </summary>
        private static readonly List<(string Name, List<(string Item, int Count)> Loot)> Reward =
            new List<(string Name, List<(string Item, int Count)> Loot)>();
        /// <summary>
        /// How many times the treasure has waited for someone to have the obliterator loaded.
        /// </summary>
        private static int _rewardTries;

        /// <summary>
        /// Due again at this point; 0 until the first one.
        /// </summary>
        private static float _nextReward;

        private enum Phase { Asking, Rising, Fighting, Resting }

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
            TooEarly
        }

        private static bool _running;
        private static Vector3 _center;

        private static Phase _phase = Phase.Asking;

        private static float _phaseUntil;

        /// <summary>The next once-a-second check (<see cref="Update"/>).</summary>
        private static float _nextCheck;
        /// <summary>
        /// This is an index into Roster, the same kind of value the entries of Picked hold.
        /// </summary>
        private static int _strongest;

        /// <summary>The index into the picked bosses of the one fighting now.</summary>
        private static int _current;

        /// <summary>Where the current boss rose.</summary>
        private static Vector3 _bossAt;

        /// <summary>How many copies the current rise asks for.</summary>
        private static int _rising;

        /// <summary>
        /// A spawn that comes in has to carry this rise's ticket, not a late one from before.
        /// </summary>
        private static int _ticket;

        /// <summary>Whether the players have been told the current boss has risen.</summary>
        private static bool _told;

        private static int _spawnTries;
    }
}
