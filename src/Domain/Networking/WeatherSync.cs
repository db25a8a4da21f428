/*
 * Carries rite requests and the shared rite state between clients and the server over routed RPCs.
 * A client's RequestChange reaches RPC_Request, which checks sender and permission and calls
 * Perform; Perform starts accepted rites, saves, and sends a state package to every validated
 * peer, while refusals return through RPC_Refused. From Update, clients ask for state: every
 * StateRequestRetry seconds until the first arrives, then every ResyncInterval or after a pause.
 * When the server lacks the mod, PerformHere runs a reduced local path and relays blessings with
 * TempestRite_Performed. ClearSession resets all timers between sessions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Common.Networking;
using LanleRel.TempestRite.Settings;
using LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain.Networking
{
    internal static class WeatherSync
    {
        /// <summary>
        /// Sent as an int; starting at 1 keeps 0 unused, and RPC_Refused shows any unknown value as
        /// AdminsOnly.
        /// </summary>
        private enum Refusal { AdminsOnly = 1, Disabled, Incursion }

        /// <summary>How long the local player must be in the world before the first state request.</summary>
        private const float AskDelay = 3f;

        /// <summary>
        /// Gap in seconds between state requests while no state has arrived yet.
        /// </summary>
        private const float StateRequestRetry = 10f;

        /// <summary>How often a client that already has the state asks for it again.</summary>
        private const float ResyncInterval = 60f;

        /// <summary>
        /// Splits Update between first-contact retries and periodic resyncs; only RPC_State sets
        /// it.
        /// </summary>
        private static bool _stateReceived;
        private static float _nextStateRequest;
        /// <summary>
        /// Set while the game is paused so the first unpaused Update resyncs at once.
        /// </summary>
        private static bool _wasPaused;

        /// <summary>
        /// Marks that a periodic resync is outstanding, so the next plain state reply goes to
        /// WeatherState.Resync instead of SetAll and is not announced.
        /// </summary>
        private static bool _resyncing;
        private static float _nextResync;
        /// <summary>
        /// Time the local player was first seen this session; -1 means not yet, and Update waits
        /// AskDelay from it.
        /// </summary>
        private static float _playerSeenAt = -1f;

        /// <summary>
        /// All five handlers take a single ZPackage; the names must match those passed to
        /// InvokeRoutedRPC below.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("TempestRite_Request", RPC_Request);
            rpc.Register<ZPackage>("TempestRite_StateRequest", RPC_StateRequest);
            rpc.Register<ZPackage>("TempestRite_State", RPC_State);
            rpc.Register<ZPackage>("TempestRite_Refused", RPC_Refused);
            rpc.Register<ZPackage>("TempestRite_Performed", RPC_Performed);
        }

        internal static void ClearSession()
        {
            _stateReceived = false;
            _nextStateRequest = 0f;
            _playerSeenAt = -1f;
            _wasPaused = false;
            _resyncing = false;
            _nextResync = 0f;
        }

        /// <summary>
        /// Client-side only: a server or host never asks itself for state.
        /// </summary>
        internal static void Update()
        {
            if (!ZNet.instance || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || !Player.m_localPlayer)
            {
                return;
            }

            // While paused nothing is sent, but the flag forces a resync as soon as play resumes,
            // whatever _nextResync says.
            if (Game.IsPaused())
            {
                _wasPaused = true;
                return;
            }

            if (_playerSeenAt < 0f)
            {
                _playerSeenAt = Time.time;
            }

            // Also waits for RpcHandlers.ServerMatches, so nothing is asked of a server that has
            // not matched.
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

                // Scheduled before sending, so an unanswered request repeats: player seen at 0 s,
                // first request at 3 s, next at 13 s, until RPC_State sets _stateReceived.
                _nextStateRequest = Time.time + StateRequestRetry;
            }
            else
            {
                if (!_wasPaused && Time.time < _nextResync)
                {
                    return;
                }

                _wasPaused = false;
                _nextResync = Time.time + ResyncInterval;
                _resyncing = true;
            }

            // The package is empty; the server replies by sender id alone.
            ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_StateRequest", new ZPackage());
        }

        /// <summary>
        /// The same WeatherPermissions rule the server applies to peers, with admin status taken
        /// from ZNet's local admin-or-host check.
        /// </summary>
        internal static bool LocalPlayerMayChange() =>
            WeatherPermissions.Allowed(PluginConfig.WhoCanChange.Value, ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost());

        /// <summary>
        /// Kinds disabled in config are dropped first. The request then runs locally if the server
        /// lacks the mod, goes as TempestRite_Request from any other client, or calls Perform
        /// directly on the server or host.
        /// </summary>
        internal static void RequestChange(List<WeatherKind> kinds, Vector3 position)
        {
            if (!ZNet.instance || ZRoutedRpc.instance == null)
            {
                return;
            }

            // FindAll returns a new list, so the caller's list is left as it was.
            kinds = kinds.FindAll(PluginConfig.IsEnabled);
            if (kinds.Count == 0)
            {
                return;
            }

            if (!ZNet.instance.IsServer() && RpcHandlers.ServerLacksMod)
            {
                PerformHere(kinds, position);
                return;
            }

            if (!ZNet.instance.IsServer())
            {
                var package = new ZPackage();
                WriteKinds(package, kinds);
                package.Write(position);
                ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_Request", package);
                return;
            }

            // The host checks its own permission here because RPC_Request never runs for it.
            if (!LocalPlayerMayChange())
            {
                PlayerMessages.Warning(Messages.RefusedAdminsOnly);
                return;
            }

            // Passing this instance's own routed id makes Perform treat the rite as the local
            // player's.
            Perform(kinds, position, ZRoutedRpc.instance.m_id, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : string.Empty);
        }

        /// <summary>
        /// Server handler; reads kinds then position, the order RequestChange wrote them, and
        /// ignores senders that are unknown or not validated without replying.
        /// </summary>
        private static void RPC_Request(long sender, ZPackage package)
        {
            if (!IsServer() || !IsValidatedPeer(sender, out var peer))
            {
                return;
            }

            var requested = ReadKinds(package);
            var position = package.ReadVector3();
            // Kinds disabled on the server are dropped even if the client allowed them; if none
            // remain the sender gets a Disabled refusal.
            var kinds = requested.FindAll(PluginConfig.IsEnabled);

            if (kinds.Count == 0)
            {
                Refuse(sender, Refusal.Disabled);
                return;
            }

            // Permission is judged on the server's WhoCanChange setting and admin list, not the
            // client's.
            if (!WeatherPermissions.Allowed(PluginConfig.WhoCanChange.Value, IsAdmin(peer)))
            {
                Plugin.ModLogger.LogInfo($"Refused {string.Join(", ", requested)} performed by {peer.m_playerName}: admins only.");
                Refuse(sender, Refusal.AdminsOnly);
                return;
            }

            Perform(kinds, position, sender, peer.m_playerName);
        }

        /// <summary>
        /// Server side of a request. Kinds are taken in order, and unknown kinds or ones that clash
        /// with an already accepted kind are skipped, so the earlier of two clashing kinds wins.
        /// </summary>
        private static void Perform(List<WeatherKind> kinds, Vector3 position, long callerId, string callerName)
        {
            var byLocalPlayer = callerId == ZRoutedRpc.instance.m_id;
            var rites = new List<WeatherKind>();
            var blessings = new List<WeatherKind>();
            var accepted = new List<WeatherKind>();
            string refusal = null;
            var refusedIncursion = WeatherKind.None;

            foreach (var kind in kinds)
            {
                if (!WeatherKinds.IsKnown(kind) || accepted.Exists(other => WeatherKinds.Clashes(other, kind)))
                {
                    continue;
                }

                // The arena check runs first and RallyPending is asked only if it has no
                // objection; any non-null string is the refusal text.
                var reason = IncursionArena.RiteRefusedHere(kind, position) ?? RallyPending.Refused(kind);
                if (reason != null)
                {
                    Plugin.ModLogger.LogInfo($"Refused the {WeatherKinds.Name(kind)} performed by {callerName}: {reason}.");

                    // A pending incursion at this spot is closed with true and the message tells
                    // the caller the keys were kept.
                    if (WeatherKinds.IsIncursion(kind) && IncursionPending.Is(kind, position))
                    {
                        IncursionPending.Done(kind, position, true);
                        reason = reason + "\n" + Messages.IncursionKeysKept;
                    }

                    // Only the first refusal text is shown, and only the first refused incursion
                    // is kept for the ley glimpse.
                    if (refusal == null)
                    {
                        refusal = reason;
                    }

                    if (WeatherKinds.IsIncursion(kind) && refusedIncursion == WeatherKind.None)
                    {
                        refusedIncursion = kind;
                    }

                    continue;
                }

                if (WeatherKinds.IsIncursion(kind))
                {
                    // An accepted incursion closes its pending entry with false.
                    IncursionPending.Done(kind, position, false);
                }

                accepted.Add(kind);

                // Personal and for-everyone kinds are blessings: logged, relayed and announced,
                // but never started in WeatherState.
                if (WeatherKinds.Personal(kind) || WeatherKinds.ForEveryone(kind))
                {
                    Plugin.ModLogger.LogInfo($"{callerName} performed the {WeatherKinds.Name(kind)} at ({position.x:0}, {position.z:0}).");
                    blessings.Add(kind);

                    if (kind == WeatherKind.SoulTether)
                    {
                        SoulTether.PerformedOnServer(position);
                    }

                    if (kind == WeatherKind.RallyHorn)
                    {
                        RallyPending.Sounded();
                    }

                    continue;
                }

                // Every other accepted kind is a rite started under the caller's name at the
                // request position.
                WeatherState.Start(kind, callerName, position);

                if (WeatherKinds.IsIncursion(kind))
                {
                    // The sweep runs on the server; Begun runs here only on a host, because
                    // RPC_State, which calls it on clients, returns early on the server.
                    IncursionArena.SweepOnServer(position, PluginConfig.Radius(kind), WeatherKinds.Name(kind));

                    if (!ZNet.instance.IsDedicated())
                    {
                        IncursionArena.Begun(kind, position);
                    }
                }

                // Each started rite is passed to all three, whatever its kind.
                CrimsonRaids.Performed(kind);
                RagnarokRush.Performed(kind);
                HoardBaneRush.Performed(kind);
                Log(callerName, kind);
                rites.Add(kind);
            }

            // A refusal still goes out when other kinds were accepted; the host sees it directly,
            // a remote caller gets TempestRite_Refused with the incursion kind and position for
            // LeySurvey.
            if (refusal != null)
            {
                if (byLocalPlayer)
                {
                    PlayerMessages.Warning(refusal);
                    LeySurvey.Glimpse(refusedIncursion, position);
                }
                else
                {
                    Refuse(callerId, Refusal.Incursion, refusal, refusedIncursion, position);
                }
            }

            if (accepted.Count == 0)
            {
                return;
            }

            // Without a local player, as on a dedicated server, nothing is announced here.
            if (Player.m_localPlayer)
            {
                Announce(rites, blessings, position, byLocalPlayer, callerName);
            }

            // Only started rites trigger a save; blessings alone do not.
            if (rites.Count > 0)
            {
                WeatherStore.Save();
            }

            // One package goes to every validated peer with a uid; the caller id inside lets each
            // client tell whether the rite was its own.
            var state = StatePackage(rites, blessings, position, callerId, callerName);
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_uid != 0 && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "TempestRite_State", state);
                }
            }
        }

        /// <summary>
        /// Saves, then pushes the current state with no rites, no blessings and caller 0 to every
        /// validated peer.
        /// </summary>
        internal static void Broadcast()
        {
            if (!IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }

            WeatherStore.Save();

            var state = StatePackage(new List<WeatherKind>(), new List<WeatherKind>(), Vector3.zero, 0, string.Empty);
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_uid != 0 && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "TempestRite_State", state);
                }
            }
        }

        /// <summary>
        /// Replies to the asker only, with a package carrying no new rites, then passes the sender
        /// to RallyPending.Tell.
        /// </summary>
        private static void RPC_StateRequest(long sender, ZPackage package)
        {
            if (!IsServer() || !IsValidatedPeer(sender, out _))
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "TempestRite_State",
                StatePackage(new List<WeatherKind>(), new List<WeatherKind>(), Vector3.zero, 0, string.Empty));
            RallyPending.Tell(sender);
        }

        /// <summary>
        /// Field order must match RPC_Refused: code, reason, kind as int, position; the defaults
        /// fill the unused fields of non-incursion refusals.
        /// </summary>
        private static void Refuse(long target, Refusal refusal, string reason = "", WeatherKind kind = WeatherKind.None, Vector3 at = default)
        {
            var package = new ZPackage();
            package.Write((int)refusal);
            package.Write(reason);
            package.Write((int)kind);
            package.Write(at);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "TempestRite_Refused", package);
        }

        /// <summary>
        /// Read back by RPC_State in this order: entries, rites, blessings, position, caller id,
        /// caller name, then RiteHistory's own block; both sides must change together.
        /// </summary>
        private static ZPackage StatePackage(List<WeatherKind> rites, List<WeatherKind> blessings, Vector3 position, long callerId, string callerName)
        {
            var package = new ZPackage();
            WriteEntries(package, WeatherState.Entries());
            WriteKinds(package, rites);
            WriteKinds(package, blessings);
            package.Write(position);
            package.Write(callerId);
            package.Write(callerName);
            RiteHistory.Write(package);
            return package;
        }

        /// <summary>
        /// Accepted only on a client and only from the server peer, so no other client can push
        /// state.
        /// </summary>
        private static void RPC_State(long sender, ZPackage package)
        {
            if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            var entries = ReadEntries(package);
            var rites = ReadKinds(package);
            var blessings = ReadKinds(package);
            var position = package.ReadVector3();
            var callerId = package.ReadLong();
            var callerName = package.ReadString();
            // History is replaced by every state message, resyncs included.
            RiteHistory.SetAll(RiteHistory.Read(package));

            // A plain package (no rites, no blessings, caller 0) while a resync is outstanding is
            // taken as its reply: entries go through Resync and nothing is announced. A plain
            // Broadcast arriving then is treated the same way.
            if (_stateReceived && _resyncing && rites.Count == 0 && blessings.Count == 0 && callerId == 0)
            {
                _resyncing = false;
                WeatherState.Resync(entries);
                return;
            }

            // The first state schedules the first resync: received at 20 s, next resync at 80 s.
            if (!_stateReceived)
            {
                _nextResync = Time.time + ResyncInterval;
            }

            _stateReceived = true;
            // Every other message, including the first reply and Broadcast updates, replaces all
            // entries.
            WeatherState.SetAll(entries);

            foreach (var kind in rites)
            {
                // Begun receives every started rite kind, not only incursions.
                IncursionArena.Begun(kind, position);
            }

            // The rite counts as the local player's when the caller id equals this client's routed
            // id.
            Announce(rites, blessings, position, callerId == ZRoutedRpc.instance.m_id, callerName);
        }

        /// <summary>
        /// The finally block makes RiteNews.Tell run after Begin even if an announcement throws.
        /// </summary>
        private static void Announce(List<WeatherKind> rites, List<WeatherKind> blessings, Vector3 position, bool byLocalPlayer, string callerName)
        {
            RiteNews.Begin();
            try
            {
                foreach (var kind in rites)
                {
                    WeatherState.Announce(kind, position, byLocalPlayer, callerName);
                }

                // Blessings are split by FindAll, so a kind that is both Personal and ForEveryone
                // goes to both handlers.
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
            // Only the server peer may refuse, and never to itself.
            if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }

            var refusal = (Refusal)package.ReadInt();
            var reason = package.ReadString();
            var kind = (WeatherKind)package.ReadInt();
            var at = package.ReadVector3();

            string message;
            switch (refusal)
            {
                case Refusal.Disabled:
                    message = Messages.RefusedDisabled;
                    break;
                case Refusal.Incursion:
                    message = reason;
                    break;
                default:
                    message = Messages.RefusedAdminsOnly;
                    break;
            }

            PlayerMessages.Warning(message);

            // Only incursion refusals carry a kind and position for the glimpse.
            if (refusal == Refusal.Incursion)
            {
                LeySurvey.Glimpse(kind, at);
            }
        }

        /// <summary>
        /// Runs when the server lacks the mod: permission is judged locally, only kinds that
        /// WorksWithoutServerMod are kept, WeatherState.Start is never called and nothing is saved.
        /// </summary>
        private static void PerformHere(List<WeatherKind> kinds, Vector3 position)
        {
            if (!LocalPlayerMayChange())
            {
                PlayerMessages.Warning(Messages.RefusedAdminsOnly);
                return;
            }

            var rites = new List<WeatherKind>();
            var blessings = new List<WeatherKind>();
            var accepted = new List<WeatherKind>();

            foreach (var kind in kinds)
            {
                // Same clash rule as Perform: the earlier of two clashing kinds is kept.
                if (!WeatherKinds.IsKnown(kind) || !WeatherKinds.WorksWithoutServerMod(kind)
                    || accepted.Exists(other => WeatherKinds.Clashes(other, kind)))
                {
                    continue;
                }

                accepted.Add(kind);

                if (WeatherKinds.Personal(kind) || WeatherKinds.ForEveryone(kind))
                {
                    blessings.Add(kind);
                }
                else
                {
                    rites.Add(kind);
                }
            }

            if (accepted.Count == 0)
            {
                return;
            }

            var callerName = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : string.Empty;
            Plugin.ModLogger.LogInfo($"{callerName} performed {string.Join(", ", accepted.ConvertAll(kind => WeatherKinds.Name(kind)))} (server without the mod).");

            // Announced as the local player's own rite.
            Announce(rites, blessings, position, true, callerName);

            // Rites stay on this client; only blessings are relayed.
            if (blessings.Count == 0)
            {
                return;
            }

            var package = new ZPackage();
            WriteKinds(package, blessings);
            package.Write(position);
            package.Write(callerName);
            // Target 0L is ZRoutedRpc's everybody id, so every other client receives the
            // blessings; RPC_Performed drops the copy that comes back to the sender.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_Performed", package);
        }

        private static void RPC_Performed(long sender, ZPackage package)
        {
            // Clients only, and only while this client also sees the server as lacking the mod.
            if (!ZNet.instance || ZNet.instance.IsServer() || !RpcHandlers.ServerLacksMod || sender == ZRoutedRpc.instance.m_id)
            {
                return;
            }

            var kinds = ReadKinds(package);
            var position = package.ReadVector3();
            var callerName = package.ReadString();

            // Keeps only blessings enabled in this client's config; rites sent here are never
            // acted on.
            kinds = kinds.FindAll(kind => (WeatherKinds.Personal(kind) || WeatherKinds.ForEveryone(kind)) && PluginConfig.IsEnabled(kind));
            if (kinds.Count == 0)
            {
                return;
            }

            Announce(new List<WeatherKind>(), kinds, position, false, callerName);
        }

        /// <summary>
        /// Lasting, timed kinds log their remaining time and, if located, their place and radius;
        /// others log just the name.
        /// </summary>
        private static void Log(string who, WeatherKind kind) =>
            Plugin.ModLogger.LogInfo(WeatherKinds.Lasts(kind) && !WeatherKinds.Untimed(kind)
                ? $"{who} performed the {WeatherKinds.Name(kind)} for {TimeText.Duration(WeatherState.Remaining(kind))}{Where(kind)}."
                : $"{who} performed the {WeatherKinds.Name(kind)}.");

        private static string Where(WeatherKind kind)
        {
            if (!WeatherKinds.Located(kind))
            {
                return string.Empty;
            }

            var position = WeatherState.Position(kind);
            return $" at ({position.x:0}, {position.z:0}), within {PluginConfig.Radius(kind):0} m";
        }

        /// <summary>
        /// A count then five fields per entry; ReadEntries reads them back in the same order and
        /// types.
        /// </summary>
        private static void WriteEntries(ZPackage package, List<WeatherState.Entry> entries)
        {
            package.Write(entries.Count);
            foreach (var entry in entries)
            {
                package.Write((int)entry.Kind);
                package.Write(entry.Remaining);
                package.Write(entry.Duration);
                package.Write(entry.CalledBy);
                package.Write(entry.Position);
            }
        }

        private static void WriteKinds(ZPackage package, List<WeatherKind> kinds)
        {
            package.Write(kinds.Count);
            foreach (var kind in kinds)
            {
                package.Write((int)kind);
            }
        }

        /// <summary>
        /// Values are cast straight to WeatherKind; on the server Perform's IsKnown check drops
        /// unknown ones.
        /// </summary>
        private static List<WeatherKind> ReadKinds(ZPackage package)
        {
            var count = package.ReadInt();
            var kinds = new List<WeatherKind>();
            for (var i = 0; i < count; i++)
            {
                kinds.Add((WeatherKind)package.ReadInt());
            }

            return kinds;
        }

        private static List<WeatherState.Entry> ReadEntries(ZPackage package)
        {
            var count = package.ReadInt();
            var entries = new List<WeatherState.Entry>();
            for (var i = 0; i < count; i++)
            {
                var kind = (WeatherKind)package.ReadInt();
                var remaining = package.ReadSingle();
                var duration = package.ReadSingle();
                var calledBy = package.ReadString();
                var position = package.ReadVector3();
                entries.Add(new WeatherState.Entry(kind, remaining, duration, calledBy, position));
            }

            return entries;
        }

        private static bool IsServer() => ZNet.instance && ZNet.instance.IsServer();

        /// <summary>
        /// An unknown sender id gives a null peer and fails.
        /// </summary>
        private static bool IsValidatedPeer(long sender, out ZNetPeer peer)
        {
            peer = ZNet.instance.GetPeer(sender);
            return peer != null && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc);
        }

        /// <summary>
        /// Admin status comes from the server's admin list, matched against the peer's host name.
        /// </summary>
        private static bool IsAdmin(ZNetPeer peer) =>
            ZNet.instance.ListContainsId(ZNet.instance.m_adminList, ZRpcExtensions.GetPeerHostName(peer.m_rpc));
    }
}
