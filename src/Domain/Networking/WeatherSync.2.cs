using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Common.Networking;
using LanleRel.TempestRite.Settings;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain.Networking;

/// <summary>Keeps every player's rites the same as the server's.
/// <para>
/// Clients ask the server to perform rites. The server checks the config and the caller's permissions, starts what it allows, and
/// sends its state to every validated peer. Clients also ask for the state again at regular intervals.
/// </para></summary>
internal static class WeatherSync
{
    /// <summary>
    /// Seconds between repeated asks until the first state has arrived.
    /// </summary>
    private const float StateRequestRetry = 10f;
    private const float AskDelay = 3f;
    /// <summary>
    /// Seconds between periodic resyncs once the state is known.
    /// </summary>
    private const float ResyncInterval = 60f;

    private enum Refusal
    {
        /// <summary>
        /// Values start at 1 and are sent as ints; a value the client does not recognise is shown
        /// as the admins-only refusal.
        /// </summary>
        AdminsOnly = 1,
        Disabled,
        Incursion,
    }

    private static bool _stateReceived;
    private static float _nextStateRequest;
    private static float _playerSeenAt = -1f;
    private static bool _wasPaused;
    private static bool _resyncing;
    private static float _nextResync;

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<ZPackage>("TempestRite_Request", RPC_Request);
        rpc.Register<ZPackage>("TempestRite_StateRequest", RPC_StateRequest);
        rpc.Register<ZPackage>("TempestRite_State", RPC_State);
        rpc.Register<ZPackage>("TempestRite_Refused", RPC_Refused);
    }

    /// <summary>Forgets everything held from the last session, so the next world is asked about afresh.</summary>
    internal static void ClearSession()
    {
        _stateReceived = false;
        _nextStateRequest = 0f;
        _playerSeenAt = -1f;
        _wasPaused = false;
        _resyncing = false;
        _nextResync = 0f;
    }

    internal static void Update()
    {
        // Only a client with a player and a routed RPC asks; the server holds the state itself.
        if (!ZNet.instance || ZNet.instance.IsServer() || ZRoutedRpc.instance is null || !Player.m_localPlayer)
        {
            return;
        }

        // While paused nothing is asked. The resync that was missed during the pause is asked for as soon as the game resumes.
        if (Game.IsPaused())
        {
            _wasPaused = true;
            return;
        }

        // Reset to -1 at session start, so the delay counts from when the player first appears in
        // each world.
        if (_playerSeenAt < 0f)
        {
            _playerSeenAt = Time.time;
        }

        // The first ask waits a few seconds after the player appears, and only a server with a matching version is asked.
        if (Time.time - _playerSeenAt < AskDelay || !RpcHandlers.ServerMatches)
        {
            return;
        }

        if (!_stateReceived)
        {
            if (Time.time < _nextStateRequest)
            {
                return;
            }

            // Set before asking, so a lost answer is asked for again after the retry interval.
            _nextStateRequest = Time.time + StateRequestRetry;
        }
        else
        {
            // A pause brings the resync forward rather than waiting out the rest of the interval.
            if (!_wasPaused && Time.time < _nextResync)
            {
                return;
            }

            _wasPaused = false;
            _nextResync = Time.time + ResyncInterval;
            // Marks the next state as the answer to a resync, so RPC_State only corrects the
            // running state and announces nothing.
            _resyncing = true;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_StateRequest", new ZPackage());
    }

    /// <summary>Whether the local player may perform rites, according to the config and whether they are an admin or the host.</summary>
    internal static bool LocalPlayerMayChange() =>
        WeatherPermissions.Allowed(
            PluginConfig.WhoCanChange.Value,
            ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost());

    /// <summary>Performs rites at a place. A server performs them itself, and a client asks the server to perform them.
    /// <para>
    /// Kinds that the config has disabled are dropped first. On the server the local player's permission is checked before anything
    /// is performed.
    /// </para></summary>
    internal static void RequestChange(List<WeatherKind> kinds, Vector3 position)
    {
        if (!ZNet.instance || ZRoutedRpc.instance is null)
        {
            return;
        }

        // FindAll returns a new list, so the caller's list is left as it was.
        kinds = kinds.FindAll(PluginConfig.IsEnabled);
        if (kinds.Count == 0)
        {
            return;
        }

        if (!ZNet.instance.IsServer())
        {
            ZPackage package = new();
            WriteKinds(package, kinds);
            package.Write(position);
            ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_Request", package);
            return;
        }

        if (!LocalPlayerMayChange())
        {
            PlayerMessages.Warning(Messages.RefusedAdminsOnly);
            return;
        }

        // On the server the caller is the server's own routed id, which Perform uses to tell a
        // local caller from a remote one.
        Perform(kinds, position, ZRoutedRpc.instance.m_id, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : string.Empty);
    }

    private static void RPC_Request(long sender, ZPackage package)
    {
        if (!IsServer() || !IsValidatedPeer(sender, out ZNetPeer peer))
        {
            return;
        }

        List<WeatherKind> kinds = ReadKinds(package);
        Vector3 position = package.ReadVector3();

        // Disabled kinds are dropped here as well, so they never start even if a modified peer asks for them.
        List<WeatherKind> allowed = kinds.FindAll(PluginConfig.IsEnabled);
        if (allowed.Count == 0)
        {
            Refuse(sender, Refusal.Disabled);
            return;
        }

        // The server checks the permission itself and does not rely on the client's own check.
        if (!WeatherPermissions.Allowed(PluginConfig.WhoCanChange.Value, IsAdmin(peer)))
        {
            Plugin.ModLogger.LogInfo(
                $"Refused {string.Join(", ", kinds)} performed by {peer.m_playerName}: admins only.");
            Refuse(sender, Refusal.AdminsOnly);
            return;
        }

        Perform(allowed, position, sender, peer.m_playerName);
    }

    /// <summary>Starts every rite that was asked for, then tells the players.
    /// <para>
    /// A kind that clashes with one already performed in this call is skipped. A kind that is refused at this place is left out,
    /// and the first refusal is reported to the caller.
    /// </para></summary>
    private static void Perform(List<WeatherKind> kinds, Vector3 position, long callerId, string callerName)
    {
        // A local caller gets refusals as an on-screen warning; a remote one gets a Refused RPC.
        bool local = callerId == ZRoutedRpc.instance.m_id;
        List<WeatherKind> weather = [];
        List<WeatherKind> beings = [];
        List<WeatherKind> performed = [];
        string refusal = null;

        foreach (WeatherKind kind in kinds)
        {
            if (!WeatherKinds.IsKnown(kind))
            {
                continue;
            }

            // The first of two clashing kinds in the list wins; the later one is skipped without
            // any refusal being reported.
            if (performed.Exists(d => WeatherKinds.Clashes(d, kind)))
            {
                continue;
            }

            // The arena check comes first; the rally check is consulted only when the arena has no
            // objection.
            string arena = IncursionArena.RiteRefusedHere(kind, position) ?? RallyPending.Refused(kind);
            if (arena is not null)
            {
                Plugin.ModLogger.LogInfo($"Refused the {WeatherKinds.Name(kind)} performed by {callerName}: {arena}.");

                // A refused incursion closes its pending entry with true, and the player is told
                // the keys were kept.
                if (WeatherKinds.IsIncursion(kind) && IncursionPending.Is(kind, position))
                {
                    IncursionPending.Done(kind, position, true);
                    arena += "\n" + Messages.IncursionKeysKept;
                }

                // Only the first refusal is reported, so one call yields at most one message.
                refusal ??= arena;
                continue;
            }

            if (WeatherKinds.IsIncursion(kind))
            {
                IncursionPending.Done(kind, position, false);
            }

            performed.Add(kind);

            // Blessings and rites for everyone are announced but hold no weather state.
            if (WeatherKinds.Personal(kind) || WeatherKinds.ForEveryone(kind))
            {
                Plugin.ModLogger.LogInfo($"{callerName} performed the {WeatherKinds.Name(kind)} at ({position.x:0}, {position.z:0}).");
                beings.Add(kind);

                if (kind is WeatherKind.SoulTether)
                {
                    SoulTether.PerformedOnServer(position);
                }

                if (kind is WeatherKind.RallyHorn)
                {
                    RallyPending.Sounded();
                }
            }
            else
            {
                WeatherState.Start(kind, callerName, position);

                if (WeatherKinds.IsIncursion(kind))
                {
                    IncursionArena.SweepOnServer(position, PluginConfig.Radius(kind), WeatherKinds.Name(kind));

                    if (!ZNet.instance.IsDedicated())
                    {
                        IncursionArena.Begun(kind, position);
                    }
                }

                CrimsonRaids.Performed(kind);
                RagnarokRush.Performed(kind);
                HoardBaneRush.Performed(kind);

                Log(callerName, kind);
                weather.Add(kind);
            }
        }

        if (refusal is not null)
        {
            if (local)
            {
                PlayerMessages.Warning(refusal);
            }
            else
            {
                Refuse(callerId, Refusal.Incursion, refusal);
            }
        }

        // When everything was refused or skipped, no state is saved or sent.
        if (performed.Count is 0)
        {
            return;
        }

        // A dedicated server has no local player to show the announcement to.
        if (Player.m_localPlayer)
        {
            Announce(weather, beings, position, local, callerName);
        }

        // Only weather rites hold state that is worth saving.
        if (weather.Count > 0)
        {
            WeatherStore.Save();
        }

        ZPackage state = StatePackage(weather, beings, position, callerId, callerName);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            // Peers still at uid 0 have not finished joining, and unvalidated peers could not read
            // the package.
            if (peer.m_uid != 0 && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "TempestRite_State", state);
            }
        }
    }

    /// <summary>Saves the server's state and sends it to every validated peer.</summary>
    internal static void Broadcast()
    {
        if (!IsServer() || ZRoutedRpc.instance is null)
        {
            return;
        }

        WeatherStore.Save();

        // Empty lists and caller 0 make clients treat this as a correction with nothing new to
        // announce.
        ZPackage package = StatePackage([], [], Vector3.zero, 0, string.Empty);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.m_uid != 0 && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "TempestRite_State", package);
            }
        }
    }

    private static void RPC_StateRequest(long sender, ZPackage package)
    {
        if (IsServer() && IsValidatedPeer(sender, out _))
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                "TempestRite_State",
                StatePackage([], [], Vector3.zero, 0, string.Empty));

            // RallyPending.Tell is handed only the asker's id, and only after the state has been
            // sent.
            RallyPending.Tell(sender);
        }
    }

    /// <summary>Sent back to the player, so a refused request is explained rather than ignored.</summary>
    private static void Refuse(long target, Refusal refusal, string reason = "")
    {
        ZPackage package = new();
        package.Write((int)refusal);
        package.Write(reason);
        ZRoutedRpc.instance.InvokeRoutedRPC(target, "TempestRite_Refused", package);
    }

    private static ZPackage StatePackage(
        List<WeatherKind> rites,
        List<WeatherKind> blessings,
        Vector3 position,
        long callerId,
        string callerName)
    {
        ZPackage package = new ();
        // The order written here must match the order RPC_State reads in: entries, rites,
        // blessings, position, caller id, caller name, history.
        WriteEntries(package, WeatherState.Entries());

        // The rites just performed, so clients can announce them.
        WriteKinds(package, rites);
        WriteKinds(package, blessings);

        package.Write(position);
        package.Write(callerId);
        package.Write(callerName);

        RiteHistory.Write(package);
        return package;
    }

    /// <summary>Takes on the server's state and announces what was just performed.</summary>
    private static void RPC_State(long sender, ZPackage package)
    {
        // Only the server may send this.
        if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
        {
            return;
        }

        List<WeatherState.Entry> entries = ReadEntries(package);
        List<WeatherKind> rites = ReadKinds(package);
        List<WeatherKind> blessings = ReadKinds(package);
        Vector3 position = package.ReadVector3();
        long callerId = package.ReadLong();
        string callerName = package.ReadString();

        // History is replaced on every state, resync answers included.
        RiteHistory.SetAll(RiteHistory.Read(package));

        // The answer to a periodic resync carries no new rites, so it only corrects the running state.
        if (_stateReceived && _resyncing && rites.Count == 0 && blessings.Count == 0 && callerId == 0)
        {
            _resyncing = false;
            WeatherState.Resync(entries);
            return;
        }

        // The periodic resync starts counting from the first state received.
        if (!_stateReceived)
        {
            // Counting starts at the first state, so the first resync comes a full interval after
            // joining.
            _nextResync = Time.time + ResyncInterval;
        }

        _stateReceived = true;
        WeatherState.SetAll(entries);

        foreach (WeatherKind kind in rites)
        {
            IncursionArena.Begun(kind, position);
        }

        // Callers compare ids to learn whether they performed the rite themselves, which changes
        // the wording.
        Announce(rites, blessings, position, callerId == ZRoutedRpc.instance.m_id, callerName);
    }

    /// <summary>Announces everything that was performed at once: the weather rites, then the blessings and the rites for
    /// everyone.</summary>
    private static void Announce(
        List<WeatherKind> rites,
        List<WeatherKind> blessings,
        Vector3 position,
        bool byLocalPlayer,
        string callerName)
    {
        RiteNews.Begin();
        // The finally makes sure RiteNews.Tell runs after Begin even if one of the announcers
        // throws.
        try
        {
            foreach (WeatherKind kind in rites)
            {
                WeatherState.Announce(kind, position, byLocalPlayer, callerName);
            }

            Blessings.Performed(blessings.FindAll(WeatherKinds.Personal), position, byLocalPlayer, callerName);
            KinshipRites.Performed(blessings.FindAll(WeatherKinds.ForEveryone), position, byLocalPlayer, callerName);
        }
        finally
        {
            RiteNews.Tell(byLocalPlayer, callerName);
        }
    }

    private static void RPC_Refused(long sender, ZPackage package)
    {
        // Only the server may send this.
        if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
        {
            return;
        }

        Refusal refusal = (Refusal)package.ReadInt();
        string reason = package.ReadString();

        string message = refusal switch
        {
            Refusal.Disabled     => Messages.RefusedDisabled,
            Refusal.Incursion    => reason,
            _                    => Messages.RefusedAdminsOnly,
        };
        PlayerMessages.Warning(message);
    }

    private static void Log(string who, WeatherKind kind)
    {
        // Timed rites log their remaining time and place; the rest log just the name.
        string text = WeatherKinds.Lasts(kind) && !WeatherKinds.Untimed(kind)
            ? $"{who} performed the {WeatherKinds.Name(kind)} for {TimeText.Duration(WeatherState.Remaining(kind))}{Where(kind)}."
            : $"{who} performed the {WeatherKinds.Name(kind)}.";

        Plugin.ModLogger.LogInfo(text);
    }

    /// <summary>The place and the radius a rite is tied to, for the log.</summary>
    private static string Where(WeatherKind kind)
    {
        if (!WeatherKinds.Located(kind))
        {
            return string.Empty;
        }

        Vector3 at = WeatherState.Position(kind);
        return $" at ({at.x:0}, {at.z:0}), within {PluginConfig.Radius(kind):0} m";
    }

    private static void WriteEntries(ZPackage package, List<WeatherState.Entry> entries)
    {
        package.Write(entries.Count);
        foreach (WeatherState.Entry entry in entries)
        {
            package.Write((int)entry.Kind);
            package.Write(entry.Remaining);
            package.Write(entry.Duration);
            package.Write(entry.CalledBy);
            package.Write(entry.Position);
        }
    }

    /// <summary>Writes a list of kinds: the count, then each kind.</summary>
    private static void WriteKinds(ZPackage package, List<WeatherKind> kinds)
    {
        package.Write(kinds.Count);
        foreach (WeatherKind kind in kinds)
        {
            package.Write((int)kind);
        }
    }

    private static List<WeatherKind> ReadKinds(ZPackage package)
    {
        int count = package.ReadInt();
        List<WeatherKind> kinds = new();
        for (int i = 0; i < count; i++)
        {
            // Unknown numbers are cast without checking; Perform skips kinds that
            // WeatherKinds.IsKnown rejects.
            kinds.Add((WeatherKind)package.ReadInt());
        }

        return kinds;
    }

    private static List<WeatherState.Entry> ReadEntries(ZPackage package)
    {
        int count = package.ReadInt();
        List<WeatherState.Entry> entries = new();
        for (int i = 0; i < count; i++)
        {
            WeatherKind kind = (WeatherKind)package.ReadInt();
            float remaining = package.ReadSingle();
            float duration = package.ReadSingle();
            string calledBy = package.ReadString();
            Vector3 position = package.ReadVector3();
            entries.Add(new WeatherState.Entry(kind, remaining, duration, calledBy, position));
        }

        return entries;
    }

    private static bool IsServer() => ZNet.instance && ZNet.instance.IsServer();

    private static bool IsValidatedPeer(long sender, out ZNetPeer peer)
    {
        peer = ZNet.instance.GetPeer(sender);
        return peer is not null && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc);
    }

    private static bool IsAdmin(ZNetPeer peer) =>
        ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetPeerHostName());
}
