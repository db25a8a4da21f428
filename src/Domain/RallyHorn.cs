using System;
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.AbilityKit;
using LanleRel.ChestKit.Common;
using LanleRel.TempestRite.Common;
using PatchGuard = LanleRel.TempestRite.Common.PatchGuard;
using LanleRel.TempestRite.Settings;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LanleRel.TempestRite.Domain
{
  /// <summary>
  /// The Rally-Horn Rite. A caller's horn calls everyone who can hear it to kneel a moment
  /// where they stand: at the end of it they sink into the ground and rise a few metres from
  /// the caller - or from the centre they meant to be at, when no level spot was found there.
  /// </summary>
  internal static class RallyHorn
  {
    private const string Feature = "Rally-Horn Rite";

    // The slots for answering and for refusing the call.
    private const string SlotId = "TempestRite_RallyCall";
    /// <summary>
    /// Separate from the answer slot, so both keys can be shown at once.
    /// </summary>
    private const string RefuseSlotId = "TempestRite_RallyRefuse";

    // Every so many seconds the call sends another blast of the horn while it stays open.
    private const float FlourishEvery = 10f;

    // The emotes for kneeling and for rising.
    private const string KneelEmote = "kneel";
    private const string RisenEmote = "challenge";

    // How far above or below the caller another may stand and still count as already there.
    private const float HereHeight = 10f;

    // How recently being in combat puts one off answering.
    private const float CombatSeconds = 5f;

    // How long the rite waits for the player to be ready to kneel, and how long the kneel lasts.
    private const float StopSeconds = 3f;
    private const float KneelSeconds = 1.6f;

    // How deep and over how long they sink out of sight.
    private const float SinkDepth = 2.4f;
    private const float SinkSeconds = 1.4f;

    // How long into the game's teleport they are still held sunk.
    private const float GameTeleportDelay = 2f;

    // How long they kneel after arriving before rising.
    private const float RiseSeconds = 2f;

    // How far out from the caller, and how high, they are aimed at.
    private const float FirstAim = 3f;
    private const float AimLift = 0.5f;
    /// <summary>
    /// Deep enough below the aim that the player is out of sight while the game's teleport runs.
    /// </summary>
    private const float HideDepth = 20f;

    // How loud the horn is.
    private const float HornVolume = 0.8f;

    // How many of the found spots to choose among.
    private const int SpotChoices = 8;

    // How long the teleport is waited on.
    private const float TeleportTimeout = 40f;

    // How close the lightning must be to be shown.
    private const float StrikeRange = 150f;

    /// <summary>
    /// Built once and reused; its hash finds the status on the player to update or remove it.
    /// </summary>
    private static StatusEffect _effect;

    // A horn that has been called and not yet answered or refused.
    private static bool _open;
    private static Vector3 _center;
    private static float _until;
    private static float _duration;

    // The steps of the rite being answered.
    private enum Step
    {
      None,
      Stopping,
      Kneeling,
      Sinking,
      Teleporting,
      Arrived
    }

    private static Step _step = Step.None;
    private static float _stepUntil;
    private static Vector3 _arrivalCenter;
    private static bool _spotChosen;
    private static Vector3 _sinkFrom;
    private static bool _sunk;
    private static readonly List<Vector3> Spots = [];

    // The room a player needs at an arrival spot.
    private static readonly Vector3 PlayerRoom = new(0.4f, 0.95f, 0.4f);

    // The horn itself, built once.
    private static AudioClip _hornClip;
    private static AudioSource _hornSource;
    private static bool _hornFailed;

    private static readonly AbilitySlot Slot = new(SlotId, SlotPriority.TempestRiteRallyCall);
    private static readonly AbilitySlot RefuseSlot = new(RefuseSlotId, SlotPriority.TempestRiteRallyRefuse);
    /// <summary>
    /// Kept so the tooltip and the pending wait can name the caller after the call is closed.
    /// </summary>
    private static string _calledBy = string.Empty;

    // The flourish shown while the horn keeps calling, and when the next one is due.
    private static readonly List<GameObject> _flourish = [];
    private static float _nextFlourish;

    // The call's pin on the map for as long as the horn keeps calling.
    private static Minimap.PinData _pin;

    // The lightning struck where a player kneels or arrives, shown to everyone nearby.
    internal static void Register(ZRoutedRpc rpc) => rpc.Register<Vector3>("TempestRite_RallyArrived", RPC_Strike);

    // The end of a session, so a new one starts with no horn left open.
    internal static void ClearSession()
    {
      _open = false;
      _step = Step.None;
      _spotChosen = false;
      _sunk = false;
      _calledBy = string.Empty;
      Spots.Clear();
      _flourish.Clear();
      _nextFlourish = 0f;
      // Dropped rather than removed, since the map it was on may be gone with the session.
      _pin = null;
    }

    private static float LeftSeconds => Mathf.Max(0f, _until - Time.time);

    private static string KeyText => $"<color=orange>[{PluginConfig.RallyCallShortcut.Value.DisplayName()}]</color>";
    private static string RefuseKeyText => $"<color=orange>[{PluginConfig.RallyRefuseShortcut.Value.DisplayName()}]</color>";

    // Called by another for one's own answer. The center is where the caller stood when they
    // sounded; the call lasts as long as this player's own setting allows.
    internal static string Called(Player me, Vector3 position, bool byLocalPlayer, string calledBy)
    {
      var duration = PluginConfig.RallyCallSeconds.Value;
      SoundHorn();
      var passed = PassedBy(me, position, byLocalPlayer);
      if (passed != null)
      {
        // There is no answer coming from this one, so the pending call is ended at once.
        RallyPending.Done();
        // Close is not run here: the call was never opened, so the status and pin were never set.
        return passed;
      }

      _open = true;
      _center = position;
      _duration = duration;
      _until = Time.time + duration;
      _calledBy = calledBy;
      ShowStatus(me, true);
      KinshipFx.PulseRallySlot(SlotId);
      return Constants.Messages.RallyHornCalled;
    }

    // Why the call is not for this player: a message, an empty string where no message fits,
    // or null where the call is for them.
    private static string PassedBy(Player me, Vector3 position, bool byLocalPlayer)
    {
      if (byLocalPlayer) return Constants.Messages.RallyHornByYou;
      var ground = me.transform.position;
      if (Utils.DistanceXZ(ground, position) <= PluginConfig.BlessingRange.Value &&
        Mathf.Abs(ground.y - position.y) <= HereHeight) return Constants.Messages.RallyHornHere;
      // Waiting on one answer puts the player off being called to another.
      if (KinshipRites.IsActive(WeatherKind.RallyHorn)) return Constants.Messages.RallyHornWaiting;
      // Already answering another call: no message, but the new call is not taken either.
      return _step != Step.None ? string.Empty : null;
    }

    // True while the local player is answering the rite.
    internal static bool Holds(Character character) => _step != Step.None && character == Player.m_localPlayer;

    internal static void Update()
    {
      if (PatchGuard.IsDisabled(Feature)) return;
      try
      {
        if (!_hornClip) MakeHornClip();
        var me = Player.m_localPlayer;
        if (!me) return;

        // The flourish and the pin follow the call being open.
        UpdateCallShow(me);
        if (_step != Step.None) Answering(me);
        // Answering holds the call closed; only an open call not being answered counts down or
        // takes keys.
        if (!_open || _step != Step.None) return;

        if (Time.time >= _until)
        {
          Close(me);
          PlayerMessages.TopLeft(Constants.Messages.RallyCallFaded);
          return;
        }

        // The dead do not answer; the timer still runs out for them.
        if (me.IsDead()) return;

        ShowStatus(me, false);

        if (!CanTakeInput(me)) return;
        // Answer is checked first, so pressing both keys at once answers.
        if (PluginConfig.RallyCallShortcut.Value.IsDownWhileMoving()) Answer(me);
        else if (PluginConfig.RallyRefuseShortcut.Value.IsDownWhileMoving()) Refuse(me);
      }
      catch (Exception e)
      {
        PatchGuard.Fail(Feature, e);
      }
    }

    // The answer and refuse slots on the hud, shown while the call is open.
    internal static void UpdateHud(Hud hud)
    {
      if (PatchGuard.IsDisabled(Feature)) return;
      try
      {
        var player = Player.m_localPlayer;
        var shown = _open && player && !player.IsDead();
        Slot.Update(hud, shown, WeatherIcons.For(WeatherKind.RallyHorn), Constants.Messages.RallyAcceptName,
          shown ? PluginConfig.RallyCallShortcut.Value.DisplayName() : string.Empty, true);
        RefuseSlot.Update(hud, shown, WeatherIcons.For(WeatherKind.RallyHorn), Constants.Messages.RallyRefuseName,
          shown ? PluginConfig.RallyRefuseShortcut.Value.DisplayName() : string.Empty, true, true);
      }
      catch (Exception e)
      {
        PatchGuard.Fail(Feature, e);
      }
    }

    // A point a few metres from the caller on the side the player comes from, a little raised.
    private static Vector3 Aim(Player me)
    {
      var away = me.transform.position - _center;
      away.y = 0f;
      // Standing on the centre, the player is aimed along the world forward rather than at a zero
      // direction.
      var direction = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
      return _center + direction * FirstAim + Vector3.up * AimLift;
    }

    // What forbids teleporting, as the game's own portals check it.
    private static string PortalBlocked(Player me)
    {
      if (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) return "$msg_blocked";
      if (!me.IsTeleportable(false)) return "$msg_noteleport";
      return null;
    }

    // Answers the call, unless teleporting is blocked, the player is in combat, or the arena forbids it.
    private static void Answer(Player me)
    {
      if (me.IsTeleporting()) return;

      var blocked = PortalBlocked(me);
      if (blocked != null)
      {
        me.Message(MessageHud.MessageType.Center, blocked);
        return;
      }
      // Being noticed by enemies, or having fought in the last five seconds, blocks answering.
      if (me.IsSensed() || me.m_lastCombatTimer < CombatSeconds)
      {
        me.Message(MessageHud.MessageType.Center, Constants.Messages.RallyCallInCombat);
        return;
      }

      // Checked against the aim, not the found spot, which is only chosen during the teleport.
      var cannot = IncursionArena.TeleportBlocked(me.transform.position, Aim(me));
      if (cannot != null)
      {
        me.Message(MessageHud.MessageType.Center, cannot);
        return;
      }

      // The kneel is not started here; Answering does it over the following ticks once the player
      // is ready.
      _step = Step.Stopping;
      _stepUntil = Time.time + StopSeconds;
    }

    // One beat at a time on the player's own ticks, rather than a coroutine.
    private static void Answering(Player me)
    {
      if (me.IsDead())
      {
        Abort(me, false);
        return;
      }
      // Until the teleport starts, a newly blocked portal ends the rite.
      if ((_step == Step.Stopping || _step == Step.Kneeling || _step == Step.Sinking) && PortalBlocked(me) is { } blocked)
      {
        Abort(me, true);
        me.Message(MessageHud.MessageType.Center, blocked);
        return;
      }

      switch (_step)
      {
        case Step.Stopping:
          // Whatever would fight the kneel is let go, then it kneels once the player is ready.
          StopWhatTheyDo(me);
          // The lightning and the kneel step start only if the emote really started.
          if (ReadyToKneel(me) && me.StartEmote(KneelEmote, false))
          {
            Strike(me.transform.position);
            _step = Step.Kneeling;
            _stepUntil = Time.time + KneelSeconds;
          }
          // Not ready in time, the answer is given up.
          else if (Time.time >= _stepUntil)
          {
            Abort(me, false);
            me.Message(MessageHud.MessageType.Center, Constants.Messages.RallyCallCannot);
          }
          break;

        case Step.Kneeling:
          // The bow is over, and rather than standing up they sink out of sight.
          if (Time.time >= _stepUntil)
          {
            KinshipRites.Show(me, WeatherKind.RallyHorn, 1);
            _sinkFrom = me.transform.position;
            _sunk = true;
            // The collider is off so sinking through the ground is not pushed back up; every way
            // out of the rite turns it on again.
            SetSolid(me, false);
            _step = Step.Sinking;
            _stepUntil = Time.time + SinkSeconds;
          }
          break;

        case Step.Sinking:
          // The player is held on the way down, with the collider off until they are done.
          var sink = 1f - Mathf.Clamp01((_stepUntil - Time.time) / SinkSeconds);
          HoldAt(me, _sinkFrom + Vector3.down * (SinkDepth * sink * sink));
          if (Time.time >= _stepUntil)
          {
            var destination = Aim(me);
            // The teleport goes a fair way down, out of sight; the spot is chosen once the area is ready.
            if (!me.TeleportTo(destination + Vector3.down * HideDepth, Facing(destination, _center), true))
            {
              Abort(me, true);
              return;
            }
            // The centre is copied because Close and a later call may change _center while this
            // one is still arriving.
            _arrivalCenter = _center;
            _spotChosen = false;
            _step = Step.Teleporting;
            _stepUntil = Time.time + TeleportTimeout;
            var calledBy = _calledBy;
            // The call closes only after the teleport is accepted, so a failed one leaves it open
            // to answer again.
            Close(me);
            KinshipRites.StartWait(WeatherKind.RallyHorn, calledBy);
            PlayerMessages.TopLeft(string.Format(Constants.Messages.RallyCallAnswered, WeatherKinds.Colored(WeatherKind.RallyHorn)));
          }
          break;

        case Step.Teleporting:
          // Held sunk for the first seconds of the game's teleport, then made solid again. While
          // the teleport runs, the spot is chosen once the area around the destination is ready.
          if (_sunk)
          {
            // Held at full depth until the game's teleport timer passes the delay, so they are not
            // seen falling from the hidden point.
            if (me.IsTeleporting() && me.m_teleportTimer <= GameTeleportDelay) HoldAt(me, _sinkFrom + Vector3.down * SinkDepth);
            else
            {
              _sunk = false;
              SetSolid(me, true);
            }
          }
          if (me.IsTeleporting())
          {
            ChooseSpot(me);
            // After the timeout the rite stops waiting on the teleport and ends; the collider is
            // already restored by then.
            if (Time.time >= _stepUntil) _step = Step.None;
            break;
          }
          Arrive(me);
          break;

        case Step.Arrived:
          // They kneel where they arrive for a moment, then rise.
          if (Time.time >= _stepUntil)
          {
            // Abort stops the kneel before the rising emote starts; with _sunk already cleared
            // nothing is moved.
            Abort(me, true);
            me.StartEmote(RisenEmote, true);
            KinshipRites.Show(me, WeatherKind.RallyHorn, 2);
            break;
          }
          if (!me.InEmote()) me.StartEmote(KneelEmote, false);
          break;
      }
    }

    // Ends the rite, putting a sunk player back where they sank from and making them solid again.
    private static void Abort(Player me, bool stopEmote)
    {
      _step = Step.None;
      if (_sunk)
      {
        _sunk = false;
        // The player goes back to where they started sinking, so an ended rite never leaves them
        // in the ground.
        HoldAt(me, _sinkFrom);
        SetSolid(me, true);
      }
      if (stopEmote && me.InEmote()) me.StopEmote();
    }

    // Turns the character's collider on or off.
    private static void SetSolid(Player me, bool solid)
    {
      if (me.m_collider) me.m_collider.enabled = solid;
    }

    // Puts the character at a point - transform, the air altitude the fall check measures a drop
    // against, and the rigidbody where there is one - and dead still.
    private static void HoldAt(Player me, Vector3 at)
    {
      me.transform.position = at;
      // Without this, the fall check would see the height dropped while sinking or moved and could
      // count it as a fall.
      me.m_maxAirAltitude = at.y;
      if (!me.m_body) return;
      me.m_body.position = at;
      me.m_body.linearVelocity = Vector3.zero;
    }

    // Lets go of whatever is controlled, attached to, or being emoted.
    private static void StopWhatTheyDo(Player me)
    {
      if (me.GetDoodadController() is not null) me.StopDoodadControl();
      // A sleeping player is not pulled out of bed here; ReadyToKneel then keeps them from
      // kneeling.
      if (me.IsAttached() && !me.m_sleeping) me.AttachStop();
      if (me.InEmote()) me.StopEmote();
    }

    // Free, still and on the ground, so the kneel can start.
    private static bool ReadyToKneel(Player me) =>
      me.CanMove() && !me.InAttack() && !me.IsDrawingBow() && !me.InDodge() && !me.IsAttached() && !me.IsAttachedToShip() &&
      me.GetDoodadController() is null && !me.InEmote() && me.IsOnGround();

    // Once the area around the destination is ready, the teleport's target is set to a found
    // spot, or to the aim where none is found.
    private static void ChooseSpot(Player me)
    {
      // The spot is chosen at most once, and only when the area is loaded so its ground can be
      // found.
      if (_spotChosen || !ZNetScene.instance || !ZNetScene.instance.IsAreaReady(_arrivalCenter)) return;
      _spotChosen = true;
      var destination = PickSpot(out var chosen) ? chosen : Aim(me);
      me.m_teleportTargetPos = destination;
      me.m_teleportTargetRot = Facing(destination, _arrivalCenter);
    }

    // Where no spot was chosen during the teleport, one is looked for now and the player is put
    // there; then they kneel until they rise.
    private static void Arrive(Player me)
    {
      // Reached when the area was never ready during the teleport; without a spot, the player
      // stays where the game put them.
      if (!_spotChosen && PickSpot(out var found))
      {
        me.transform.SetPositionAndRotation(found, Facing(found, _arrivalCenter));
        if (me.m_body)
        {
          me.m_body.position = found;
          me.m_body.linearVelocity = Vector3.zero;
        }
      }
      _step = Step.Arrived;
      _stepUntil = Time.time + RiseSeconds;
      if (!me.InEmote()) me.StartEmote(KneelEmote, false);
      Strike(me.transform.position);
    }

    // A random one of the first few spots with room for a player around the arrival centre.
    private static bool PickSpot(out Vector3 spot)
    {
      SoulTether.FindSpots(_arrivalCenter, Spots, PlayerRoom);
      // Only the first SpotChoices spots are drawn from; with 3 found, the index is 0 to 2.
      spot = Spots.Count > 0 ? Spots[Random.Range(0, Mathf.Min(Spots.Count, SpotChoices))] : Vector3.zero;
      var found = Spots.Count > 0;
      // The shared list is emptied after each search so no spot is carried into the next.
      Spots.Clear();
      return found;
    }

    // Faced at the centre the call was meant for, or the default way where they stand on it.
    private static Quaternion Facing(Vector3 at, Vector3 center)
    {
      var away = center - at;
      away.y = 0f;
      return away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away.normalized) : Quaternion.identity;
    }

    // The horn's sound, built once; where it cannot be made no horn is heard.
    internal static AudioClip HornClip => _hornClip;

    private static void MakeHornClip()
    {
      // A failed build is not retried; with no horn sound available nothing is tried or marked
      // failed.
      if (_hornClip || _hornFailed || !HornSound.TryGet(out var left, out var right)) return;
      _hornFailed = true; // Unless it is made after all
      try
      {
        _hornClip = KinshipFx.MakeClip("TempestRite_RallyHorn", left, right, 44100);
        _hornFailed = false;
      }
      catch (Exception e)
      {
        Plugin.ModLogger.LogWarning("The Rally-Horn Rite's horn could not be made, it sounds no horn: " + e.Message);
      }
    }

    private static void SoundHorn()
    {
      MakeHornClip();
      if (!_hornClip) return;
      if (!_hornSource)
      {
        var holder = new GameObject("TempestRite_RallyHorn");
        // Kept across scene loads so one source serves every call.
        Object.DontDestroyOnLoad(holder);
        _hornSource = holder.AddComponent<AudioSource>();
        _hornSource.playOnAwake = false;
        // Fully two-dimensional: everyone hears the horn at the same loudness wherever the caller
        // stands.
        _hornSource.spatialBlend = 0f;
        _hornSource.volume = HornVolume;
        _hornSource.bypassReverbZones = true;
      }
      // Set on each sounding, so a mixer not ready at first is picked up later.
      if (!_hornSource.outputAudioMixerGroup) _hornSource.outputAudioMixerGroup = KinshipFx.Mixer();
      _hornSource.clip = _hornClip;
      _hornSource.Play();
    }

    // The lightning sent to everyone.
    private static void Strike(Vector3 position) =>
      ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "TempestRite_RallyArrived", position);

    // A lightning as a blessing's, shown where the setting allows it and the player is near enough.
    private static void RPC_Strike(long sender, Vector3 position)
    {
      // A dedicated server has no one to show the lightning to.
      if (PatchGuard.IsDisabled(Feature) || !ZNet.instance || ZNet.instance.IsDedicated()) return;
      if (!PluginConfig.ShowBlessingLightning.IsOn()) return;
      try
      {
        var me = Player.m_localPlayer;
        // With no local player the strike is shown regardless of distance.
        if (me && Vector3.Distance(me.transform.position, position) > StrikeRange) return;
        BlessingLightning.Strike(position);
      }
      catch (Exception e)
      {
        PatchGuard.Fail(Feature, e);
      }
    }

    // The flourish while the horn keeps calling, and the pin on the map while it does.
    private static void UpdateCallShow(Player me)
    {
      var showing = _open && _step == Step.None && !me.IsDead();
      if (showing && Time.time >= _nextFlourish)
      {
        // Another blast on the horn with each new flourish, but not the first, which the call already sounded.
        if (_nextFlourish > 0f) SoundHorn();
        _nextFlourish = Time.time + FlourishEvery;
        // The previous flourish is not stopped here, only forgotten.
        _flourish.Clear();
        _flourish.AddRange(KinshipFx.CallFlourish(me));
      }
      else if (!showing && _nextFlourish > 0f)
      {
        _nextFlourish = 0f;
        foreach (var instance in _flourish) KinshipFx.StopShown(instance);
        _flourish.Clear();
      }
      UpdatePin();
    }

    // The key says no and closes the call.
    private static void Refuse(Player me)
    {
      Close(me);
      PlayerMessages.TopLeft(Constants.Messages.RallyCallRefused);
    }

    // The call's pin at its centre while it is open.
    private static void UpdatePin()
    {
      var map = Minimap.instance;
      if (!_open || !map)
      {
        RemovePin();
        return;
      }
      if (_pin is null)
      {
        _pin = map.AddPin(_center, Minimap.PinType.RandomEvent, Constants.Messages.RallyHornPin, false, false);
        var icon = WeatherIcons.For(WeatherKind.RallyHorn);
        if (icon is not null) _pin.m_icon = icon;
        _pin.m_animate = true;
        _pin.m_doubleSize = true;
      }
      _pin.m_pos = _center;
    }

    private static void RemovePin()
    {
      if (_pin is not null && Minimap.instance) Minimap.instance.RemovePin(_pin);
      _pin = null;
    }

    // The horn is no longer open: it has been answered, refused or has run out. The pending call
    // is ended and the status removed.
    private static void Close(Player me)
    {
      // The pending call is ended once, only when the horn was still open.
      if (_open) RallyPending.Done();
      _open = false;
      // Removed quietly so closing the call does not show a status-ended message.
      if (_effect && me) StatusCommands.RemoveQuietly(me.GetSEMan(), _effect.NameHash());
    }

    // Closes an open call that is not being answered.
    internal static void Dismiss()
    {
      var me = Player.m_localPlayer;
      if (!_open || _step != Step.None || !me) return;
      Close(me);
      PlayerMessages.TopLeft(Constants.Messages.RallyCallFaded);
    }

    private static void ShowStatus(Player me, bool added)
    {
      if (me.IsDead()) return;
      if (!_effect)
      {
        _effect = ScriptableObject.CreateInstance<StatusEffect>();
        _effect.name = "SE_TempestRite_RallyCall";
        _effect.hideFlags = HideFlags.HideAndDontSave;
      }
      _effect.m_name = Constants.Messages.RallyCallName;
      if (!_effect.m_icon) _effect.m_icon = WeatherIcons.For(WeatherKind.RallyHorn);

      var seMan = me.GetSEMan();
      // The status may have been removed by other means, so it is looked for each time and added
      // again when gone.
      var instance = seMan.GetStatusEffect(_effect.NameHash());
      if (!instance)
      {
        instance = seMan.AddStatusEffect(_effect);
        added = true;
      }
      if (!instance) return;

      // Kept in step rather than set once, so what is left of the call is shown.
      instance.m_ttl = _duration;
      // The elapsed time is kept in step with the call's own end: 30 seconds with 12 left shows 18
      // passed.
      instance.m_time = _duration - LeftSeconds;
      if (added)
      {
        // An empty caller name is shown as someone.
        var calledBy = string.IsNullOrEmpty(_calledBy) ? Constants.Messages.SomeoneName : _calledBy;
        instance.m_tooltip = string.Format(Constants.Messages.StatusTooltipRallyCall, calledBy, KeyText,
          TimeText.Duration(PluginConfig.For(WeatherKind.RallyHorn)?.Seconds ?? 0f), RefuseKeyText);
      }
    }

    // Keys are taken only with the hud shown, and no map, sleep, cutscene, menu, chat or
    // focused input field in the way.
    internal static bool CanTakeInput(Player me)
    {
      if (!Hud.instance || !Hud.instance.m_rootObject || !Hud.instance.m_rootObject.activeInHierarchy) return false;
      if (Minimap.IsOpen() || me.IsSleeping() || me.InCutscene()) return false;
      if ((Chat.instance && Chat.instance.HasFocus()) ||
        Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
        InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
      var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
      var field = selected ? selected.GetComponent<TMP_InputField>() : null;
      // A text field with focus takes the keys for itself, so the shortcuts are ignored while it
      // has focus.
      return !field || !field.isFocused;
    }
  }
}
