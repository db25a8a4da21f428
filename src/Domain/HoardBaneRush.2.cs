/*
 * Runs one round of the Hoard-Bane rite on the server as a static state machine that Update
 * advances every frame. Performed raises a flag, and Update then calls Begin. Begin picks the
 * encounter from a key item burnt at the centre and calls Ask, which questions the players inside
 * the aura. Pick runs on the last answer or on the deadline; it sets each boss's power, and Rise
 * then sends a ticketed spawn request to one client. RPC_Spawned records the spawned mobs, after
 * which RPC_Down, RPC_Lost and CheckGone feed the elite and boss counts. Stop ends the round, and
 * GiveRewardLater then sends any treasure or returned chest to whoever owns the obliterator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LanleRel.TempestRite.Domain;

/// <summary>
///     Runs the Hoard-Bane Rite on the server. When the rite takes effect at the obliterator, the players
///     inside its aura are asked which bosses they have slain, and the strongest of them sets the bosses'
///     power. The encounter's bosses then rise together with elites. The bosses stay shielded until every
///     elite has fallen, and followers are topped up while the fight lasts. When every boss has fallen, the
///     treasure is rolled and put into the obliterator. Any other ending returns the burnt key item.
/// </summary>
internal static class HoardBaneRush
{
    /// <summary>
    /// Ask sets Asking, Rise sets Rising and RPC_Spawned sets Fighting; Step reads the phase to
    /// decide which timer it checks.
    /// </summary>
    private enum Phase
    {
        Asking,
        Rising,
        Fighting
    }

    /// <summary>
    /// Tell writes the member's int value into its packet, so reordering the members changes what
    /// is sent.
    /// </summary>
    internal enum News
    {
        EliteFell,
        ShieldBroke,
        BossFell,
        BossReturns
    }

    /// <summary>
    /// Stop sends the int value of the ending to everybody. Only Survived rolls treasure; every
    /// other ending hands the burnt key item back.
    /// </summary>
    internal enum Ending
    {
        Survived,
        Obliterator,
        Fallen,
        Ended,
        TimeUp,
        NoOne,
        NoSpawn
    }

    private const string Feature = "Hoard-Bane Rite";
    private const string ObliteratorPrefab = "incinerator";
    /// <summary>
    /// All timings are in seconds of Time.time. CheckBroken and CheckGone run at most once per
    /// CheckInterval.
    /// </summary>
    private const float CheckInterval = 1f;
    /// <summary>
    /// How long the aura may stay without a living player before the round ends as Fallen.
    /// </summary>
    private const float FallenGrace = 5f;
    private const float AskWait = 4f;
    /// <summary>
    /// Each Rise waits SpawnWait for a reply. With SpawnTries at 5, the requests go out at tries 0
    /// to 4, and the fifth timeout ends the round as NoSpawn.
    /// </summary>
    private const float SpawnWait = 8f;
    private const int SpawnTries = 5;
    private const float LostGrace = 5f;
    private const float UnshieldInterval = 3f;
    /// <summary>
    /// The reward waits up to 24 ownerless checks, five seconds apart, for someone to own the
    /// obliterator, which is about two minutes.
    /// </summary>
    private const float RewardRetry = 5f;
    private const int RewardTries = 24;

    /// <summary>
    /// _performed is set by Performed and used up by Begin; _running stays true from Begin until
    /// Stop.
    /// </summary>
    private static bool _running;
    private static bool _performed;
    private static Vector3 _center;
    private static ZDOID _obliterator = ZDOID.None;
    /// <summary>
    /// A value of -1 means the aura was not empty at the last check.
    /// </summary>
    private static float _emptySince = -1f;

    /// <summary>
    /// Asked holds the peers that were questioned, and Answers holds their replies. Pick runs once
    /// Answers has caught up with Asked or the ask deadline passes.
    /// </summary>
    private static readonly HashSet<long> Asked = [];
    private static readonly Dictionary<long, HashSet<string>> Answers = [];
    private static List<BossRoster.Boss> Roster = [];
    /// <summary>
    /// The index into Roster of the last entry in BossRoster.Slain's slain list, or -1 when nobody
    /// reported a slain boss; it drives power and treasure strength.
    /// </summary>
    private static int _strongest = -1;
    /// <summary>
    /// Holds one (health, damage) multiplier per entry of Fight.Bosses, in the same order, and is
    /// sent with every Rise.
    /// </summary>
    private static readonly List<(float health, float damage)> Power = [];

    private static readonly Dictionary<ZDOID, string> Elites = []; // ZDOID -> elite prefab
    private static readonly Dictionary<ZDOID, int> Bosses = []; // ZDOID -> boss index
    /// <summary>
    /// Records when each tracked mob's ZDO was first seen missing, so a short absence is forgiven.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> GoneSince = [];
    private static readonly List<ZDOID> Followers = [];
    /// <summary>
    /// The boss indices of the pending Rise, kept so that a timeout can resend exactly the same
    /// request.
    /// </summary>
    private static readonly List<int> RisingBosses = [];

    private static Phase _phase;
    private static float _phaseUntil;
    private static float _nextCheck;
    private static string? _chest;
    private static Vector3 _chestAt;
    private static long _chestBy;
    private static string? _burnt;
    private static long _burntBy;
    /// <summary>
    /// Both values are picked once in Begin and resent on every Rise and Reinforce, so retries
    /// spawn the same encounter at the same angle.
    /// </summary>
    private static int _encounter; // HoardBaneLoot.Encounters index
    private static float _angle;

    /// <summary>
    /// A value of 0 turns reinforcements off; only a successful full rise starts the 30-second
    /// cadence.
    /// </summary>
    private static float _nextReinforce;
    private static int _reinforceTicket;

    private static int _elitesTotal;
    private static int _elitesSlain;
    private static bool _shieldBroken;
    private static float _nextUnshield;
    /// <summary>
    /// Rise bumps this before every request, so RPC_Spawned can reject a reply to an older request.
    /// </summary>
    private static int _ticket;
    private static int _spawnTries;
    private static bool _risingAll;

    /// <summary>
    /// _rewardAt is the obliterator ZDO the reward goes into; Reward is filled by Stop and emptied
    /// by GiveRewardLater.
    /// </summary>
    private static ZDOID _rewardAt = ZDOID.None;
    private static readonly List<(string item, int amount)> Reward = [];
    private static int _rewardTries;
    private static float _nextReward;

    internal static bool Active => WeatherState.IsActive(WeatherKind.HoardBane);

    private static float Radius => PluginConfig.Radius(WeatherKind.HoardBane);

    /// <summary>
    /// The routed RPC names must match the names clients invoke; the argument types must match what
    /// the senders write.
    /// </summary>
    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<string, Vector3>("TempestRite_HoardBaneChest", RPC_Chest);
        rpc.Register<ZPackage>("TempestRite_HoardBaneSpawned", RPC_Spawned);
        rpc.Register<ZPackage>("TempestRite_HoardBaneReinforced", RPC_Reinforced);
        rpc.Register<ZDOID>("TempestRite_HoardBaneDown", RPC_Down);
        rpc.Register<ZDOID>("TempestRite_HoardBaneLost", RPC_Lost);
    }

    /// <summary>Host-only: forget everything about the current round.</summary>
    internal static void ClearSession()
    {
        // _encounter and _angle are not reset here; Begin always sets them before they are read.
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
    }

    /// <summary>Client: tells the server which key item was burnt in the obliterator at this spot.</summary>
    internal static void SendChest(string chest, Vector3 at)
    {
        // A host acting as its own server records the chest directly under its own peer id,
        // without a round trip through RPC_Chest.
        if (ZRoutedRpc.instance == null) return;
        if (IsServer()) SetChest(chest, at, ZRoutedRpc.instance.m_id);
        else
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TempestRite_HoardBaneChest",
                chest, at);
    }

    private static void RPC_Chest(long sender, string chest, Vector3 at)
    {
        if (!IsServer()) return;
        // A chest is accepted only if its name matches one of the Hoard-Bane key items, ignoring
        // case. Anything else is logged and dropped.
        foreach (string item in ObliteratorKeys.Items(WeatherKind.HoardBane))
            if (string.Equals(item, chest, StringComparison.OrdinalIgnoreCase))
            {
                SetChest(chest, at, sender);
                return;
            }

        Plugin.ModLogger.LogWarning($"{Feature}: ignored a chest that is not one of its key items ({chest}).");
    }

    /// <summary>
    /// The last report wins. Begin uses it only when it lies near the centre, and then clears it.
    /// </summary>
    private static void SetChest(string chest, Vector3 at, long by)
    {
        _chest = chest;
        _chestAt = at;
        _chestBy = by;
    }

    /// <summary>Server: a Rite just took effect; starts the Hoard-Bane round or stops it for a Sanctuary.</summary>
    internal static void Performed(WeatherKind kind)
    {
        // A Sanctuary stops a running round as Ended. HoardBane only sets the flag, and the next
        // Update starts the round.
        if (!IsServer()) return;
        if (kind == WeatherKind.Sanctuary)
        {
            if (_running) Stop(Ending.Ended);
        }
        else if (kind == WeatherKind.HoardBane)
            _performed = true;
    }

    /// <summary>Server: drives a live round - periodic checks for a lost aura, obliterator or mob, the phase steps, and the reward, later.</summary>
    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature) || !IsServer() || ZDOMan.instance == null) return;
        try
        {
            // Runs before the Active check so that treasure from a round that already ended keeps
            // being delivered after the weather is gone.
            GiveRewardLater();

            if (!Active)
            {
                if (_running) Stop(Ending.TimeUp);
                return;
            }

            // Active weather with no Performed flag was not started in this session, so Abandon
            // ends it at once.
            if (!_running)
            {
                if (_performed) Begin();
                else Abandon();
                return;
            }

            // CheckBroken returns true after it has called Stop. CheckGone can also stop the round
            // through BossFell, hence the second check.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + CheckInterval;
                if (CheckBroken()) return;
                CheckGone();
                if (!_running) return;
            }

            Step();
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    private static void Abandon()
    {
        // _running is set only so that Stop goes through its normal ending path: ending the
        // weather, broadcasting the ending and sweeping the arena.
        _center = WeatherState.Position(WeatherKind.HoardBane);
        Plugin.ModLogger.LogInfo($"{Feature}: still going on from before the server started; it ends.");
        _running = true;
        Stop(Ending.Ended);
    }

    private static void Begin()
    {
        _running = true;
        _performed = false;
        _center = WeatherState.Position(WeatherKind.HoardBane);
        _obliterator = FindObliterator(_center);
        _emptySince = -1f;
        _nextCheck = Time.time + CheckInterval;
        ClearFight();

        // The burnt chest counts only within 2 m (XZ) of the centre. At 1.5 m it is used; at 3 m,
        // chest is null. Either way the stored chest is cleared, so an old burn cannot feed a
        // later round.
        string? chest = _chest != null && Utils.DistanceXZ(_chestAt, _center) < 2f ? _chest : null;
        _chest = null;
        _burnt = chest;
        // The burner is copied even when chest is null; it is read only when a chest goes back.
        _burntBy = _chestBy;
        _encounter = HoardBaneLoot.EncounterFor(chest, ObliteratorKeys.Items(WeatherKind.HoardBane), n => Random.Range(0, n));
        _angle = Random.Range(0f, 360f);

        EndRaidHere();
        Ask();
    }

    private static HoardBaneLoot.Encounter Fight => HoardBaneLoot.Encounters[_encounter];

    private static void EndRaidHere()
    {
        RandEventSystem? system = RandEventSystem.instance;
        RandomEvent? random = system ? system!.m_randomEvent : null;
        // The raid ends only if its range circle plus the aura radius reaches the centre. For
        // example, with a range of 50, a radius of 30 and the raid 70 m away, 70 ≤ 80, so the raid
        // is reset.
        if (random == null || Utils.DistanceXZ(random.m_pos, _center) > random.m_eventRange + Radius) return;
        Plugin.ModLogger.LogInfo($"{Feature}: ended the raid {random.m_name}.");
        system!.ResetRandomEvent();
    }

    // Phase 1 ------------------------------------------------------------
    private static void Ask()
    {
        _phase = Phase.Asking;
        _phaseUntil = Time.time + AskWait;
        Asked.Clear();
        Answers.Clear();
        // The roster is read afresh each round; its indices are what the answers and _strongest
        // refer to.
        Roster = BossRoster.Read(Constants.Messages.HoardBaneName);
        ZPackage question = BossRoster.AskPackage(Roster);
        Asked.UnionWith(PlayersInside());
        // If nobody alive is inside when asking starts, the round ends as NoOne before any
        // question is sent.
        if (Asked.Count == 0)
        {
            Stop(Ending.NoOne);
            return;
        }

        // Sends from a copy and stops early once the round has stopped or left Asking, since Asked
        // and _phase can change while the questions go out.
        foreach (long peer in new List<long>(Asked))
        {
            if (!_running || _phase != Phase.Asking) break;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TempestRite_RagnarokAsk", question, _center);
        }
    }

    /// <summary>Server: a player inside the aura answered; once everyone asked has answered, the bosses rise.</summary>
    internal static bool Answered(long sender, HashSet<string> keys)
    {
        // Late answers, answers from peers that were not asked, and answers after Pick are refused
        // with false. A repeated answer overwrites the earlier one without raising the count.
        if (!_running || _phase != Phase.Asking || !Asked.Contains(sender)) return false;
        Answers[sender] = keys;
        if (Answers.Count >= Asked.Count) Pick();
        return true;
    }

    private static void Pick()
    {
        // Reached from Answered once everyone has replied, or from Step at the ask deadline; peers
        // that did not reply are simply left out.
        List<int> slain = new(), kept = new();
        BossRoster.Slain(Roster, Answers.Values, slain, kept);
        _strongest = slain.Count > 0 ? slain[^1] : -1;

        if (Answers.Count < Asked.Count)
            Plugin.ModLogger.LogInfo($"{Feature}: {Asked.Count - Answers.Count} players inside didn't answer (no mod?); left out.");

        Power.Clear();
        // One power entry per boss, in Fight.Bosses order, so Rise can index Power by boss number.
        foreach (string prefab in Fight.Bosses) Power.Add(Strength(prefab));

        // Announces the bosses, the elite count and the centre to everybody before the first spawn
        // request goes out.
        ZPackage package = new();
        package.Write(Fight.Bosses.Length);
        foreach (string prefab in Fight.Bosses) package.Write(prefab);
        package.Write(Fight.Elites.Length);
        package.Write(_center);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneBegun", package);

        Plugin.ModLogger.LogInfo($"{Feature}: {string.Join(" & ", Fight.Bosses)} comes for {Fight.Chest}, as strong as {(_strongest < 0 ? "no boss slain" : Roster[_strongest].Prefab)}: {string.Join(", ", Power.ConvertAll(p => $"health x{p.health:0.##}, damage x{p.damage:0.##}"))}.");

        _spawnTries = 0;
        // The first rise asks for every boss, and _spawnTries is reset so the retry budget starts
        // fresh.
        Rise(true, []);
    }

    private static (float health, float damage) Strength(string prefab)
    {
        GameObject? cache = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        Character? character = cache ? cache!.GetComponent<Character>() : null;
        // Falls back to health x1.5 and damage x1.2 when the prefab has no Character, or when no
        // slain boss was reported.
        if (!character || _strongest < 0) return (1.5f, 1.2f);
        BossRoster.Boss boss = Roster[_strongest];
        // The health share compares this prefab's health and resistances with the strongest slain
        // boss's, split over the number of bosses. The damage share compares their damage.
        float healthShare = HoardBaneLoot.HealthMultiplier(character!.m_health, BossRoster.TakenBy(character), boss.Health, boss.Taken,
            PluginConfig.HoardBaneHealthShare.Value, Fight.Bosses.Length);
        float damageShare = HoardBaneLoot.DamageMultiplier(RagnarokPower.Damage(prefab, BossRoster.ReadDamage(cache!)), boss.Damage,
            PluginConfig.HoardBaneDamageShare.Value);
        return (healthShare, damageShare);
    }

    private static void Step()
    {
        switch (_phase)
        {
            case Phase.Asking:
                if (Time.time >= _phaseUntil)
                    Pick();
                break;
            case Phase.Rising:
                if (Time.time >= _phaseUntil)
                {
                    // The pre-increment counts the timeout before comparing, so SpawnTries bounds
                    // the total number of requests.
                    if (++_spawnTries >= SpawnTries)
                    {
                        Stop(Ending.NoSpawn);
                        return;
                    }

                    // Resends the same set of bosses with a new ticket, and a reply to the old
                    // request is then rejected.
                    Rise(_risingAll, [.. RisingBosses]);
                }

                break;
            case Phase.Fighting:
                // The unshield broadcast repeats every UnshieldInterval while the shield is down.
                if (_shieldBroken && Time.time >= _nextUnshield) Unshield();
                if (_nextReinforce > 0f && Time.time >= _nextReinforce)
                {
                    // Keeps a steady 30-second cadence: due at 100 and run at 100.2, the next is
                    // due at 130. If the frame comes at 200, 130 ≤ 200, so the next is due at 230
                    // instead.
                    _nextReinforce += 30f;
                    if (_nextReinforce <= Time.time) _nextReinforce = Time.time + 30f; // long pause - don't stampede
                    Reinforce();
                }

                break;
        }
    }

    private static void Rise(bool all, List<int> bosses)
    {
        // A full rise replaces the passed list with every boss index.
        if (all) bosses = [.. Enumerable.Range(0, Fight.Bosses.Length)];

        _phase = Phase.Rising;
        _phaseUntil = Time.time + SpawnWait;
        // The new ticket invalidates the replies to all earlier requests.
        _ticket++;
        _risingAll = all;
        RisingBosses.Clear();
        RisingBosses.AddRange(bosses);

        // With nobody inside for now, the next try comes at the deadline.
        List<long> peers = PlayersInside();
        if (peers.Count == 0) return;
        // Rotates the spawner across retries. With 3 peers inside, try 4 goes to peers[1].
        long peer = peers[_spawnTries % peers.Count];

        ZPackage package = new();
        package.Write(_ticket);
        package.Write(_encounter);
        package.Write(_center);
        package.Write(_angle);
        package.Write(all);
        package.Write(bosses.Count);
        foreach (int boss in bosses)
        {
            package.Write(boss);
            package.Write(Power[boss].health);
            package.Write(Power[boss].damage);
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TempestRite_HoardBaneSpawn", package);
    }

    /// <summary>
    /// The whole package is read first, so that a rejected reply can still have every creature it
    /// spawned destroyed.
    /// </summary>
    private static void RPC_Spawned(long sender, ZPackage package)
    {
        if (!IsServer()) return;
        int ticket = package.ReadInt();
        var elites = new List<(ZDOID, string)>();
        foreach (int i in Enumerable.Range(0, package.ReadInt())) elites.Add((package.ReadZDOID(), package.ReadString()));
        var bosses = new List<(ZDOID, int)>();
        foreach (int i in Enumerable.Range(0, package.ReadInt())) bosses.Add((package.ReadZDOID(), package.ReadInt()));
        var mobs = new List<ZDOID>();
        foreach (int i in Enumerable.Range(0, package.ReadInt())) mobs.Add(package.ReadZDOID());
        var adds = new List<ZDOID>();
        foreach (int i in Enumerable.Range(0, package.ReadInt())) adds.Add(package.ReadZDOID());

        // A reply from a stopped round, for an older ticket or outside Rising has all of its
        // creatures removed.
        if (!_running || ticket != _ticket || _phase != Phase.Rising)
        {
            foreach ((ZDOID id, string _) in elites) TakeAway(id);
            foreach ((ZDOID id, int _) in bosses) TakeAway(id);
            foreach (ZDOID id in mobs) TakeAway(id);
            foreach (ZDOID id in adds) TakeAway(id);
            return;
        }

        // A reply without any boss ends the round, after its elites, mobs and adds are removed.
        // The mobs list is only ever used for removal.
        if (bosses.Count == 0)
        {
            foreach ((ZDOID id, string _) in elites) TakeAway(id);
            foreach (ZDOID id in mobs) TakeAway(id);
            foreach (ZDOID id in adds) TakeAway(id);
            Stop(Ending.NoSpawn);
            return;
        }

        foreach ((ZDOID id, string prefab) in elites) Elites[id] = prefab;
        foreach ((ZDOID id, int which) in bosses) Bosses[id] = which;
        _phase = Phase.Fighting;
        _spawnTries = 0;

        // A partial rise for a returning boss only re-registers its mobs; the followers, the
        // reinforce timer and the elite total from the full rise stay as they were.
        if (!_risingAll) return;

        Followers.AddRange(adds);
        _nextReinforce = Time.time + 30f;
        _elitesTotal = elites.Count;
        // An encounter without elites breaks the shield as soon as it has risen.
        if (_elitesTotal == 0) BreakShield();
    }

    // Phase 2 ------------------------------------------------------------
    private static void RPC_Down(long sender, ZDOID id)
    {
        if (!IsServer() || !_running) return;
        if (id.IsNone()) return;
        // An elite is removed before it is counted, so a second report for the same id does
        // nothing. Ids that are not tracked are ignored.
        if (Elites.TryGetValue(id, out string prefab))
        {
            Elites.Remove(id);
            EliteFell(prefab);
        }
        else if (Bosses.TryGetValue(id, out int which))
            BossFell(id, which);
    }

    private static void RPC_Lost(long sender, ZDOID id)
    {
        if (!IsServer() || !_running) return;
        if (id.IsNone()) return;
        Lost(id);
    }

    /// <summary>Server: a tracked mob is gone; an elite counts as slain, a boss counts as slain once the shield is down and rises again otherwise.</summary>
    private static void Lost(ZDOID id)
    {
        GoneSince.Remove(id);
        if (Elites.TryGetValue(id, out string prefab))
        {
            Plugin.ModLogger.LogWarning($"{Feature}: elite {prefab} was lost; it counts as slain.");
            Elites.Remove(id);
            TakeAway(id);
            EliteFell(prefab);
            return;
        }

        if (!Bosses.TryGetValue(id, out int place)) return;

        // The boss's ZDO is removed if it still exists, so a stale copy cannot linger after a
        // respawn.
        TakeAway(id);
        if (_shieldBroken)
        {
            Plugin.ModLogger.LogWarning($"{Feature}: {Fight.Bosses[place]} was lost with its shield down; it counts as slain.");
            BossFell(id, place);
        }
        else
        {
            Plugin.ModLogger.LogWarning($"{Feature}: {Fight.Bosses[place]} was lost with elites still standing; it rises again.");
            Bosses.Remove(id);
            Tell(News.BossReturns, Fight.Bosses[place], 0, 0);
            _spawnTries = 0;
            // Merges the returning boss into a rise that is still pending, so that rise's bosses
            // are not dropped. A pending full rise stays full.
            List<int> asking = _phase == Phase.Rising ? [.. RisingBosses] : [];
            if (!asking.Contains(place)) asking.Add(place);
            Rise(_phase == Phase.Rising && _risingAll, asking);
        }
    }

    private static void EliteFell(string prefab)
    {
        _elitesSlain++;
        Tell(News.EliteFell, prefab, _elitesSlain, _elitesTotal);
        // The !_shieldBroken check keeps the shield from breaking a second time.
        if (_elitesSlain >= _elitesTotal && !_shieldBroken) BreakShield();
    }

    private static void BreakShield()
    {
        _shieldBroken = true;
        Unshield();
        Tell(News.ShieldBroke);
    }

    private static void Unshield()
    {
        _nextUnshield = Time.time + UnshieldInterval;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneUnshield", _center);
    }

    /// <summary>Server: a boss is down; the last one standing (and not already a returning rise) ends the Rite with a win.</summary>
    private static void BossFell(ZDOID id, int place)
    {
        Bosses.Remove(id);
        GoneSince.Remove(id);
        Tell(News.BossFell, Fight.Bosses[place]);
        // While a rise is pending, the count can be zero with bosses still to come, so the win
        // waits.
        if (Bosses.Count == 0 && _phase != Phase.Rising) Stop(Ending.Survived);
    }

    /// <summary>Server: any tracked mob whose ZDO has been missing for a while is lost.</summary>
    private static void CheckGone()
    {
        var gone = new List<ZDOID>();
        // Iterates over a snapshot, because Lost changes both dictionaries.
        foreach (ZDOID id in Elites.Keys.Concat(Bosses.Keys).ToList())
            if (ZDOMan.instance.GetZDO(id) != null)
            {
                GoneSince.Remove(id);
            }
            else
            {
                if (!GoneSince.TryGetValue(id, out float since)) GoneSince[id] = since = Time.time;
                // A mob first missing at t=10 is declared lost at the first check at or after
                // t=15. If it reappears in between, its timer is cleared.
                if (Time.time - since >= LostGrace) gone.Add(id);
            }

        foreach (ZDOID id in gone)
        {
            // An earlier Lost can end the round through BossFell; after that, the remaining ids
            // are left alone.
            if (!_running) return;
            Lost(id);
        }
    }

    /// <summary>Server: tell everybody where the fight stands; an elite's fall also carries where the bosses are.</summary>
    private static void Tell(News news, string prefab = "", int which = 0, int of = 0)
    {
        // The layout is news, prefab, which, of, centre, the positions of bosses found by their
        // ZDO (filled only for EliteFell), then the encounter's boss names.
        ZPackage package = new();
        package.Write((int)news);
        package.Write(prefab);
        package.Write(which);
        package.Write(of);
        package.Write(_center);
        List<Vector3> bosses = [];
        if (news == News.EliteFell)
            foreach (ZDOID id in Bosses.Keys)
            {
                ZDO? zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null) bosses.Add(zdo.GetPosition());
            }

        package.Write(bosses.Count);
        foreach (Vector3 place in bosses) package.Write(place);
        package.Write(Fight.Bosses.Length);
        foreach (string boss in Fight.Bosses) package.Write(boss);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneNews", package);
    }

    /// <summary>Server: every thirty seconds, top the followers up to two - placed as far from everyone as the aura allows.</summary>
    private static void Reinforce()
    {
        // Dead followers and followers whose ZDO is missing are dropped first. At most one is
        // requested per call, so the cap of two is reached over several calls.
        Followers.RemoveAll(id =>
        {
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            return zdo == null || zdo.GetBool(ZDOVars.s_dead);
        });
        if (Followers.Count >= 2) return;

        var peers = PlayersInsideAt();
        if (peers.Count == 0) return;
        // Positions are made relative to the centre, and the spot is kept within the radius minus
        // 6 m. For example, a radius of 30 gives 24, and a radius below 6 gives the centre.
        Vector2 away = HoardBaneLoot.FarthestFrom(peers.ConvertAll(p => new Vector2(p.at.x - _center.x, p.at.z - _center.z)),
            Mathf.Max(0f, Radius - 6f));
        Vector3 place = _center + new Vector3(away.x, 0f, away.y);
        // The peer nearest to the chosen spot is asked to spawn the follower.
        long closest = peers[0].peer;
        float closestScore = float.MaxValue;
        foreach ((long peer, Vector3 at) in peers)
        {
            float d = Utils.DistanceXZ(at, place);
            if (d >= closestScore) continue;
            closestScore = d;
            closest = peer;
        }

        ZPackage package = new();
        package.Write(++_reinforceTicket);
        package.Write(_encounter);
        package.Write(_center);
        package.Write(place);
        ZRoutedRpc.instance.InvokeRoutedRPC(closest, "TempestRite_HoardBaneReinforce", package);
    }

    private static void RPC_Reinforced(long sender, ZPackage package)
    {
        if (!IsServer()) return;
        int ticket = package.ReadInt();
        ZDOID id = package.ReadZDOID();
        // A follower that arrives after Stop, or answers an older reinforce request, is destroyed
        // instead of tracked.
        if (!_running || ticket != _reinforceTicket) TakeAway(id);
        else
        {
            if (!Followers.Contains(id)) Followers.Add(id);
        }
    }

    /// <summary>Server: true once the Rite has ended for losing the aura or the obliterator.</summary>
    private static bool CheckBroken()
    {
        // The obliterator is checked only if one was found at Begin.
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

        // The grace timer starts at the first empty check. If someone is inside at a later check,
        // it resets.
        if (_emptySince < 0) _emptySince = Time.time;
        if (Time.time - _emptySince < FallenGrace) return false;

        Stop(Ending.Fallen);
        return true;
    }

    private static void Stop(Ending ending)
    {
        _running = false;
        // Ends the weather only if it is still active; with TimeUp it has already ended.
        if (WeatherState.IsActive(WeatherKind.HoardBane))
        {
            WeatherState.End(WeatherKind.HoardBane);
            WeatherSync.Broadcast();
        }

        Reward.Clear();
        if (ending == Ending.Survived) RollReward();

        // Looks for the obliterator again if it was never found or its ZDO is gone, since the
        // reward and the returned chest go into it.
        if (_obliterator.IsNone() || ZDOMan.instance.GetZDO(_obliterator) == null) _obliterator = FindObliterator(_center);
        string? chest = ending == Ending.Survived ? null : _burnt;
        _burnt = null;
        // A chest that cannot go into an obliterator is handed straight back to the burner instead
        // of being queued as a reward.
        bool goneForGood = chest != null && _obliterator.IsNone();
        if (chest != null && !goneForGood) Reward.Add((chest, 1));

        Plugin.ModLogger.LogInfo($"{Feature} ended ({ending}) with {_elitesSlain} of {_elitesTotal} elites slain" +
            (Reward.Count > 0
                ? $", {(chest != null ? "the chest goes back" : "treasure")}: {string.Join(", ", Reward.ConvertAll(r => $"{r.amount} {r.item}"))}."
                : "."));

        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TempestRite_HoardBaneEnded", (int)ending,
            Reward.Count > 0, _center);
        if (goneForGood) GiveChestBack(chest!);
        IncursionArena.SweepOnServer(_center, Radius, Constants.Messages.HoardBaneName);
        ClearFight();
        // The reward is queued only after _running is false, which GiveRewardLater requires. The
        // first attempt happens at once.
        if (Reward.Count > 0)
        {
            _rewardAt = _obliterator;
            _rewardTries = 0;
            _nextReward = 0f;
            GiveRewardLater();
        }
    }

    /// <summary>Server: with no obliterator to put it back in, hand it back to whoever burnt it.</summary>
    private static void GiveChestBack(string chest)
    {
        // The chest goes back only if the burner is the server itself or a peer that is still
        // connected. An id of 0 means nobody was recorded.
        if (_burntBy == 0 || _burntBy != ZRoutedRpc.instance.m_id && ZNet.instance.GetPeer(_burntBy) == null)
        {
            Plugin.ModLogger.LogWarning($"{Feature}: no obliterator, and whoever burnt {chest} is gone; it is lost.");
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(_burntBy, "TempestRite_HoardBaneChestBack", chest);
    }

    private static void RollReward()
    {
        List<string> parseErrors = [];
        var rewards = new List<(string item, int amount)>();

        // Clamps the encounter to the configured lists. For example, encounter 5 with 3 entries
        // uses entry 2 for coins, treasure and rolls.
        int coinList = Mathf.Clamp(_encounter, 0, PluginConfig.HoardBaneCoins.Length - 1);
        var coins = RagnarokLoot.Parse(PluginConfig.HoardBaneCoins[coinList].Value, parseErrors);
        // Only the first parsed coin entry is used.
        if (coins.Count > 0) rewards.Add((coins[0].Item, HoardBaneLoot.Amount(coins[0], Random.value)));

        var treasure = RagnarokLoot.Parse(PluginConfig.HoardBaneTreasure[coinList].Value, parseErrors);
        // Every treasure roll uses the same strength, taken from the strongest slain boss's place
        // in the roster; it is 0 when none was slain.
        float strength = _strongest < 0 ? 0f : RagnarokLoot.Strength(_strongest, Roster.Count);
        List<float> strengths = [];
        for (int roll = 0; roll < PluginConfig.HoardBaneTreasureRolls[coinList].Value; roll++)
            strengths.Add(strength);
        rewards.AddRange(RagnarokLoot.Roll(
            treasure,
            strengths,
            () => Random.value));

        foreach (RagnarokLoot.Treasure idol in HoardBaneLoot.PickIdols(
                     HoardBaneLoot.ParseIdols(PluginConfig.HoardBaneIdols.Value, parseErrors),
                     Roster.ConvertAll(r => r.Prefab),
                     _strongest))
            rewards.Add((idol.Item, HoardBaneLoot.Amount(idol, Random.value)));

        foreach (string error in parseErrors)
            Plugin.ModLogger.LogWarning($"{Feature}: couldn't read \"{error}\" in its Coins, Treasure or Idols setting.");

        // Merges duplicates by exact item name and skips amounts of zero or less.
        foreach ((string item, int amount) in rewards)
            if (amount > 0)
            {
                int i = Reward.FindIndex(r => r.item == item);
                if (i < 0) Reward.Add((item, amount));
                else Reward[i] = (item, Reward[i].amount + amount);
            }

        // The players are counted after Stop has cleared _running, with at least 1, so an empty
        // aura still pays the single-player amount.
        int inside = Math.Max(1, PlayersInside().Count);
        float multiplier = PartyReward.Multiplier(inside, PluginConfig.HoardBaneRewardPerPlayer.Value);
        PartyReward.ScaleAll(Reward, multiplier, () => Random.value);
        Plugin.ModLogger.LogInfo($"{Feature}: {inside} players inside, treasure x{multiplier:0.##}.");
    }

    private static void GiveRewardLater()
    {
        // Runs at most once per RewardRetry, and only when the round is over and there is
        // something to give.
        if (Reward.Count == 0 || _running || Time.time < _nextReward) return;
        _nextReward = Time.time + RewardRetry;

        ZDO? zdo = _rewardAt.IsNone() ? null : ZDOMan.instance.GetZDO(_rewardAt);
        // If the obliterator's ZDO is gone, the reward is dropped rather than retried.
        if (zdo == null)
        {
            Plugin.ModLogger.LogWarning($"{Feature}: no obliterator to put the treasure in.");
            Reward.Clear();
            return;
        }

        long owner = zdo.GetOwner();
        // An owner of 0 means no client has the obliterator loaded, so the attempt only counts
        // toward RewardTries.
        if (owner == 0)
        {
            if (++_rewardTries >= RewardTries)
            {
                Plugin.ModLogger.LogWarning($"{Feature}: nobody has the obliterator loaded; the treasure is lost.");
                Reward.Clear();
            }

            return;
        }

        ZPackage package = new();
        package.Write(Reward.Count);
        foreach ((string item, int amount) in Reward)
        {
            package.Write(item);
            package.Write(amount);
        }

        // Targets the obliterator's ZDO on the client that owns it, then clears the reward. It is
        // sent once, without waiting for confirmation.
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "TempestRite_HoardBaneReward", package);
        Reward.Clear();
    }

    private static List<long> PlayersInside() => PlayersInsideAt().ConvertAll(p => p.peer);

    /// <summary>
    /// Counts living character ZDOs within the radius (XZ) of the centre. Each owning peer appears
    /// once, at the position of its first such ZDO, and ownerless ZDOs are skipped.
    /// </summary>
    private static List<(long peer, Vector3 at)> PlayersInsideAt()
    {
        var peers = new List<(long, Vector3)>();
        float radius = PluginConfig.Radius(WeatherKind.HoardBane);
        foreach (ZDO character in ZNet.instance.GetAllCharacterZDOS())
        {
            if (character.GetBool(ZDOVars.s_dead)) continue;
            if (Utils.DistanceXZ(character.GetPosition(), _center) > radius) continue;
            long peer = character.GetOwner();
            if (peer != 0 && !peers.Exists(p => p.Item1 == peer)) peers.Add((peer, character.GetPosition()));
        }

        return peers;
    }

    /// <summary>Server: take over a creature and destroy it.</summary>
    private static void TakeAway(ZDOID id)
    {
        ZDO? zdo = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
        if (zdo == null || !IsCreature(zdo)) return;
        // Takes ownership before destroying; only creatures pass, never players or tamed ones.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    private static bool IsCreature(ZDO zdo)
    {
        GameObject? prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        if (prefab == null || prefab.GetComponent<Character>() == null || prefab.GetComponent<Player>() != null) return false;
        return !zdo.GetBool(ZDOVars.s_tamed);
    }

    private static ZDOID FindObliterator(Vector3 at)
    {
        var found = new List<ZDO>();
        // Searches only the zone that contains the point, and returns the first obliterator within
        // 2 m (XZ), or None.
        ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), found, new HashSet<ZoneSystem.SectorIndex>());
        int prefab = ObliteratorPrefab.GetStableHashCode();
        foreach (ZDO zdo in found)
            if (zdo.GetPrefab() == prefab && Utils.DistanceXZ(zdo.GetPosition(), at) < 2f)
                return zdo.m_uid;
        return ZDOID.None;
    }

    private static bool IsServer() => ZNet.instance && ZNet.instance.IsServer();
}
