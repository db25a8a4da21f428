/*
 * Keeps the local player and nearby creatures on the side of an active incursion's circle where
 * they started, draws that circle as a shield dome and as minimap pins, and refuses beds,
 * building, portals, teleports and rites that would cross or clash with a sealed area. Update is
 * the per-frame entry: it snapshots the wall's center and radius, then refreshes the dome, holds
 * the player, holds creatures and updates pins. AtWall clamps a body against the circle and stamps
 * the time of each call. While those calls keep coming, Hold and HoldCreatures leave the pushing
 * to AtWall. Hold decides the player's side, HoldCreatures fills Sides, and AtWall reads both.
 * ClearInside and SweepOnServer remove hostiles and rite creatures when a rite begins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace LanleRel.TempestRite.Domain;

internal static class IncursionArena
{
    /// <summary>
    /// Guard name for Update: once PatchGuard disables it, Update returns at once, and an exception
    /// thrown inside Update is reported under this name.
    /// </summary>
    private const string Feature = "Incursion bubble";

    /// <summary>
    /// How far from the edge a pushed-back player is set down. It is also the extra reach used by
    /// the bed, build, teleport and obliterator checks, and the depth past which Stop moves the
    /// transform as well as the body.
    /// </summary>
    private const float EdgeMargin = 1.5f;

    /// <summary>
    /// An inside player more than this beyond the edge is released to Outside rather than pulled
    /// back. With radius 40, that is any distance over 70.
    /// </summary>
    private const float LetGoBeyond = 30f;
    /// <summary>
    /// Minimum number of seconds between two centered messages sent through Tell.
    /// </summary>
    private const float HeldMessageInterval = 3f;
    private const float NoHit = -1000f;

    /// <summary>
    /// Creatures are set down this far inside or outside the edge, depending on their side.
    /// </summary>
    private const float CreatureMargin = 0.5f;

    /// <summary>How often the dictionary keyed by creature drops objects Unity has disposed of.</summary>
    private const float PruneInterval = 10f;

    /// <summary>
    /// Damage large enough that ClearInside's hit kills any creature it is dealt to.
    /// </summary>
    private const float KillDamage = 10000000000f;

    /// <summary>
    /// Two centers within this XZ distance count as the same incursion. It also marks how close to
    /// the center an obliterator must stand to count as the one holding it.
    /// </summary>
    internal const float SamePlace = 2f;

    /// <summary>
    /// Pins are refreshed at most once per this many seconds.
    /// </summary>
    private const float PinInterval = 1f;

    /// <summary>
    /// The local player's side of the circle; Unknown until Hold has decided.
    /// </summary>
    private enum Side
    {
        Unknown,
        Inside,
        Outside,
    }

    /// <summary>
    /// An Outside player found more than this far inside the edge is carried out by MoveOut rather
    /// than pushed back to the edge.
    /// </summary>
    private const float DeepInside = 5f;
    /// <summary>
    /// MoveOut turns its heading by this many degrees per step. At each heading it tries every
    /// distance in OutsideAt beyond the edge.
    /// </summary>
    private const float OutsideStep = 15f;
    private static readonly float[] OutsideAt = { 3f, 6f, 10f, 16f };

    /// <summary>
    /// Least clearance kept from the wall, used when a character's own radius is smaller than this.
    /// </summary>
    private const float WallGap = 0.4f;

    /// <summary>
    /// AtWall acts only when a body is within this distance, plus its reserve and one step's
    /// travel, of the wall.
    /// </summary>
    private const float WallReach = 2f;

    /// <summary>
    /// Stop reports a press when it removes more than PressedSpeed of speed or moves the body more
    /// than PressedPut. Hold keeps showing the held message for PressedFor seconds after a press.
    /// WallWorks stays true for WallSilentFor seconds after the last AtWall call.
    /// </summary>
    private const float PressedSpeed = 1f;
    private const float PressedPut = 0.2f;
    private const float PressedFor = 0.25f;
    private const float WallSilentFor = 0.5f;
    /// <summary>
    /// Separate guard name, so a failure in AtWall disables only the wall and leaves Update
    /// running.
    /// </summary>
    private const string WallFeature = "Incursion wall";

    /// <summary>
    /// Which incursion (kind and center) the player's side was decided for, and the player object
    /// it was decided on.
    /// </summary>
    private static WeatherKind _sideKind;
    private static Vector3 _sideAt;
    private static Side _side;
    private static Player? _sidePlayer;
    private static float _nextHeldMessage = 0f;

    /// <summary>
    /// Center of an incursion the player was inside when tracking reset without WasInside being
    /// asked; WasInside reads it and then clears it.
    /// </summary>
    private static Vector3? _heldAt;
    /// <summary>
    /// Set by WasInside after reporting an inside player, so that ResetSide does not also record
    /// _heldAt.
    /// </summary>
    private static bool _told = false;

    /// <summary>
    /// Kind and center that the Sides entries belong to.
    /// </summary>
    private static WeatherKind _sidesKind;
    private static Vector3 _sidesAt;
    private static float _nextPrune;
    /// <summary>
    /// Hidden, persistent object whose ShieldGenerator serves only as the key under which the dome
    /// is registered with the image effect.
    /// </summary>
    private static GameObject? _domeKeyObject;
    private static ShieldGenerator? _domeKey;
    private static ShieldDomeImageEffect? _domeEffect;

    private const float DomeSearchInterval = 1f;
    /// <summary>
    /// Time before which UpdateDome does not search the scene for the dome effect again.
    /// </summary>
    private static float _nextDomeSearch;
    /// <summary>
    /// Center and radius last sent to the effect; UpdateDome skips resending while both are
    /// unchanged.
    /// </summary>
    private static Vector3 _domeAt;
    private static float _domeRadius;

    /// <summary>
    /// Snapshot taken by Update for AtWall. When no incursion is active, the old center and radius
    /// remain, but a false _wallOn stops AtWall first.
    /// </summary>
    private static bool _wallOn;

    private static Vector3 _wallCenter;
    private static float _wallRadius;

    /// <summary>
    /// The circle pin and the named pin shown for the active incursion, plus the kind they were
    /// made for.
    /// </summary>
    private static Minimap.PinData? _areaPin;
    private static Minimap.PinData? _namePin;
    private static WeatherKind _pinKind;
    private static float _nextPin;

    /// <summary>Drops what the features hold between sessions; the session is gone either way.</summary>
    internal static void ClearSession()
    {
        ResetSide();
        // Cleared after ResetSide, which may have just recorded it.
        _heldAt = null;
        Sides.Clear();
        _nextPrune = 0f;
        _nextHeldMessage = 0f;
        HideDome();
        RemovePins();
    }

    /// <summary>
    /// The incursion kind currently active in the weather state's incursion slot, or None when
    /// there is none.
    /// </summary>
    internal static WeatherKind Kind => WeatherState.Active(EffectSlot.Incursion);

    /// <summary>
    /// How many players stand inside a Crimson incursion's circle: null when there is none or `point`
    /// is outside it.
    /// </summary>
    internal static int? CrimsonPlayersInside(Vector3 point)
    {
        // Counts every player standing within the circle, not only the one at `point`. The count
        // can be zero if `point` is inside but no player is.
        if (Kind != WeatherKind.Crimson)
        {
            return null;
        }

        var center = Center;
        var radius = Radius;
        if (Utils.DistanceXZ(point, center) > radius)
        {
            return null;
        }

        var count = 0;
        foreach (var player in Player.GetAllPlayers())
        {
            if (player && Utils.DistanceXZ(player.transform.position, center) <= radius)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// True while any incursion is active; pending incursions are not counted here.
    /// </summary>
    private static bool Active => Kind != WeatherKind.None;

    /// <summary>
    /// True when an incursion is active, with its kind and weather position. Otherwise the answer,
    /// kind and center all come from IncursionPending, so a sealed area also covers an incursion
    /// that has not begun yet.
    /// </summary>
    internal static bool Sealed(out WeatherKind kind, out Vector3 center)
    {
        kind = Kind;
        if (kind != WeatherKind.None)
        {
            center = Center;
            return true;
        }

        return IncursionPending.Now(out kind, out center);
    }

    /// <summary>
    /// XZ distance only; `extra` widens the circle. With radius 40 and extra 1.5, a point 41 away
    /// still reaches.
    /// </summary>
    private static bool SealedReaches(WeatherKind kind, Vector3 center, Vector3 point, float extra = 0f)
    {
        return Utils.DistanceXZ(point, center) <= PluginConfig.Radius(kind) + extra;
    }

    private static Vector3 Center => WeatherState.Position(Kind);

    private static float Radius => PluginConfig.Radius(Kind);

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            // A new snapshot is taken every frame, so AtWall follows the center and radius as they
            // move.
            _wallOn = Active;
            if (_wallOn)
            {
                _wallCenter = Center;
                _wallRadius = Radius;
            }

            // The dome goes first and the pins last. Hold must run before AtWall's next reading of
            // _side and _sidePlayer.
            UpdateDome();
            Hold();
            HoldCreatures();
            UpdatePins();
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    /// <summary>
    /// If the player was inside and WasInside never reported it, the center is kept in _heldAt so a
    /// later WasInside still answers true.
    /// </summary>
    private static void ResetSide()
    {
        if (_side == Side.Inside && !_told)
        {
            _heldAt = _sideAt;
        }

        _told = false;
        _sideKind = WeatherKind.None;
        _sideAt = Vector3.zero;
        _side = Side.Unknown;
        _sidePlayer = null;
    }

    private static void Hold()
    {
        var kind = Kind;
        if (kind == WeatherKind.None)
        {
            ResetSide();
            return;
        }

        var center = Center;
        var radius = Radius;
        // A new kind, or a center that moved more than 2, means a different incursion, so the side
        // is decided again.
        if (kind != _sideKind || Utils.DistanceXZ(center, _sideAt) > 2f)
        {
            ResetSide();
            _sideKind = kind;
            _sideAt = center;
        }

        var player = Player.m_localPlayer;
        // With no local player or a dead one, the side stays as it was until a living player
        // appears.
        if (player == null || player.IsDead())
        {
            return;
        }

        var position = player.transform.position;
        var distance = Utils.DistanceXZ(position, center);
        if (_side == Side.Unknown)
        {
            var inside = distance < radius;
            // For a late incursion, an inside player must be a participant. An undecided answer
            // leaves the side Unknown and tries again next frame. A non-participant is carried
            // out, and if no spot is found the side also stays Unknown for a retry.
            if (inside && IncursionWatch.Late(kind))
            {
                var yours = IncursionWatch.Participant(kind, center);
                if (!yours.HasValue)
                {
                    return;
                }

                if (yours == false)
                {
                    if (!MoveOut(player, center, radius, kind))
                    {
                        return;
                    }

                    _side = Side.Outside;
                    _sidePlayer = player;
                    return;
                }
            }

            // Otherwise the side is simply where the player stands on first sight.
            _side = inside ? Side.Inside : Side.Outside;
        }
        else if (_sidePlayer != null && _sidePlayer != player)
        {
            _side = Side.Outside;
        }

        _sidePlayer = player;

        // While AtWall is clamping, Hold moves only attached players. A press felt at the wall in
        // the last 0.25 s only repeats the message.
        var wall = WallWorks;
        var pressed = Time.time - _pressedAt < PressedFor;
        if (_side == Side.Inside)
        {
            if (distance > radius + LetGoBeyond)
            {
                _side = Side.Outside;
                return;
            }

            // An attached player is stopped and put back once past the edge. An unattached player
            // is put back only when the wall is not working, and already at 0.75 inside the edge.
            // With radius 40, anything beyond 39.25 is set down at 38.5.
            if (player.IsAttached() ? distance > radius : !wall && distance > radius - 0.75f)
            {
                PutAt(player, center, radius - EdgeMargin, position, Constants.Messages.IncursionHeld, kind);
            }
            else if (pressed)
            {
                Tell(player, Constants.Messages.IncursionHeld, kind);
            }
        }
        else
        {
            // If MoveOut finds no spot, this falls through to the plain push back to the edge.
            if (distance < radius - DeepInside && MoveOut(player, center, radius, kind))
            {
                return;
            }

            // With radius 40, an unattached outside player closer than 40.75 is set down at 41.5.
            if (player.IsAttached() ? distance < radius : !wall && distance < radius + 0.75f)
            {
                PutAt(player, center, radius + EdgeMargin, position, Constants.Messages.IncursionKeptOut, kind);
            }
            else if (pressed)
            {
                Tell(player, Constants.Messages.IncursionKeptOut, kind);
            }
        }
    }

    /// <summary>
    /// Searches outward from the player's own bearing from the center, using angle 0 when the
    /// player stands on the center. Headings go angle, +15, -15, +30 and so on up to ±180, and at
    /// each one the distances radius+3, +6, +10 and +16 are tried. The first spot with solid ground
    /// at least 0.5 above water and no lava wins. It returns false without a ZoneSystem or when
    /// every spot fails.
    /// </summary>
    private static bool MoveOut(Player player, Vector3 center, float radius, WeatherKind kind)
    {
        var zones = ZoneSystem.instance;
        if (!zones)
        {
            return false;
        }

        var offset = player.transform.position - center;
        offset.y = 0f;
        var angle = offset.sqrMagnitude < 0.01f
            ? 0f
            : Mathf.Atan2(offset.z, offset.x) * Mathf.Rad2Deg;

        float[] offsets = OutsideAt;
        for (var step = 0; step * OutsideStep <= 180f; step++)
        {
            for (var sign = 1; sign >= -1; sign -= 2)
            {
                // Step 0 has a single heading, so the mirrored pass is skipped.
                if (step == 0 && sign < 0)
                {
                    break;
                }

                var direction = angle + sign * step * OutsideStep;
                var radians = direction * Mathf.Deg2Rad;
                var heading = new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians));
                foreach (var reach in offsets)
                {
                    var destination = center + heading * (radius + reach);
                    if (!zones.GetSolidHeight(destination, out var height, 1000) || height < zones.m_waterLevel + 0.5f)
                    {
                        continue;
                    }

                    destination.y = height;
                    if (zones.IsLava(destination))
                    {
                        continue;
                    }

                    if (player.IsAttached())
                    {
                        player.AttachStop();
                    }

                    // The player is lifted 0.5 above the ground and its velocity is zeroed.
                    // m_maxAirAltitude is reset to the new height.
                    destination.y += 0.5f;
                    player.transform.position = destination;
                    if (player.m_body)
                    {
                        player.m_body.position = destination;
                        player.m_body.linearVelocity = Vector3.zero;
                    }

                    player.m_maxAirAltitude = destination.y;
                    player.Message(MessageHud.MessageType.Center, string.Format(Constants.Messages.IncursionMovedOut, WeatherKinds.Name(kind)));
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Only an active incursion counts, with no pending one and no margin. Points in interiors are
    /// never inside.
    /// </summary>
    internal static bool InBubble(Vector3 point)
    {
        var kind = Kind;
        return kind != WeatherKind.None
            && !Character.InInterior(point)
            && Utils.DistanceXZ(point, WeatherState.Position(kind)) <= PluginConfig.Radius(kind);
    }

    /// <summary>
    /// Refused within the sealed circle plus EdgeMargin, whether the incursion is active or
    /// pending.
    /// </summary>
    internal static string? BedRefused(Vector3 at)
    {
        if (!Sealed(out var kind, out var center))
        {
            return null;
        }

        return !SealedReaches(kind, center, at, EdgeMargin)
            ? null
            : string.Format(Constants.Messages.IncursionNoBed, WeatherKinds.Name(kind));
    }

    /// <summary>
    /// Stops any attachment before moving the player, then sends the message through Tell's
    /// throttle.
    /// </summary>
    private static void PutAt(Player player, Vector3 center, float distance, Vector3 position, string message,
        WeatherKind kind)
    {
        if (player.IsAttached())
        {
            player.AttachStop();
        }

        Place(player, center, distance, position);
        Tell(player, message, kind);
    }

    /// <summary>
    /// One timer is shared by both messages. A message sent at time 10 silences every other until
    /// 13.
    /// </summary>
    private static void Tell(Player player, string message, WeatherKind kind)
    {
        if (Time.time < _nextHeldMessage)
        {
            return;
        }

        _nextHeldMessage = Time.time + HeldMessageInterval;
        player.Message(MessageHud.MessageType.Center, string.Format(message, WeatherKinds.Name(kind)));
    }

    /// <summary>
    /// Moves the character straight along its bearing from the center to `distance`. Height is kept
    /// but never goes below solid ground. A character exactly on the center is sent along +Z.
    /// </summary>
    private static void Place(Character character, Vector3 center, float distance, Vector3 position)
    {
        var outward = position - center;
        outward.y = 0f;
        if (outward.sqrMagnitude < 0.01f)
        {
            outward = Vector3.forward;
        }

        var destination = center + outward.normalized * distance;
        destination.y = position.y;
        if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(destination, out var height, 1000))
        {
            destination.y = Mathf.Max(destination.y, height);
        }

        character.transform.position = destination;
        if (character.m_body)
        {
            character.m_body.position = destination;
            character.m_body.linearVelocity = Vector3.zero;
        }
    }

    private static void HoldCreatures()
    {
        var kind = Kind;
        if (kind == WeatherKind.None)
        {
            Sides.Clear();
            return;
        }

        var center = Center;
        // Sides are reset when a new incursion starts. They are reset on a center move of more
        // than 2, just as in Hold.
        if (kind != _sidesKind || Utils.DistanceXZ(center, _sidesAt) > 2f)
        {
            Sides.Clear();
        }

        _sidesKind = kind;
        _sidesAt = center;
        // Every 10 s, entries for Characters that Unity has destroyed are removed. They are
        // gathered first because the dictionary cannot change while it is being enumerated.
        if (Time.time >= _nextPrune)
        {
            _nextPrune = Time.time + PruneInterval;
            List<Character>? gone = null;
            foreach (var character in Sides.Keys)
            {
                if (!character)
                {
                    (gone ??= new List<Character>()).Add(character);
                }
            }

            if (gone != null)
            {
                foreach (var character in gone)
                {
                    Sides.Remove(character);
                }
            }
        }

        var radius = Radius;
        foreach (var character in Character.GetAllCharacters())
        {
            if (!character || character.IsPlayer() || character.IsDead())
            {
                continue;
            }

            var nview = character.m_nview;
            if (!nview || !nview.IsValid())
            {
                continue;
            }

            var position = character.transform.position;
            var distance = Utils.DistanceXZ(position, center);
            // A character's side is fixed on first sight. Rite creatures are always inside. Other
            // creatures are inside only if within the radius, and bosses never are. This is
            // recorded even on clients that do not own the creature, so AtWall can use it.
            if (!Sides.TryGetValue(character, out var isInside))
            {
                isInside = IsRiteCreature(character) || distance < radius && !character.IsBoss();
                Sides[character] = isInside;
            }

            // Only the owning client moves a creature.
            if (!nview.IsOwner())
            {
                continue;
            }

            if (WallWorks)
            {
                continue;
            }

            // With radius 40, an inside creature beyond 39.5 is set down at 39.5, and an outside
            // one nearer than 40.5 is set down at 40.5.
            if (isInside && distance > radius - CreatureMargin)
            {
                Place(character, center, radius - CreatureMargin, position);
            }
            else if (!isInside && distance < radius + CreatureMargin)
            {
                Place(character, center, radius + CreatureMargin, position);
            }
            else if (isInside && character.IsFlying())
            {
                // Only an inside flyer that is already within the XZ band gets the dome-roof
                // check.
                KeepUnderDome(character, center, radius - CreatureMargin, character.transform.position);
            }
        }
    }

    /// <summary>
    /// Acts only above the center and beyond the sphere's 3D radius. It moves the creature back
    /// onto the sphere along the line from the center, unless that point lies less than 1 above
    /// solid ground.
    /// </summary>
    private static void KeepUnderDome(Character character, Vector3 center, float radius, Vector3 position)
    {
        var outward = position - center;
        if (outward.y <= 0f || outward.sqrMagnitude <= radius * radius)
        {
            return;
        }

        var horizontal = center + outward.normalized * radius;
        if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(horizontal, out var height, 1000)
            && horizontal.y < height + 1f)
        {
            return;
        }

        character.transform.position = horizontal;
        if (character.m_body)
        {
            character.m_body.position = horizontal;
            character.m_body.linearVelocity = Vector3.zero;
        }
    }

    private static bool WallWorks => Time.time - _lastWallStep < WallSilentFor;

    internal static void AtWall(Character character, float dt)
    {
        // Stamped before any other check, so every call keeps WallWorks true for WallSilentFor
        // seconds.
        _lastWallStep = Time.time;
        if (!_wallOn || PatchGuard.IsDisabled(WallFeature))
        {
            return;
        }

        try
        {
            var body = character.m_body;
            if (!body || dt <= 0f)
            {
                return;
            }

            var position = body.position;
            var planar = position - _wallCenter;
            planar.y = 0f;
            var distance = planar.magnitude;
            var reserve = Mathf.Max(character.GetRadius(), WallGap);
            var velocity = body.linearVelocity;
            // Skips bodies too far from the wall to reach it this step. With radius 40, reserve
            // 0.4, a speed of 10 and dt 0.02, it acts only between 37.4 and 42.6.
            if (Mathf.Abs(distance - _wallRadius) > reserve + WallReach + velocity.magnitude * dt)
            {
                return;
            }

            bool inside;
            var grip = false;
            if (character.IsPlayer())
            {
                // Only the local player that Hold has already placed is gripped, and only when it
                // is alive and not attached. Grip lets a press be felt by Hold's message.
                if (character != Player.m_localPlayer || character != _sidePlayer || _side == Side.Unknown
                    || character.IsAttached() || character.IsDead())
                {
                    return;
                }

                inside = _side == Side.Inside;
                grip = true;
            }
            else if (character.IsDead() || !Sides.TryGetValue(character, out inside))
            {
                return;
            }

            bool sticking;
            // An inside flyer above the center is held under a spherical roof by using its full 3D
            // offset. Anything else is held by the vertical cylinder.
            if (inside && character.IsFlying() && position.y > _wallCenter.y)
            {
                var roof = position - _wallCenter;
                var altitude = roof.magnitude;
                if (altitude < 0.01f)
                {
                    return;
                }

                sticking = Stop(body, roof / altitude, altitude, _wallRadius - reserve, true, dt, true);
            }
            else
            {
                // A body exactly on the center axis uses +Z as its normal.
                var normal = distance < 0.01f ? Vector3.forward : planar / distance;
                sticking = Stop(body, normal, distance, inside ? _wallRadius - reserve : _wallRadius + reserve,
                    inside, dt, false);
            }

            if (grip && sticking)
            {
                _pressedAt = Time.time;
            }
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(WallFeature, exception);
        }
    }

    /// <summary>
    /// Pushes a body back across a wall's face and takes away the velocity that would carry it over.
    /// Returns whether the body asked for more than this step allowed.
    /// </summary>
    private static bool Stop(Rigidbody body, Vector3 normal, float distance, float limit, bool within, float dt,
        bool flying)
    {
        var sign = within ? 1f : -1f;
        var depth = sign * (distance - limit);
        var brought = false;
        if (depth > 0f)
        {
            var destination = body.position - normal * (sign * depth);
            if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(destination, out var height, 1000))
            {
                if (flying && destination.y < height + 1f)
                {
                    return false;
                }

                destination.y = Mathf.Max(destination.y, height);
            }

            body.position = destination;
            if (depth > EdgeMargin)
            {
                body.transform.position = destination;
            }

            brought = depth > PressedPut;
            depth = 0f;
        }

        var velocity = body.linearVelocity;
        var component = sign * Vector3.Dot(velocity, normal);
        // Speed toward the wall is allowed up to what would just reach the limit this step. Inside
        // with limit 39.6, distance 39 and dt 0.02, that is 30, so 40 is cut to 30. The 10 removed
        // is over 1, so this counts as a press. After a push-back the allowance is 0.
        var tolerated = -depth / dt;
        if (component <= tolerated)
        {
            return brought;
        }

        body.linearVelocity = velocity - normal * (sign * (component - tolerated));
        return brought || component - tolerated > PressedSpeed;
    }

    /// <summary>
    /// Leaving through a portal is refused when the portal or the player is in the sealed circle,
    /// with no margin. Arriving is refused when the exit lies within the circle plus EdgeMargin.
    /// </summary>
    internal static string? PortalBlocked(Vector3 portal, Vector3 player, Vector3? exit)
    {
        if (!Sealed(out var kind, out var center))
        {
            return null;
        }

        var name = WeatherKinds.Name(kind);
        if (SealedReaches(kind, center, portal) || SealedReaches(kind, center, player))
        {
            return string.Format(Constants.Messages.IncursionNoPortal, name);
        }

        return exit.HasValue && SealedReaches(kind, center, exit.Value, EdgeMargin)
            ? string.Format(Constants.Messages.IncursionNoPortalIn, name)
            : null;
    }

    /// <summary>
    /// Each end is checked with EdgeMargin. Going from an interior to the outside world is let
    /// through. Going into an interior gets the dungeon message. Otherwise, leaving takes
    /// precedence over arriving for the message.
    /// </summary>
    internal static string? TeleportBlocked(Vector3 from, Vector3 to)
    {
        if (!Sealed(out var kind, out var center))
        {
            return null;
        }

        var leaving = SealedReaches(kind, center, from, EdgeMargin);
        var arriving = SealedReaches(kind, center, to, EdgeMargin);
        if (!leaving && !arriving)
        {
            return null;
        }

        if (Character.InInterior(from) && !Character.InInterior(to))
        {
            return null;
        }

        var name = WeatherKinds.Name(kind);
        if (Character.InInterior(to))
        {
            return string.Format(Constants.Messages.IncursionNoDungeon, name);
        }

        return leaving ? string.Format(Constants.Messages.IncursionNoTeleport, name) : string.Format(Constants.Messages.IncursionNoTeleportIn, name);
    }

    /// <summary>
    /// Another obliterator's hold is checked first. Sanctuary is refused only when the setting is
    /// on and an active incursion does not reach it. While an incursion is active, only Sanctuary
    /// may run at its area, and other incursions are busy elsewhere. Otherwise a pending incursion
    /// blocks other incursion rites unless IncursionPending.Is matches this one.
    /// </summary>
    internal static string? RiteRefused(WeatherKind kind, Vector3 obliterator)
    {
        var held = OtherObliterator(obliterator);
        if (held != null)
        {
            return held;
        }

        var here = Kind;
        if (kind == WeatherKind.Sanctuary)
        {
            return here != WeatherKind.None && PluginConfig.SanctuaryOnlyInside.IsOn()
                   && !WeatherState.Reaches(here, obliterator, 2f)
                ? string.Format(Constants.Messages.SanctuaryOnlyInside, WeatherKinds.Name(here))
                : null;
        }

        if (here != WeatherKind.None)
        {
            var heldBy = WeatherKinds.Name(here);
            if (WeatherState.Reaches(here, obliterator, 2f))
            {
                return string.Format(Constants.Messages.IncursionOnlySanctuary, heldBy);
            }

            return WeatherKinds.IsIncursion(kind)
                ? string.Format(Constants.Messages.IncursionBusy, heldBy)
                : null;
        }

        return WeatherKinds.IsIncursion(kind) && IncursionPending.Now(out var heldKind, out var heldAt)
            && !IncursionPending.Is(kind, obliterator)
            ? string.Format(Constants.Messages.IncursionBusy, WeatherKinds.Name(heldKind))
            : null;
    }

    /// <returns>The refusal's message when another obliterator holds the ground here, or null.</returns>
    internal static string? OtherObliterator(Vector3 at)
    {
        // Refused within the sealed circle plus 1.5 but more than SamePlace from its center. With
        // radius 40, a spot 10 from the center is refused and a spot 1 away is not.
        if (!Sealed(out var kind, out var center) || !SealedReaches(kind, center, at, EdgeMargin))
        {
            return null;
        }

        return Utils.DistanceXZ(at, center) > SamePlace
            ? string.Format(Constants.Messages.IncursionOtherObliterator, WeatherKinds.Name(kind))
            : null;
    }

    internal static string? RiteRefusedHere(WeatherKind kind, Vector3 obliterator)
    {
        // IncursionSite is consulted only for incursion kinds, and only when RiteRefused lets the
        // rite through.
        var refused = RiteRefused(kind, obliterator)
                      ?? (WeatherKinds.IsIncursion(kind) ? IncursionSite.Refused(kind, obliterator) : null);
        return refused;
    }

    internal static string? BuildRefused(Vector3 at)
    {
        // Building is refused within the sealed circle plus EdgeMargin, active or pending.
        if (!Sealed(out var kind, out var center) || !SealedReaches(kind, center, at, EdgeMargin))
        {
            return null;
        }

        return string.Format(Constants.Messages.IncursionNoBuild, WeatherKinds.Name(kind));
    }

    internal static void ClearInside(Vector3 center, float radius, string rite)
    {
        // Cleared holds only the creatures of the latest call.
        Cleared.Clear();
        var reach = radius + 2f;
        var chosen = new List<Character>();
        foreach (var character in Character.GetAllCharacters())
        {
            // Candidates are hostile or rite creatures that this client owns. Rite creatures are
            // taken at any distance. Others must be within radius+2 and outside interiors.
            if (!character || character.IsDead() || !(Hostile(character) || IsRiteCreature(character)))
            {
                continue;
            }

            var nview = character.m_nview;
            if (!nview || !nview.IsValid() || !nview.IsOwner())
            {
                continue;
            }

            if (IsRiteCreature(character))
            {
                chosen.Add(character);
            }
            else if (Utils.DistanceXZ(character.transform.position, center) <= reach
                     && !Character.InInterior(character.transform))
            {
                chosen.Add(character);
            }
        }

        var cleared = 0; // What this client actually destroyed, for its own log line.
        foreach (var character in chosen)
        {
            // Rite creatures are destroyed outright; the log counts them as bosses.
            if (IsRiteCreature(character))
            {
                ZNetScene.instance.Destroy(character.gameObject);
                cleared++;
                continue;
            }

            // Other creatures lose their drops, are recorded by ZDO id for WasCleared, and are
            // killed with one huge hit.
            NoDrops(character);
            Cleared.Add(character.m_nview.GetZDO().m_uid);
            var hit = new HitData { m_point = character.transform.position };
            hit.m_damage.m_damage = KillDamage;
            character.Damage(hit);
        }

        // Creatures that died are the ones chosen but not destroyed.
        if (chosen.Count > 0)
        {
            Plugin.ModLogger.LogInfo(
                $"{rite}: {chosen.Count - cleared} creatures left inside died, {cleared} bosses vanished.");
        }
    }

    internal static bool WasCleared(Character character)
    {
        var nview = character.m_nview;
        // Answers only for creatures recorded by the latest ClearInside.
        return Cleared.Count > 0 && nview && nview.IsValid()
               && Cleared.Contains(nview.GetZDO().m_uid);
    }

    private static void NoDrops(Character character)
    {
        var drop = character.GetComponent<CharacterDrop>();
        if (!drop)
        {
            return;
        }

        // Drops are turned off first, then the CharacterDrop component is removed at once.
        drop.SetDropsEnabled(false);
        UnityEngine.Object.DestroyImmediate(drop);
    }

    /// <summary>
    /// ZDO keys hashed from fixed names. BossMark flags a Ragnarok boss, and the others belong to
    /// the same boss.
    /// </summary>
    internal static readonly int BossMark = StringExtensionMethods.GetStableHashCode("TempestRite_RagnarokBoss");
    internal static readonly int BossHealth = StringExtensionMethods.GetStableHashCode("TempestRite_RagnarokHealth");
    internal static readonly int BossDamage = StringExtensionMethods.GetStableHashCode("TempestRite_RagnarokDamage");
    internal static readonly int BossStars = StringExtensionMethods.GetStableHashCode("TempestRite_RagnarokStars");

    internal static bool IsRagnarokBoss(Character character)
    {
        var nview = character.m_nview;
        return nview && nview.IsValid() && nview.GetZDO().GetBool(BossMark);
    }

    internal static bool IsRiteCreature(Character character)
        => IsRagnarokBoss(character) || HoardBaneArena.RoleOf(character) != 0;

    internal static bool Hostile(Character character)
    {
        // Not a player, not tamed, not of the four friendly or neutral factions, and carrying no
        // SpawnArea or CreatureSpawner in its children, even inactive ones.
        return character && !character.IsPlayer() && !character.IsTamed()
            && HostileKind(character) && !IsSpawner(character);
    }

    private static bool HostileKind(Character character)
        => character.m_faction is not (Character.Faction.Players or Character.Faction.AnimalsVeg
            or Character.Faction.PlayerSpawned or Character.Faction.TrainingDummy);

    /// <summary>
    /// Prefab form of Hostile, which also excludes bosses; tamed state is not checked.
    /// </summary>
    internal static bool HostilePrefab(Character prefab)
        => !prefab.IsPlayer() && HostileKind(prefab) && !IsSpawner(prefab) && !prefab.IsBoss();

    private static bool IsSpawner(Character character)
        => character.GetComponentInChildren<SpawnArea>(true)
           || character.GetComponentInChildren<CreatureSpawner>(true);

    /// <summary>
    /// Server-side clear (`ClearInside`'s counterpart for creatures no client has loaded): the server's
    /// copy of the world holds those too.
    /// </summary>
    internal static void SweepOnServer(Vector3 center, float radius, string rite)
    {
        // Runs only on the server with a ZDO manager and scene.
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null || !ZNetScene.instance)
        {
            return;
        }

        var found = new List<ZDO>();
        FindAround(center, radius + 2f, found);
        var self = ZDOMan.GetSessionID();
        var reach = radius + 2f;
        var bosses = 0;
        var others = 0;
        foreach (var zdo in found)
        {
            // Boss-marked and role ZDOs in the searched zones are removed regardless of distance
            // or owner. Others must be within radius+2, not in an interior, not tamed, not owned,
            // and of a hostile non-boss prefab.
            if (!zdo.GetBool(BossMark)
                && zdo.GetInt(HoardBaneArena.Role) == 0)
            {
                if (Utils.DistanceXZ(zdo.GetPosition(), center) > reach || Character.InInterior(zdo.GetPosition())
                    || zdo.GetBool(ZDOVars.s_tamed) || Owned(zdo, self))
                {
                    continue;
                }

                var scene = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                var prefab = scene ? scene.GetComponent<Character>() : null;
                if (!prefab || !HostilePrefab(prefab))
                {
                    continue;
                }

                others++;
            }
            else
            {
                bosses++;
            }

            // The server takes ownership before destroying each ZDO.
            zdo.SetOwner(self);
            ZDOMan.instance.DestroyZDO(zdo);
        }

        if (bosses + others > 0)
        {
            Plugin.ModLogger.LogInfo(
                $"{rite}: took away {bosses} bosses and {others} creatures nobody's game had.");
        }
    }

    internal static void FindAround(Vector3 center, float reach, List<ZDO> found)
    {
        var zone = ZoneSystem.GetZone(center);
        // Zones are 64 units wide. Reach 42 gives ceil(42/64)+1 = 2, so a 5×5 block around the
        // center's zone is searched. Results are added to `found` without clearing it.
        var zones = Mathf.CeilToInt(reach / 64f) + 1;
        for (var dx = -zones; dx <= zones; dx++)
        {
            for (var dy = -zones; dy <= zones; dy++)
            {
                ZDOMan.instance.FindObjects(new Vector2s((short)(zone.x + dx), (short)(zone.y + dy)), found, new HashSet<ZoneSystem.SectorIndex>());
            }
        }
    }

    internal static void Begun(WeatherKind kind, Vector3 center)
    {
        // Only incursion kinds clear anything, and only where a scene exists.
        if (!WeatherKinds.IsIncursion(kind) || !ZNetScene.instance)
        {
            return;
        }

        ClearInside(center, PluginConfig.Radius(kind), WeatherKinds.Name(kind));
    }

    /// <summary>
    /// Unowned ZDOs are free. A ZDO owned by this session counts as owned except on a dedicated
    /// server. A ZDO owned by another peer counts as owned only while that peer is connected.
    /// </summary>
    private static bool Owned(ZDO zdo, long self)
    {
        var owner = zdo.GetOwner();
        if (owner == 0L)
        {
            return false;
        }

        if (owner == self)
        {
            return !ZNet.instance.IsDedicated();
        }

        return ZNet.instance.GetPeer(owner) != null;
    }

    private static void UpdatePins()
    {
        // Runs once per PinInterval.
        if (Time.time < _nextPin)
        {
            return;
        }

        _nextPin = Time.time + PinInterval;
        var minimap = Minimap.instance;
        var kind = Kind;
        if (!minimap || kind == WeatherKind.None)
        {
            RemovePins();
            return;
        }

        // A kind change drops both pins so that they are recreated with the new name.
        if (kind != _pinKind)
        {
            RemovePins();
        }

        _pinKind = kind;
        var center = Center;
        // Pins are created once and then only moved. The circle pin spans the diameter, and the
        // name falls back to Crimson's for any other kind.
        _areaPin ??= minimap.AddPin(center, Minimap.PinType.EventArea, string.Empty, false, false, 0L, default);

        var name = kind switch
        {
            WeatherKind.Ragnarok => Constants.Messages.RagnarokPin,
            WeatherKind.HoardBane => Constants.Messages.HoardBanePin,
            _ => Constants.Messages.CrimsonPin,
        };
        _namePin ??= minimap.AddPin(center, Minimap.PinType.RandomEvent, name, false, false, 0L, default);

        _areaPin.m_pos = center;
        _areaPin.m_worldSize = Radius * 2f;
        _namePin.m_pos = center;
        _namePin.m_animate = true;
        _namePin.m_doubleSize = true;
    }

    private static void RemovePins()
    {
        var minimap = Minimap.instance;
        if (minimap)
        {
            if (_areaPin != null)
            {
                minimap.RemovePin(_areaPin);
            }

            if (_namePin != null)
            {
                minimap.RemovePin(_namePin);
            }
        }

        _areaPin = null;
        _namePin = null;
        _pinKind = WeatherKind.None;
    }

    internal static void TintPins()
    {
        // Does nothing until the minimap has made an icon element for the area pin.
        if (_areaPin?.m_iconElement == null)
        {
            return;
        }

        var color = Tint(_pinKind);
        color.a = 0.9f;
        _areaPin.m_iconElement.color = color;
    }

    /// <summary>
    /// Ragnarok is orange, HoardBane is gold, and any other kind is red.
    /// </summary>
    internal static Color Tint(WeatherKind kind)
    {
        return kind switch
        {
            WeatherKind.Ragnarok => new Color(1f, 0.55f, 0.15f),
            WeatherKind.HoardBane => new Color(1f, 0.78f, 0.3f),
            _ => new Color(1f, 0.15f, 0.12f),
        };
    }

    private static void UpdateDome()
    {
        var kind = Kind;
        // Each kind has its own setting; the dome also needs a main camera.
        var shown = kind switch
        {
            WeatherKind.Crimson => PluginConfig.CrimsonBubble.IsOn(),
            WeatherKind.Ragnarok => PluginConfig.RagnarokBubble.IsOn(),
            WeatherKind.HoardBane => PluginConfig.HoardBaneBubble.IsOn(),
            _ => false,
        };

        if (!shown || !Camera.main)
        {
            HideDome();
            return;
        }

        var effect = _domeEffect;
        // The effect is searched for at most once per second until one is found.
        if (!effect)
        {
            if (Time.time < _nextDomeSearch)
            {
                return;
            }

            _nextDomeSearch = Time.time + DomeSearchInterval;
            effect = UnityEngine.Object.FindFirstObjectByType<ShieldDomeImageEffect>();
            if (!effect)
            {
                return;
            }
        }

        // A new effect instance means the old registration and draw distance are undone first.
        if (effect != _domeEffect)
        {
            HideDome();
            _domeEffect = effect;
        }

        // The key object is made inactive and kept across scene loads. Resetting the radius forces
        // the shield data to be sent.
        if (!_domeKey)
        {
            _domeKeyObject = new GameObject("TempestRite_IncursionBubble");
            _domeKeyObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_domeKeyObject);
            _domeKey = _domeKeyObject.AddComponent<ShieldGenerator>();
            _domeRadius = 0f;
        }

        var center = Center;
        var radius = Radius;
        if (_domeRadius == radius && _domeAt == center)
        {
            return;
        }

        _domeAt = center;
        _domeRadius = radius;
        // The effect's own draw distance is saved once so that HideDome can restore it. The dome
        // is then widened to at least the diameter plus 20, so radius 40 gives at least 100.
        if (_drawDistance < 0f)
        {
            _drawDistance = effect!.m_drawDistance;
        }

        effect!.m_drawDistance = Mathf.Max(_drawDistance, radius * 2f + 20f);
        effect.SetShieldData(_domeKey, center, radius, 1f, NoHit);
    }

    private static void HideDome()
    {
        // Unregisters the dome and restores the saved draw distance. -1 marks that nothing is
        // saved. The key object is kept for reuse.
        if (_domeEffect && _domeKey)
        {
            _domeEffect!.RemoveShield(_domeKey);
        }

        if (_domeEffect && _drawDistance >= 0f)
        {
            _domeEffect!.m_drawDistance = _drawDistance;
        }

        _drawDistance = -1f;
        _domeEffect = null;
        _domeRadius = 0f;
        _domeAt = Vector3.zero;
    }

    internal static bool FromServer(long sender)
    {
        // Needs a local player. The sender must be the server's peer, or this instance is the
        // server and sent the call itself.
        return ZNet.instance && ZRoutedRpc.instance != null && Player.m_localPlayer && (sender == ZRoutedRpc.instance.GetServerPeerID()
                                                                                        || ZNet.instance.IsServer() && sender == ZRoutedRpc.instance.m_id);
    }

    internal static void TellFar(WeatherKind kind, bool won)
    {
        PlayerMessages.Warning(string.Format(won ? Constants.Messages.IncursionWonFar : Constants.Messages.IncursionLostFar, WeatherKinds.Colored(kind)));
    }

    internal static bool Here(Vector3 center, WeatherKind kind)
    {
        // Within the circle plus 2 on the XZ plane; false without a local player.
        return Player.m_localPlayer && Utils.DistanceXZ(Player.m_localPlayer.transform.position, center) <= PluginConfig.Radius(kind) + 2f;
    }

    [SuppressMessage("ReSharper", "InlineTemporaryVariable")]
    internal static bool WasInside(Vector3 center)
    {
        // True if the player is held inside an incursion at this center, or was recorded in
        // _heldAt at it. _heldAt is consumed either way, and an inside answer sets _told so that
        // ResetSide does not record it again.
        var isInside = _side == Side.Inside && Utils.DistanceXZ(center, _sideAt) <= SamePlace;
        var isHeld = _heldAt.HasValue && Utils.DistanceXZ(center, _heldAt.Value) <= SamePlace;
        _heldAt = null;
        if (isInside)
        {
            _told = true;
        }

        return isInside || isHeld;
    }

    /// <summary>
    /// Side of each creature for the current incursion: true inside, false outside.
    /// </summary>
    private static readonly Dictionary<Character, bool> Sides = new Dictionary<Character, bool>();
    /// <summary>
    /// Saved draw distance of the dome effect; -1 when nothing is saved.
    /// </summary>
    private static float _drawDistance = -1f;
    /// <summary>
    /// Start far in the past so that WallWorks and the press check are false until the first real
    /// events.
    /// </summary>
    private static float _lastWallStep = -1000f;
    private static float _pressedAt = -1000f;

    /// <summary>
    /// ZDO ids of creatures killed by the latest ClearInside.
    /// </summary>
    private static readonly HashSet<ZDOID> Cleared = new HashSet<ZDOID>();
}
