using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Common.Networking;

/// <summary>The version handshake every connection makes, and what each side learns from it.</summary>
internal static class RpcHandlers
{
    /// <summary>The connections whose peer answered the handshake with the same version. Only these are sent rite state.</summary>
    internal static readonly HashSet<ZRpc> ValidatedPeers = new();

    /// <summary>Whether the server this client joined has answered the handshake, and whether its version matches.</summary>
    private static bool _serverVersionReceived;
    private static bool _serverVersionMatches;

    /// <summary>
    /// False until the server has answered; an unanswered handshake counts as a mismatch.
    /// </summary>
    internal static bool ServerMatches => _serverVersionReceived && _serverVersionMatches;

    /// <summary>Forgets the last server's answer and any connection error, so that a new connection is checked afresh.</summary>
    internal static void BeginServerVersionCheck()
    {
        _serverVersionReceived = false;
        _serverVersionMatches = false;
        // Cleared so an error from an earlier connection is not shown for this one.
        Plugin.ConnectionError = string.Empty;
    }

    /// <summary>Forgets the last server's answer but keeps the connection error.</summary>
    internal static void ResetServerVersionCheck()
    {
        _serverVersionReceived = false;
        _serverVersionMatches = false;
    }

    internal static void RPC_VersionCheck(ZRpc rpc, ZPackage pkg)
    {
        string version = pkg.ReadString();
        ZNet zNet = ZNet.instance;
        if (!zNet)
        {
            return;
        }

        bool isServer = zNet.IsServer();

        // A client records the server's answer.
        if (!isServer)
        {
            _serverVersionReceived = true;
            // The client records a mismatch but does not disconnect here; RequireMod stops the
            // join later.
            _serverVersionMatches = version == Plugin.PluginVersion;
        }

        Plugin.ModLogger.LogInfo($"Version check, local: {Plugin.PluginVersion}, remote: {version}");
        if (version != Plugin.PluginVersion)
        {
            Plugin.ConnectionError = $"TempestRite Installed: {Plugin.PluginVersion}\n Needed: {version}";
            if (!isServer)
            {
                return;
            }

            Plugin.ModLogger.LogWarning(
                $"Peer ({rpc.GetPeerHostName()}) has incompatible version, disconnecting...");

            // Error code 3 is sent to the peer through the game's Error RPC, and this peer is
            // never added to the validated list.
            rpc.Invoke("Error", [3]);
            return;
        }

        if (!isServer)
        {
            Plugin.ModLogger.LogInfo("Server uses TempestRite 1.0.2; rites are shared through the server.");
            return;
        }

        Plugin.ModLogger.LogInfo(
            $"Adding peer ({rpc.GetPeerHostName()}) to validated list");
        ValidatedPeers.Add(rpc);
    }
}

/// <summary>Registers the version check on every new connection and sends this side's version.</summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
internal static class RegisterAndCheckVersion
{
    private static void Prefix(ZNetPeer peer, ZNet __instance)
    {
        // A client starts every new connection without knowing the server's version.
        if (!__instance.IsServer())
        {
            RpcHandlers.BeginServerVersionCheck();
        }

        Plugin.ModLogger.LogDebug("Registering version RPC handler");
        // The handler is registered before our own check is sent, so the other side's check is not
        // missed.
        peer.m_rpc.Register<ZPackage>("TempestRite_VersionCheck", RpcHandlers.RPC_VersionCheck);
        Plugin.ModLogger.LogInfo("Invoking version check");
        ZPackage package = new();
        package.Write(Plugin.PluginVersion);
        peer.m_rpc.Invoke("TempestRite_VersionCheck", [package]);
    }
}

/// <summary>Forgets the handshake of a connection that has ended: on the server the peer leaves the validated list, and on a
/// client the server's answer is forgotten.</summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
internal static class RemoveDisconnectedPeerFromVerified
{
    private static void Prefix(ZNetPeer peer, ZNet __instance)
    {
        if (!__instance.IsServer())
        {
            RpcHandlers.ResetServerVersionCheck();
            return;
        }

        Plugin.ModLogger.LogInfo($"Peer ({peer.m_rpc.GetPeerHostName()}) disconnected, removing from validated list");
        RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
    }
}

/// <summary>On the server, disconnects a client that did not pass the version check when the config requires the mod on clients.
/// <para>
/// On a client, stops joining a server that did not answer with a matching version.
/// </para></summary>
[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
internal static class RequireMod
{
    /// <summary>
    /// Running first lets this refuse the peer before other patches act on its info.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(ZRpc rpc, ZNet __instance)
    {
        if (__instance.IsServer())
        {
            // Unvalidated peers are still allowed in when the config does not require the mod;
            // they just receive no rite state.
            if (RpcHandlers.ValidatedPeers.Contains(rpc) || !PluginConfig.RequireModOnClients.IsOn())
            {
                return true;
            }

            Plugin.ModLogger.LogWarning(
                $"Peer ({rpc.GetPeerHostName()}) doesn't have TempestRite {Plugin.PluginVersion}, disconnecting...");
            rpc.Invoke("Error", [3]);
            return false;
        }

        if (RpcHandlers.ServerMatches)
        {
            return true;
        }

        // A version mismatch already set a more exact error, which is kept.
        if (string.IsNullOrEmpty(Plugin.ConnectionError))
        {
            Plugin.ConnectionError =
                string.Format(Settings.Constants.Messages.ServerLacksMod, $"TempestRite {Plugin.PluginVersion}");
        }

        Plugin.ModLogger.LogWarning(
            $"The server doesn't have TempestRite {Plugin.PluginVersion}, disconnecting...");
        // Setting the status and skipping the original stops the join on the client.
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.ErrorVersion;
        return false;
    }
}
