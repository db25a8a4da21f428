using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Common.Networking;
using LanleRel.TempestRite.Settings;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// Carries a player's tombstones to the rite's centre.
//
// The client finds free spots in rings around the centre and asks the server; the server checks
// that a rite was performed there (or that the asker is an admin), moves her graves onto the
// spots and answers with how it went, so she can be told and her death pins crossed out.
static class SoulTether
{
    /// <summary>
    /// This name is the key used with PatchGuard, both to switch this feature off and to report its
    /// failures.
    /// </summary>
    const string Feature = "Soul-Tether Rite";

    // The candidate spots: rings around the centre, spaced along each ring.
    const float FirstRing = 3f;
    const float RingStep = 1.6f;
    const int Rings = 7;
    const float Spacing = 1.6f;
    const int MaxSpots = 40;

    static int _roomMask;
    static int _groundMask;

    // The room a tombstone needs above its spot.
    static readonly Vector3 Room = new Vector3(0.55f, 0.7f, 0.55f);

    static readonly List<Performance> Recent = new List<Performance>();
    static readonly List<ZDO> Graves = new List<ZDO>();
    static readonly List<Vector3> Spots = new List<Vector3>();
    static readonly List<Vector3> Taken = new List<Vector3>();

    // Where a tombstone was put last. One that is found away from the centre on the next pull
    // didn't stay there, and its spot is learned as bad.
    static readonly Dictionary<ZDOID, Vector3> SetDown = new Dictionary<ZDOID, Vector3>();
    static readonly List<Vector3> BadSpots = new List<Vector3>();

    // The graves' positions before this pull moved them, for crossing out their death pins.
    static readonly List<Vector3> Left = new List<Vector3>();

    static readonly Collider[] Hits = new Collider[8];

    // How far above and below the ring's level the ground is looked for.
    const float GroundBelow = 0.6f;
    const float GroundAbove = 0.35f;

    // A spot off the raycast is taken from the ground heights only where they are this close
    // to the centre's level and this level among themselves.
    const float HillReach = 8f;
    const float HillRise = 1.5f;

    // How far above the ground a tombstone is set down.
    const float DropLift = 0.3f;

    // How far above the spot the room is checked from.
    const float RoomLift = 0.08f;

    // Height between tombstones stacked on the same spot.
    const float StackHeight = 1.4f;

    // How long, and how close, a performed rite answers a pull.
    const float AskWindow = 120f;
    const float AskReach = 6f;

    /// <summary>
    /// How far from the centre a spot or grave may lie: the outermost ring, 3 + 6 × 1.6 = 12.6,
    /// plus some margin.
    /// </summary>
    const float SpotReach = 16.2f;

    // Spots closer than this to a tombstone are taken.
    const float Gap = 1.5f;

    /// <summary>
    /// BadSpots is capped at this size. When it is full, the oldest entry is dropped.
    /// </summary>
    const int MaxBadSpots = 64;

    // How close a death pin must be to a grave's old position to be crossed out.
    const float PinReach = 6f;

