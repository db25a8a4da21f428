/*
 * Applies the effects of the player-centred rites to the local player and keeps, per rite kind, a
 * timed wait during which that rite is refused. Performed dispatches each kind to its handler. A
 * handler that succeeds changes the player, calls StartWait and queues an emote. Update drains
 * that emote queue through NextEmote, removes expired waits with a message, and saves the
 * remaining waits into the player's custom data, reloading them whenever the local player object
 * changes. Show broadcasts each sign as a routed RPC, and RPC_Shown on every non-dedicated peer
 * checks that the sender owns the character before playing the effect through KinshipFx.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using static LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Rites that favour the caller's own character rather than answering a region.
/// All of them act on the local player only, and each starts a wait before it can be received again.
/// </summary>
internal static class KinshipRites
{
    /// <summary>
    /// One running wait. EndTime is on the Time.time scale, Duration is the full length it started
    /// with, and CalledBy is the name stored with it.
    /// </summary>
    private sealed class Wait
    {
        /// <summary>
        /// Absolute time, so Save turns it into seconds remaining and Load adds those seconds to
        /// the current Time.time.
        /// </summary>
        internal float EndTime;
        internal float Duration;
        internal string CalledBy = string.Empty;
    }

    private const string Feature = "Kinship rites";
    /// <summary>
    /// Seconds between routine saves when nothing has changed.
    /// </summary>
    private const float SaveInterval = 5f;

    // Comfort level used while the Rested effect is applied.
    private const int SkalComfort = 3;

    // Emote names passed to Player.StartEmote.
    private const string ToastEmote = "toast";
    private const string RoarEmote = "roar";
    private const string FlexEmote = "flex";
    private const string CheerEmote = "cheer";

    /// <summary>
    /// Upper limit, from the moment it starts, on how long a started emote counts as the rite's
    /// own.
    /// </summary>
    private const float EmoteSeconds = 7f;
    /// <summary>
    /// Grace period before InEmote is expected to report true. It is also the minimum gap between
    /// two queued emotes.
    /// </summary>
    private const float EmoteStart = 0.75f;
    private const float StopSeconds = 4f; // how long to keep stopping before trying anyway

    /// <summary>
    /// Holds at most one wait per kind. Expired entries stay here until Update removes them, so
    /// readers must compare EndTime with Time.time.
    /// </summary>
    private static readonly Dictionary<WeatherKind, Wait> Waits = new Dictionary<WeatherKind, Wait>();
    private static Player? _owner;
    private static float _nextSave;
    private static bool _changed;
    /// <summary>
    /// A value of -1 means no rite emote is being tracked. Otherwise it is the time after which the
    /// player must actually be in an emote for the window to count.
    /// </summary>
    private static float _emoteFrom = -1f;
    private static float _emoteUntil;

    // Each rite signs itself with its own emote, played one after another.
    private static readonly Queue<PendingEmote> PendingEmotes = new Queue<PendingEmote>();
    private static float _nextEmoteAt;
    /// <summary>
    /// Deadline for waiting on a clear moment. A value of -1 means it has not been set for the
    /// emote at the head of the queue.
    /// </summary>
    private static float _stopBy = -1f;

    /// <summary>
    /// Reused buffers, cleared after each use. Ended collects keys during enumeration because Waits
    /// cannot be changed while it is being enumerated.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
    private static readonly List<WeatherKind> Ended = new List<WeatherKind>();

    internal static void Register(ZRoutedRpc rpc) =>
        rpc.Register<ZPackage>("TempestRite_KinshipShown", RPC_Shown);

    internal static void ClearSession()
    {
        Waits.Clear();
        _owner = null;
        _nextSave = 0f;
        _changed = false;
        _emoteFrom = -1f;
        _emoteUntil = 0f;
        PendingEmotes.Clear();
        _nextEmoteAt = 0f;
        _stopBy = -1f;
        KinshipFx.ClearSession();
    }

    /// <summary>
    /// True only while the local player is the one holding. Purely local presentation, so
    /// another player performing one of these has nothing waited on and the patches pass straight through.
    /// </summary>
    internal static bool IsActive(WeatherKind kind)
    {
        // A wait counts only if it exists, has not passed its EndTime, and a local player exists.
        return Waits.TryGetValue(kind, out Wait? wait) && Time.time < wait.EndTime && Player.m_localPlayer;
    }

    internal static float Remaining(WeatherKind kind)
    {
        if (!IsActive(kind))
        {
            return 0f;
        }

        return Waits[kind].EndTime - Time.time;
    }

    internal static float Duration(WeatherKind kind) => IsActive(kind) ? Waits[kind].Duration : 0f;

    internal static string CalledBy(WeatherKind kind) => IsActive(kind) ? Waits[kind].CalledBy : string.Empty;

    /// <summary>
    /// Skal's wait comes from its own setting in minutes, so a setting of 10 gives 600 s. Every
    /// other kind uses its config Seconds, and a missing config gives 0.
    /// </summary>
    private static float WaitSeconds(WeatherKind kind) =>
        kind == WeatherKind.Skal ? PluginConfig.SkalCooldown.Value * 60f : PluginConfig.For(kind)?.Seconds ?? 0f;

    internal static void StartWait(WeatherKind kind, string calledBy)
    {
        float seconds = WaitSeconds(kind);
        // A zero or negative length starts nothing and leaves any existing entry for the kind
        // untouched.
        if (seconds <= 0f)
        {
            return;
        }

        // Replaces any earlier wait of the same kind. Setting _changed makes the next Update save
        // at once.
        Waits[kind] = new Wait { EndTime = Time.time + seconds, Duration = seconds, CalledBy = calledBy };
        _changed = true;
    }

    /// <summary>
    /// True while the local player still has a rite emote queued or is performing one.
    /// </summary>
    internal static bool Holds(Character character)
    {
        // The cast to Player holds because only the local player gets past the comparison.
        return character == Player.m_localPlayer &&
            (PendingEmotes.Count > 0 || InRiteEmote((Player)character));
    }

    /// <summary>True while Holds.</summary>
    internal static bool Shielded(Character character) => Holds(character);

    private static bool InRiteEmote(Player me)
    {
        if (_emoteFrom < 0f)
        {
            return false;
        }

        // Say an emote starts at t=10, so the window runs from 10.75 to 17. At t=10.5 this is true
        // even before the animation reports. At t=12 it is true only while InEmote holds, and from
        // t=17 it is false.
        if (Time.time < _emoteUntil && (Time.time < _emoteFrom || me.InEmote()))
        {
            return true;
        }

        // Once the window lapses it is dropped, so a later, unrelated emote is not taken for the
        // rite.
        _emoteFrom = -1f;
        return false;
    }

    /// <summary>
    /// Clears queued and held actions every call. The freeing steps further down run only when an
    /// emote is waiting and none is playing.
    /// </summary>
    internal static void Settle(Player me)
    {
        me.m_autoRun = false;
        me.m_blocking = false;
        me.m_queuedAttackTimer = 0f;
        me.m_queuedSecondAttackTimer = 0f;
        me.m_queuedDodgeTimer = 0f;

        // Cancel a bow draw in progress directly.
        if (me.m_attackDrawTime > 0f)
        {
            // Sets the draw timer to -1 and switches off the weapon's draw animation flag, if the
            // weapon has one.
            me.m_attackDrawTime = -1f;
            string? drawState = me.GetCurrentWeapon()?.m_shared.m_attack.m_drawAnimationState;
            if (!string.IsNullOrEmpty(drawState))
            {
                me.m_zanim.SetBool(drawState, false);
            }
        }

        // With nothing queued, or the rite emote already under way, the player is left where they
        // are.
        if (PendingEmotes.Count == 0 || InRiteEmote(me))
        {
            return;
        }

        // Free the character from doodads, attachments and other emotes so the rite emote can start.
        // A sleeping character stays attached.
        if (me.GetDoodadController() != null)
        {
            me.StopDoodadControl();
        }

        if (me.IsAttached() && !me.m_sleeping)
        {
            me.AttachStop();
        }

        me.StopEmote();
    }

    /// <summary>
    /// All of these must hold before NextEmote starts an emote. If they do not hold, NextEmote
    /// waits up to StopSeconds.
    /// </summary>
    private static bool ReadyToEmote(Player me) =>
        me.CanMove() && !me.InAttack() && !me.IsDrawingBow() && !me.InDodge() && !me.IsAttached() && !me.IsAttachedToShip()
        && me.GetDoodadController() == null && !me.InEmote();

    /// <summary>
    /// Applies each rite a weather just performed to the local player and records what happened.
    /// </summary>
    internal static void Performed(IReadOnlyList<WeatherKind> kinds, Vector3 position, bool byLocalPlayer, string calledBy)
    {
        // An empty list or a disabled feature does nothing at all, not even the pillar effect.
        if (kinds.Count == 0 || PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            Player? me = Player.m_localPlayer;
            if (me == null || me.IsDead())
            {
                // With no living local player, every rite is dropped and no wait starts. Only a
                // pending rally horn is still marked done.
                foreach (WeatherKind kind in kinds)
                {
                    if (kind == WeatherKind.RallyHorn)
                    {
                        RallyPending.Done();
                    }
                }

                return;
            }

            foreach (WeatherKind kind in kinds)
            {
                // The pillar plays for every kind, including those whose handler refuses or
                // returns nothing.
                KinshipFx.Pillar(kind, position);
                // A kind without a handler gives an empty summary and so adds no news line.
                string summary = kind switch
                {
                    WeatherKind.Skal => Skal(me, calledBy),
                    WeatherKind.SkyCall => SkyCall(me, calledBy),
                    WeatherKind.AnvilSpark => AnvilSpark(me, calledBy),
                    WeatherKind.Eldhrimnir => Eldhrimnir(me, calledBy),
                    WeatherKind.RallyHorn => RallyHorn.Called(me, position, byLocalPlayer, calledBy),
                    _ => string.Empty
                };
                // Nothing visibly happened, so there is nothing to put in the log about it either.
                if (summary.Length > 0)
                {
                    RiteNews.Add(RiteNews.Told(kind, byLocalPlayer, calledBy, summary), RiteNews.Weight.Kinship, false);
                }
            }
        }
        catch (Exception exception)
        {
            // Reported under the same Feature name that PatchGuard.IsDisabled checks at the top.
            PatchGuard.Fail(Feature, exception);
        }
    }

    private static string Skal(Player me, string calledBy)
    {
        // The wait is checked first, so a player in a wait gets the waiting message even if
        // already rested.
        if (IsActive(WeatherKind.Skal))
        {
            return Messages.SkalWaiting;
        }

        // The Rested length comes from Skal's config Seconds, while the wait length comes from
        // SkalCooldown.
        float rested = PluginConfig.For(WeatherKind.Skal)?.Seconds ?? 0f;
        // With rested at 600 and 700 s left, nothing is applied and no wait starts. With 500 s
        // left, Rest runs.
        if (RestedLeft(me) >= rested)
        {
            return Messages.SkalRestedAlready;
        }

        Rest(me, rested);
        StartWait(WeatherKind.Skal, calledBy);
        QueueEmote(ToastEmote, WeatherKind.Skal);
        return Messages.SkalReceived;
    }

    private static float RestedLeft(Player me)
    {
        StatusEffect effect = me.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
        // Time left is ttl minus elapsed time, or 0 when the effect is absent.
        return effect ? effect.m_ttl - effect.m_time : 0f;
    }

    /// <summary>
    /// Applies Rested with comfort raised to at least SkalComfort around the one call,
    /// then extends it to the given seconds if it would run out sooner.
    /// </summary>
    private static void Rest(Player me, float seconds)
    {
        SEMan effects = me.GetSEMan();
        int comfort = me.m_comfortLevel;
        // Comfort 1 becomes 3 for the call and returns to 1. Comfort 5 stays 5. The finally block
        // restores it even if AddStatusEffect throws.
        me.m_comfortLevel = Mathf.Max(comfort, SkalComfort);
        try
        {
            effects.AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
        }
        finally
        {
            me.m_comfortLevel = comfort;
        }

        StatusEffect? rested = effects.GetStatusEffect(SEMan.s_statusEffectRested);
        // Asking for 600 s when 480 s remain sets ttl to 600 and elapsed time to 0. A longer
        // remaining time is kept as it is.
        if (rested && seconds > rested.m_ttl - rested.m_time)
        {
            rested.m_ttl = seconds;
            rested.m_time = 0f;
        }
    }

    /// <summary>
    /// Clears the guardian power cooldown so it can be used again.
    /// </summary>
    private static string SkyCall(Player me, string calledBy)
    {
        // A player without a guardian power selected gets a message and no wait.
        if (me.m_guardianSE == null)
        {
            return Messages.SkyCallNoPower;
        }

        if (IsActive(WeatherKind.SkyCall))
        {
            return Messages.SkyCallWaiting;
        }

        // A power that is already ready is not a use of the rite, so no wait starts.
        if (me.m_guardianPowerCooldown <= 0f)
        {
            return Messages.SkyCallReady;
        }

        me.m_guardianPowerCooldown = 0f;
        StartWait(WeatherKind.SkyCall, calledBy);
        // The power's name hash travels as the sign's detail value.
        QueueEmote(RoarEmote, WeatherKind.SkyCall, me.m_guardianSE.NameHash());
        return Messages.SkyCallRenewed;
    }

    /// <summary>
    /// Mends every worn item that can be repaired.
    /// </summary>
    private static string AnvilSpark(Player me, string calledBy)
    {
        if (IsActive(WeatherKind.AnvilSpark))
        {
            return Messages.AnvilSparkWaiting;
        }

        Worn.Clear();
        me.GetInventory().GetWornItems(Worn);
        int mended = 0;
        foreach (ItemDrop.ItemData item in Worn)
        {
            // Items that cannot be repaired are skipped and do not count.
            if (!item.m_shared.m_canBeReparied)
            {
                continue;
            }

            // Every repairable worn item is set to maximum and counted, whether or not it was
            // damaged.
            item.m_durability = item.GetMaxDurability();
            mended++;
        }
        Worn.Clear();

        // With no repairable worn item, no wait starts.
        if (mended == 0)
        {
            return Messages.AnvilSparkNothing;
        }

        StartWait(WeatherKind.AnvilSpark, calledBy);
        QueueEmote(FlexEmote, WeatherKind.AnvilSpark);
        return Messages.AnvilSparkRepaired;
    }

    /// <summary>
    /// Restores every eaten food to its full duration and values in place rather than adding more.
    /// </summary>
    private static string Eldhrimnir(Player me, string calledBy)
    {
        // The check for no food comes before the wait check, so an empty stomach reports that
        // first.
        List<Player.Food> foods = me.GetFoods();
        if (foods.Count == 0)
        {
            return Messages.EldhrimnirNoFood;
        }

        if (IsActive(WeatherKind.Eldhrimnir))
        {
            return Messages.EldhrimnirWaiting;
        }

        // Keep is clamped to 0..1. It is the share of each food's burn time that may be used
        // without counting.
        float keep = Mathf.Clamp01(PluginConfig.EldhrimnirFreeUse.Value);
        bool used = false;
        foreach (Player.Food food in foods)
        {
            ItemDrop.ItemData.SharedData food_ = food.m_item.m_shared;
            // With a burn time of 1200 and 900 left, 0.25 has been used. That counts with keep at
            // 0.2 but not at 0.3. A zero burn time is skipped, which also avoids dividing by zero.
            if (food_.m_foodBurnTime > 0f && 1f - (food.m_time / food_.m_foodBurnTime) > keep)
            {
                used = true;
            }
        }
        // No food has been used up beyond the free share: nothing is restored and no wait begins.
        if (!used)
        {
            return Messages.EldhrimnirFresh;
        }

        // Once any food is past the free share, every food is reset, including fresh ones.
        foreach (Player.Food food in foods)
        {
            ItemDrop.ItemData.SharedData food_ = food.m_item.m_shared;
            food.m_time = food_.m_foodBurnTime;
            food.m_health = food_.m_food;
            food.m_stamina = food_.m_foodStamina;
            food.m_eitr = food_.m_foodEitr;
        }

        // Called with zero elapsed time, so no further burn is charged while the food state is
        // updated.
        me.UpdateFood(0f, true);
        StartWait(WeatherKind.Eldhrimnir, calledBy);
        // The number of foods travels as the sign's detail value.
        QueueEmote(CheerEmote, WeatherKind.Eldhrimnir, foods.Count);
        return Messages.EldhrimnirReceived;
    }

    /// <summary>
    /// One queued sign: the emote name, the rite kind and the detail value passed on to Show.
    /// </summary>
    private sealed class PendingEmote
    {
        public PendingEmote(string emote, WeatherKind kind, int detail)
        {
            Emote = emote;
            Kind = kind;
            Detail = detail;
        }

        internal string Emote { get; }
        internal WeatherKind Kind { get; }
        internal int Detail { get; }
    }

    private static void QueueEmote(string emote, WeatherKind kind, int detail = 0)
    {
        // Only an empty queue resets the schedule, so the first emote may start at once. Later
        // ones keep the spacing already set.
        if (PendingEmotes.Count == 0)
        {
            _nextEmoteAt = Time.time;
            _stopBy = -1f;
        }

        PendingEmotes.Enqueue(new PendingEmote(emote, kind, detail));
    }

    /// <summary>
    /// Plays the next queued emote once the character is free, or gives up waiting after a while
    /// and only shows the sign. Each one is sent at its own moment so the performances stagger.
    /// </summary>
    private static void NextEmote(Player me)
    {
        // Emotes are spaced at least EmoteStart apart, and none starts while a rite emote is still
        // counted as active.
        if (Time.time < _nextEmoteAt || InRiteEmote(me))
        {
            return;
        }
        // The deadline is set on the first attempt. An attempt at t=20 gives up waiting at t=24.
        _stopBy = _stopBy < 0f ? Time.time + StopSeconds : _stopBy;

        bool clear = !me.IsDead() && ReadyToEmote(me);
        // Give up waiting for a clear moment eventually rather than leaving the rite unsigned.
        if (!clear && Time.time < _stopBy && !me.IsDead())
        {
            return;
        }

        PendingEmote target = PendingEmotes.Dequeue();
        _nextEmoteAt = Time.time + EmoteStart;
        _stopBy = -1f;

        // The active window is recorded only when the emote actually starts. Show runs either way.
        if (clear && me.StartEmote(target.Emote, true))
        {
            _emoteFrom = Time.time + EmoteStart;
            _emoteUntil = Time.time + EmoteSeconds;
        }

        Show(me, target.Kind, target.Detail);
    }

    internal static void Show(Player me, WeatherKind kind, int detail)
    {
        // No RPC system, or a character without a valid network view, sends nothing.
        if (ZRoutedRpc.instance == null || !me.m_nview || !me.m_nview.IsValid())
        {
            return;
        }

        ZPackage package = new ZPackage();
        package.Write(me.m_nview.GetZDO().m_uid);
        package.Write((int)kind);
        package.Write(detail);
        // Target 0L addresses every peer. The payload order of ZDOID, kind and detail must match
        // the reads in RPC_Shown.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_KinshipShown", package);
    }

    private static void RPC_Shown(long sender, ZPackage package)
    {
        // Dedicated servers have no visuals to show, so they ignore the sign.
        if (PatchGuard.IsDisabled(Feature) || !ZNetScene.instance || !ZNet.instance || ZNet.instance.IsDedicated())
        {
            return;
        }

        try
        {
            ZDOID id = package.ReadZDOID();
            WeatherKind kind = (WeatherKind)package.ReadInt();
            int detail = package.ReadInt();
            // Only the owner of the character may show a sign on it.
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            // A sign is dropped if the character's ZDO is unknown or its owner is not the peer
            // that sent it.
            if (zdo == null || zdo.GetOwner() != sender)
            {
                return;
            }

            GameObject instance = ZNetScene.instance.FindInstance(id);
            Player? me = instance ? instance.GetComponent<Player>() : null;
            // The character must exist in this peer's scene and be alive.
            if (me == null || me.IsDead())
            {
                return;
            }

            KinshipFx.Show(me, kind, detail);
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    /// <summary>
    /// Order per call: effects, owner change, the next emote, wait expiry, then saving.
    /// </summary>
    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            KinshipFx.Update();
            Player? me = Player.m_localPlayer;
            // A new or missing local player discards all waits and queued emotes, then loads the
            // new player's saved waits.
            if (me != _owner)
            {
                _owner = me;
                Waits.Clear();
                PendingEmotes.Clear();
                if (me)
                {
                    Load(me);
                }
            }

            if (!me)
            {
                return;
            }

            if (PendingEmotes.Count > 0)
            {
                NextEmote(me);
            }

            // A wait whose EndTime has passed is collected here and removed below, each with its
            // end message.
            foreach (KeyValuePair<WeatherKind, Wait> entry in Waits)
            {
                if (Time.time >= entry.Value.EndTime)
                {
                    Ended.Add(entry.Key);
                }
            }

            foreach (WeatherKind kind in Ended)
            {
                Waits.Remove(kind);
                _changed = true;
                PlayerMessages.TopLeft(EndedMessage(kind));
            }
            Ended.Clear();

            // Saved at once after a change, otherwise on the regular interval.
            if (_changed || Time.time >= _nextSave)
            {
                Save(me);
            }
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    /// <summary>Ends a running wait early and announces it, as the natural expiry does.</summary>
    internal static void EndWait(WeatherKind kind)
    {
        // Removing a kind that has no wait does nothing and shows no message.
        if (!Waits.Remove(kind))
        {
            return;
        }

        _changed = true;
        PlayerMessages.TopLeft(EndedMessage(kind));
    }

    /// <summary>
    /// Any kind without its own case gets the SkyCall end message.
    /// </summary>
    private static string EndedMessage(WeatherKind kind) => kind switch
    {
        WeatherKind.Skal => Messages.SkalEnded,
        WeatherKind.AnvilSpark => Messages.AnvilSparkEnded,
        WeatherKind.Eldhrimnir => Messages.EldhrimnirEnded,
        WeatherKind.RallyHorn => Messages.RallyHornEnded,
        _ => Messages.SkyCallEnded
    };

    /// <summary>
    /// Only these kinds are saved. A wait of any other kind is lost when the player changes.
    /// </summary>
    private static readonly Dictionary<WeatherKind, string> SaveKeys = new Dictionary<WeatherKind, string>
    {
        [WeatherKind.Skal] = "TempestRite_Skal",
        [WeatherKind.SkyCall] = "TempestRite_SkyCall",
        [WeatherKind.AnvilSpark] = "TempestRite_AnvilSpark",
        [WeatherKind.Eldhrimnir] = "TempestRite_Eldhrimnir",
        [WeatherKind.RallyHorn] = "TempestRite_RallyHorn"
    };

    private static void Save(Player player)
    {
        // Clearing _changed and moving the next save time here keeps Update from saving on every
        // call.
        _changed = false;
        _nextSave = Time.time + SaveInterval;
        foreach (KeyValuePair<WeatherKind, string> key in SaveKeys)
        {
            // A finished or missing wait removes its key, so stale entries do not load later.
            float remaining = Waits.TryGetValue(key.Key, out Wait? wait) ? wait.EndTime - Time.time : 0f;
            if (remaining <= 0f)
            {
                player.m_customData.Remove(key.Value);
                continue;
            }

            // The wait is non-null here because remaining is positive only when the lookup
            // succeeded.
            player.m_customData[key.Value] = Format(remaining, wait!.Duration, wait.CalledBy);
        }
    }

    /// <summary>
    /// Keys that are missing or fail TryParse are skipped. Each loaded wait restarts from the
    /// current time.
    /// </summary>
    private static void Load(Player player)
    {
        foreach (KeyValuePair<WeatherKind, string> key in SaveKeys)
        {
            if (player.m_customData.TryGetValue(key.Value, out string? text) &&
                TryParse(text, out float remaining, out float duration, out string calledBy))
            {
                Waits[key.Key] = new Wait
                {
                    EndTime = Time.time + remaining,
                    Duration = duration,
                    CalledBy = calledBy
                };
            }
        }
    }

    /// <summary>
    /// remaining 123.456, duration 600 and calledBy "a,b" become "123.5,600,a b". Commas and
    /// newlines in the name are replaced so the text always splits into three fields.
    /// </summary>
    internal static string Format(float remaining, float duration, string calledBy) =>
        remaining.ToString("0.#", CultureInfo.InvariantCulture) + "," +
        duration.ToString("0.#", CultureInfo.InvariantCulture) + "," +
        calledBy.Replace(",", " ").Replace("\n", " ");

    internal static bool TryParse(string text, out float remaining, out float duration, out string calledBy)
    {
        remaining = duration = 0f;
        calledBy = string.Empty;
        // A limit of three parts keeps anything after the second comma inside calledBy.
        string[] parts = text.Split(new[] { ',' }, 3);
        // Fewer than three fields, an unreadable number, or no time left rejects the entry.
        if (parts.Length < 3 ||
            !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out remaining) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out duration) || remaining <= 0f)
        {
            return false;
        }

        // "90,60,x" gives a duration of 90, so the remaining time never exceeds the duration.
        duration = Mathf.Max(duration, remaining);
        calledBy = parts[2];
        return true;
    }
}
