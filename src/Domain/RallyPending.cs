using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Common.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The Rally-Horn Rite: until everyone has answered, signed off (Rally Done) or let the call
/// fade, no other Rally-Horn call can be made.
/// </summary>
internal static class RallyPending
{
    private const string Feature = "Rally-Horn pending call";

    // How long everyone is given, topped up by the lag margin below. Past that, whoever has
    // not answered is assumed to have let it fade rather than make the whole server wait on a
    // dead connection.
    private const float GraceSeconds = 15f;
    private const float CheckInterval = 1f;

    internal static bool Active { get; private set; }

    private static readonly HashSet<long> Owing = [];
    private static float _until;
    private static float _nextCheck;

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<bool>("TempestRite_RallyPending", RPC_Pending);
        rpc.Register<bool>("TempestRite_RallyDone", RPC_Done);
    }

    /// <summary>A call that is ending for any reason clears the hold with it.</summary>
    internal static void ClearSession()
    {
        Active = false;
        Owing.Clear();
        _until = _nextCheck = 0f;
    }

    /// <summary>
    /// Signs off the current call for the local player.
    /// </summary>
    internal static void Done()
    {
        if (!ZNet.instance || ZRoutedRpc.instance == null)
        {
            return;
        }

        if (ZNet.instance.IsServer())
        {
            Answered(ZRoutedRpc.instance.m_id);
        }
        else
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TempestRite_RallyDone", true);
        }
    }

    private static void RPC_Pending(long sender, bool active)
    {
        // Only the server's word counts here; a client cannot set the hold for others, and the
        // host keeps its own Active from Set rather than from this message.
        if (ZNet.instance && !ZNet.instance.IsServer() && sender == ZRoutedRpc.instance.GetServerPeerID())
        {
            Active = active;
        }
    }

    internal static void Sounded()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
        {
            return;
        }

        // The owing set is rebuilt from scratch on every new call, so answers left from an earlier
        // call cannot count toward this one.
        Owing.Clear();
        foreach (var peer in ZNet.instance.GetPeers())
        {
            // Peers with no id yet, or not validated, are never owed an answer, so they cannot
            // hold the call open.
            if (peer.m_uid != 0 && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
            {
                Owing.Add(peer.m_uid);
            }
        }

        // A dedicated server has no player to answer the call; on a host, its own player
        // owes an answer too.
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer)
        {
            Owing.Add(ZRoutedRpc.instance.m_id);
        }

        // The deadline is the call's configured length plus the grace margin; with 30 seconds
        // configured and the 15-second grace, the hold lasts at most 45 seconds.
        _until = Time.time + PluginConfig.RallyCallSeconds.Value + GraceSeconds;
        Set(true);
    }

    private static void RPC_Done(long sender, bool _)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer())
        {
            return;
        }
        Answered(sender);
    }

    private static void Answered(long who)
    {
        // Answers while no call is held, repeat answers and ids that were never owed are ignored;
        // the hold is released only by the answer that empties the set.
        if (!Active || !Owing.Remove(who) || Owing.Count > 0)
        {
            return;
        }

        Plugin.ModLogger.LogInfo("The Rally-Horn Rite's call is done: everyone answered, refused or let it fade.");
        Set(false);
    }

    /// <summary>
    /// Releases the hold when everyone has answered, signed off or let the call fade.
    /// </summary>
    internal static void Update()
    {
        if (!Active || !ZNet.instance || !ZNet.instance.IsServer() || Time.time < _nextCheck)
        {
            return;
        }

        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            // The next check is scheduled before the work, so a throwing pass still waits a full
            // interval before the next try.
            _nextCheck = Time.time + CheckInterval;

            // The local player's own answer is on its own id, not a peer's, so they are dropped
            // the moment they leave the game rather than left waiting out the grace.
            var self = ZRoutedRpc.instance?.m_id ?? 0;
            // Anyone who has left no longer owes an answer, so a departed player never holds the
            // call until the deadline.
            Owing.RemoveWhere(id => id == self ? !Player.m_localPlayer : ZNet.instance.GetPeer(id) == null);

            // The hold stays while answers are still owed and time remains; it is released either
            // when everyone has answered or when the deadline passes with some still owing.
            if (Owing.Count > 0 && Time.time < _until)
            {
                return;
            }

            if (Owing.Count > 0)
            {
                Plugin.ModLogger.LogInfo($"The Rally-Horn Rite's call is done: {Owing.Count} never answered.");
            }

            Owing.Clear();
            Set(false);
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }

    /// <summary>
    /// Sends the current state to one peer, so a player who joins mid-call learns of the hold.
    /// </summary>
    internal static void Tell(long peer)
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "TempestRite_RallyPending", Active);
        }
    }

    private static void Set(bool active)
    {
        // Active is set before any message is sent, so it changes on the server even when no
        // routed RPC instance exists to tell the clients.
        Active = active;
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (peer.m_uid != 0 && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "TempestRite_RallyPending", active);
            }
        }
    }

    /// <summary>The reason another call is being turned away.</summary>
    internal static string Refused(WeatherKind kind)
    {
        // Only a second Rally-Horn call is turned away; null means the call may go ahead.
        if (kind != WeatherKind.RallyHorn || !Active)
        {
            return null;
        }

        return Constants.Messages.RallyPendingRefused;
    }
}