    /// <summary>
    /// A stable hash is used so the server and clients compute the same value for the prefab name.
    /// </summary>
    static readonly int TombstoneHash = "Player_tombstone".GetStableHashCode();

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<ZPackage>("TempestRite_SoulTether", RPC_Pull);
        rpc.Register<ZPackage>("TempestRite_SoulTetherDone", RPC_Done);
    }

    internal static void ClearSession()
    {
        Recent.Clear();
        SetDown.Clear();
        BadSpots.Clear();
    }

    internal static void PerformedOnServer(Vector3 position)
    {
        // Performances older than AskWindow seconds are dropped, so the list stays short.
        Recent.RemoveAll(p => Time.time - p.Time > AskWindow);
        Recent.Add(new Performance(position, Time.time));
    }

    static void RPC_Pull(long sender, ZPackage package)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || PatchGuard.IsDisabled(Feature)) return;

        try
        {
            var peer = ZNet.instance.GetPeer(sender);
            // Only peers that passed validation may pull.
            if (peer == null || !RpcHandlers.ValidatedPeers.Contains(peer.m_rpc)) return;

            // The player is the sender's own character, so she can only pull her own graves.
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            // The player ID comes from the sender's own character, not from the package, so a
            // client cannot name someone else.
            var playerId = zdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0;
            if (playerId == 0) return;

            var center = package.ReadVector3();

            // The spots are read before the range check because the package has to be read in
            // order. At most MaxSpots are taken, whatever count the client sends.
            var spots = ReadSpots(package, MaxSpots);

            // The client has to be standing within the blessing range plus SpotReach of the centre
            // it names.
            if (Utils.DistanceXZ(peer.GetRefPos(), center) > PluginConfig.BlessingRange.Value + SpotReach) return;

            var trusted = ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetPeerHostName());

            // A false result means the pull was refused. No reply is sent, so the client is told
            // nothing.
            if (!Pull(playerId, peer.m_playerName, center, spots, trusted, out var moved, out var there)) return;

            // Answered to just her, with where the graves were before.
            var reply = new ZPackage();

            reply.Write(moved);
            reply.Write(there);
            // Left is static and shared; it holds the values from the Pull call just above.
            reply.Write(Left.Count);
            foreach (var was in Left)
            {
                reply.Write(was);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TempestRite_SoulTetherDone", reply);
        }
        catch (Exception failure)
        {
            PatchGuard.Fail(Feature, failure);
        }
    }

    static bool Pull(long playerId, string playerName, Vector3 center, List<Vector3> spots, bool trusted,
        out int moved, out int there)
    {
        moved = there = 0;
        Left.Clear();

        Recent.RemoveAll(p => Time.time - p.Time > AskWindow);
        // A performance answers each player once, and only when it was within AskReach of the
        // centre she asked about.
        var performed = Recent.Find(p => Vector3.Distance(p.Position, center) <= AskReach && !p.Pulled.Contains(playerId));

        // Without a rite performed there, only an admin may pull.
        if (performed == null && !trusted) return false;

        if (performed != null)
        {
            performed.Pulled.Add(playerId);
            // The pull centres on where the rite was performed, not on the point the client sent.
            center = performed.Position;
        }

        Graves.Clear();
        Taken.Clear();

        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (zdo.GetPrefab() != TombstoneHash) continue;

            // The tombstone's owner field holds the player ID of the dead player.
            var mine = zdo.GetLong(ZDOVars.s_owner, 0) == playerId;

            if (Near(zdo.GetPosition(), center))
            {
                // Her graves already close enough are counted as there and left in place. Anyone
                // else's grave nearby only takes up room.
                if (!mine || Utils.DistanceXZ(zdo.GetPosition(), center) <= PluginConfig.TetherLeaveWithin.Value)
                {
                    Taken.Add(zdo.GetPosition());
                    if (mine) there++;
                    continue;
                }
            }

            if (mine) Graves.Add(zdo);
        }

        // A grave this pulls again was set down by an earlier pull and didn't stay there.
        foreach (var zdo in Graves)
        {
            if (!SetDown.TryGetValue(zdo.m_uid, out var was)) continue;
            SetDown.Remove(zdo.m_uid);

            // When BadSpots is full, the oldest entry is dropped so the list never grows past
            // MaxBadSpots.
            if (BadSpots.Count >= MaxBadSpots) BadSpots.RemoveAt(0);
            BadSpots.Add(was);

            Plugin.ModLogger.LogInfo(string.Format("{0}: a tombstone of {1} didn't stay at ({2:0}, {3:0}, {4:0}); that spot is skipped from now on.", Feature, playerName, was.x, was.y, was.z));
        }

        // Spots sent by the client are checked again here: within reach, close to the centre's
        // height, and not on a spot learned as bad.
        spots.RemoveAll(s => Utils.DistanceXZ(s, center) > SpotReach
            || Mathf.Abs(s.y - center.y) > 10.5f
            || Bad(s));

        if (spots.Count == 0)
        {
            // With no spot left, Fallback always supplies one, so PickSpot never sees an empty
            // list.
            spots.Add(Fallback(center));
        }

        foreach (var zdo in Graves)
        {
            var target = PickSpot(spots, center);
            // The chosen spot counts as taken, so the next grave goes somewhere else or stacks on
            // top.
            Taken.Add(target);

            // The position before the move, for crossing out the death pin.
            Left.Add(zdo.GetVec3(ZDOVars.s_spawnPoint, zdo.GetPosition()));

            Move(zdo, target, center);
            // Remembered so that if the grave is pulled again later, this spot is learned as bad.
            SetDown[zdo.m_uid] = target;
            moved++;
        }

        Plugin.ModLogger.LogInfo(string.Format("{0}: pulled {1} tombstones of {2} to the obliterator at ({3:0}, {4:0}).", Feature, moved, playerName, center.x, center.z));

        return true;
    }

    // A spot close to one where a tombstone didn't stay.
    static bool Bad(Vector3 spot)
    {
        foreach (var was in BadSpots)
        {
            if (Utils.DistanceXZ(spot, was) < 1f && Mathf.Abs(spot.y - was.y) < 3f)
            {
                return true;
            }
        }

        return false;
    }

    static bool Near(Vector3 position, Vector3 center)
    {
        return Utils.DistanceXZ(position, center) <= SpotReach
            && Mathf.Abs(position.y - center.y) < 11.5f;
    }

    // With no usable spot, the first good bearing on the first ring, set just above the ground.
    static Vector3 Fallback(Vector3 center)
    {
        // If all eight bearings are bad, it falls back to due east on the first ring.
        var standing = center + new Vector3(FirstRing, 0f, 0f);
        for (var i = 0; i < 8; i++)
        {
            var bearing = i * Mathf.PI / 4f;
            var at = center + new Vector3(Mathf.Cos(bearing) * FirstRing, 0f, Mathf.Sin(bearing) * FirstRing);

            if (!Bad(at))
            {
                standing = at;
                break;
            }
        }

        var level = center.y;
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(standing, out var ground)
            && Mathf.Abs(ground - center.y) < 50f)
        {
            level = Mathf.Max(level, ground);
        }

        // The fallback spot is 0.5 above the higher of the centre's level and the ground.
        standing.y = level + 0.5f;
        return standing;
    }

    static Vector3 PickSpot(List<Vector3> spots, Vector3 center)
    {
        // The smallest ring with a free spot, the freest spot on it.
        var ring = int.MaxValue;
        var gap = -1f;
        var spot = spots[0];
        var fallback = spots[0];
        var fallbackGap = -1f;

        foreach (var candidate in spots)
        {
            // The distance to the nearest taken spot. With nothing taken, every candidate is
            // MaxValue and counts as free.
            var own = float.MaxValue;
            foreach (var restamped in Taken) own = Mathf.Min(own, Utils.DistanceXZ(candidate, restamped));

            // The fallback tracks the freest spot overall, including crowded ones, in case every
            // spot is closer than Gap to something taken.
            if (own > fallbackGap)
            {
                fallbackGap = own;
                fallback = candidate;
            }
            if (own < Gap) continue;

            // Ring index from the distance, e.g. 6.2 from the centre gives (6.2 − 3) / 1.6 = 2.
            var outFrom = Mathf.RoundToInt((Utils.DistanceXZ(candidate, center) - FirstRing) / RingStep);
            if (outFrom > ring || (outFrom == ring && own <= gap)) continue;

            ring = outFrom;
            gap = own;
            spot = candidate;
        }

        // A gap of 0 or more means at least one spot was free.
        if (gap >= 0) return spot;

        // No free spot left: stack on the freest one, above the tombstones already there.
        var packed = 0;
        foreach (var restamped in Taken)
        {
            if (Utils.DistanceXZ(fallback, restamped) < Gap) packed++;
        }
        // Each tombstone already within Gap raises this one by another StackHeight, e.g. 2 below
        // puts it 2.8 up.
        return fallback + Vector3.up * (StackHeight * packed);
    }

    static void Move(ZDO zdo, Vector3 spot, Vector3 center)
    {
        var facing = center - spot;
        facing.y = 0f;

        // The grave is turned to face away from the centre. A spot right on the centre has no
        // direction, so the grave keeps its old rotation.
        var rotation = facing.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(-facing.normalized)
            : zdo.GetRotation();

        // Owned by the server while it is written, then released and sent to the clients.
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.SetPosition(spot);
        zdo.SetRotation(rotation);
        zdo.Set(ZDOVars.s_spawnPoint, spot);

        // The grave is no longer in water at its new spot.
        zdo.Set(ZDOVars.s_inWater, false);

        if (ZNetScene.instance)
        {
            var view = ZNetScene.instance.FindInstance(zdo);
            if (view != null)
            {
                // A live instance is moved too, so the object and its rigidbody don't pull the ZDO
                // back to the old position.
                view.transform.SetPositionAndRotation(spot, rotation);

                var body = view.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = spot;
                    body.rotation = rotation;
                    // linearVelocity exists only in newer Unity versions; it stops any motion that
                    // would carry the grave off the spot.
                    body.linearVelocity = Vector3.zero;
                }
            }
        }

        zdo.SetOwner(0);
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    internal static void Received(Vector3 position)
    {
        Ask(position, false);
    }

    internal static void Summoned()
    {
        if (Player.m_localPlayer)
        {
            // A summoned pull is sent as trusted, which is only honoured on the host's direct
            // path.
            Ask(Player.m_localPlayer.transform.position, true);
        }
    }

    static void Ask(Vector3 position, bool summoned)
    {
        if (PatchGuard.IsDisabled(Feature) || !ZNet.instance || ZRoutedRpc.instance == null || !Player.m_localPlayer) return;

        try
        {
            FindSpots(position, Spots);

            // The host answers its own player directly.
            if (ZNet.instance.IsServer())
            {
                var player = Player.m_localPlayer;
                // A copy of Spots is passed because Pull removes entries from the list it gets.
                if (Pull(player.GetPlayerID(), player.GetPlayerName(), position, new List<Vector3>(Spots), summoned, out var moved, out var there))
                {
                    Done(moved, there, Left);
                }
                return;
            }

            var package = new ZPackage();
            package.Write(position);
            package.Write(Spots.Count);
            foreach (var spot in Spots)
            {
                package.Write(spot);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_SoulTether", package);
        }
        catch (Exception failure)
        {
            PatchGuard.Fail(Feature, failure);
        }
    }

    static void RPC_Done(long sender, ZPackage package)
    {
        // Only the server's answer is accepted, and never on the server itself.
        if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID()) return;

        try
        {
            var moved = package.ReadInt();
            var there = package.ReadInt();
            // Old positions are not capped, since each moved grave has one.
            var left = ReadSpots(package, int.MaxValue);
            Done(moved, there, left);
        }
        catch (Exception failure)
        {
            PatchGuard.Fail(Feature, failure);
        }
    }

    static void Done(int moved, int there, List<Vector3> left)
    {
        Tell(moved, there);
        CrossOutDeathPins(left);
    }

    // Each old grave position crosses out the nearest death pin within reach, each pin once.
    static void CrossOutDeathPins(List<Vector3> left)
    {
        var minimap = Minimap.instance;
        if (!minimap || left.Count == 0) return;

        var crossed = 0;
        var used = new List<Minimap.PinData>();
        foreach (var was in left)
        {
            Minimap.PinData nearest = null;
            var best = PinReach;
            foreach (var pin in minimap.m_pins)
            {
                // A pin already matched is skipped, so two graves never cross out the same pin.
                if (pin.m_type != Minimap.PinType.Death || used.Contains(pin)) continue;

                var distance = Utils.DistanceXZ(pin.m_pos, was);
                if (distance > best) continue;

                best = distance;
                nearest = pin;
            }

            if (nearest == null) continue;

            used.Add(nearest);
            // A pin that was already crossed out is still used up, but it is not counted.
            if (!nearest.m_checked)
            {
                nearest.m_checked = true;
                crossed++;
            }
        }

        if (crossed > 0)
        {
            // The minimap is redrawn only when something actually changed.
            minimap.m_pinUpdateRequired = true;
        }
    }

    static void Tell(int moved, int there)
    {
        var name = WeatherKinds.Colored(WeatherKind.SoulTether);
        if (moved > 0)
        {
            PlayerMessages.TopLeft(string.Format(Messages.SoulTetherPulled, name));
            return;
        }

        PlayerMessages.TopLeft(string.Format(there > 0 ? Messages.SoulTetherAllThere : Messages.SoulTetherNone, name));
    }

    internal static void FindSpots(Vector3 center, List<Vector3> spots)
    {
        FindSpots(center, spots, Room);
    }

    internal static void FindSpots(Vector3 center, List<Vector3> spots, Vector3 room)
    {
        spots.Clear();

        // The masks are built once, on first use. The room mask also includes items and
        // characters, so a spot where something stands counts as occupied.
        if (_roomMask == 0)
        {
            _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            _roomMask = _groundMask | LayerMask.GetMask("item", "piece_nonsolid", "character", "character_net", "character_noenv");
        }

        for (var ring = 0; ring < Rings && spots.Count < MaxSpots; ring++)
        {
            var radius = FirstRing + ring * RingStep;
            // The number of spots follows the circumference, at least 6. For example, radius 3
            // gives floor(18.85 / 1.6) = 11.
            var count = Mathf.Max(6, Mathf.FloorToInt(2f * Mathf.PI * radius / Spacing));

            // Every other ring is turned by half a step, so the spots don't line up.
            var offset = ring * 0.5f * (2f * Mathf.PI / count);
            for (var i = 0; i < count && spots.Count < MaxSpots; i++)
            {
                var angle = offset + i * 2f * Mathf.PI / count;
                var at = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                if (Free(at, center.y, room, out var spot))
                {
                    spots.Add(spot);
                }
            }
        }
    }

    // Ground under the spot near the ring's level, and nothing in the room above it.
    static bool Free(Vector3 at, float level, Vector3 room, out Vector3 spot)
    {
        spot = at;

        // A short downward ray, 1 long, that starts 0.4 above the ring's level, so it only finds
        // ground near that level.
        if (Physics.Raycast(new Vector3(at.x, level + GroundAbove + 0.05f, at.z), Vector3.down, out var hit, 1f, _groundMask, QueryTriggerInteraction.Ignore))
        {
            spot = new Vector3(at.x, hit.point.y + DropLift, at.z);
        }
        else if (!OnHill(at, level, room, out spot))
        {
            return false;
        }

        // OverlapBox takes half extents, so the box is centred at room.y above the spot plus
        // RoomLift.
        return Physics.OverlapBoxNonAlloc(spot + Vector3.up * (RoomLift + room.y), room, Hits, Quaternion.identity, _roomMask, QueryTriggerInteraction.Ignore) == 0;
    }

    // The ground heights at the spot and its room's corners, if they are level enough.
    static bool OnHill(Vector3 at, float level, Vector3 room, out Vector3 spot)
    {
        spot = at;
        if (!ZoneSystem.instance) return false;

        var lowest = float.MaxValue;
        var highest = float.MinValue;
        for (var i = 0; i < 5; i++)
        {
            // The spot itself plus four corners: i = 1 gives (−x, +z), 2 gives (+x, +z), 3 gives
            // (−x, −z), 4 gives (+x, −z).
            var corner = i == 0
                ? at
                : at + new Vector3(i % 2 == 0 ? room.x : -room.x, 0f, i < 3 ? room.z : -room.z);

            if (!ZoneSystem.instance.GetGroundHeight(corner, out var height)) return false;

            lowest = Mathf.Min(lowest, height);
            highest = Mathf.Max(highest, height);
        }

        if (highest - lowest > HillRise || Mathf.Abs(highest - level) > HillReach) return false;

        // The spot sits on the highest of the five ground heights, so the tombstone doesn't sink
        // into a slope.
        spot = new Vector3(at.x, highest + DropLift, at.z);
        return true;
    }

    static List<Vector3> ReadSpots(ZPackage package, int max = MaxSpots)
    {
        // The count comes from the network, so it is clamped to between 0 and max, and a negative
        // or huge value cannot size the list.
        var count = Mathf.Clamp(package.ReadInt(), 0, max);
        var spots = new List<Vector3>(count);
        for (var i = 0; i < count; i++) spots.Add(package.ReadVector3());
        return spots;
    }

    sealed class Performance
    {
        public Performance(Vector3 position, float time)
        {
            Position = position;
            Time = time;
            Pulled = new HashSet<long>();
        }

        internal Vector3 Position { get; }
        internal float Time { get; }
        internal HashSet<long> Pulled { get; }
    }
}
