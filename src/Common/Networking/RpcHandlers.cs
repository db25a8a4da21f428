using System.Collections.Generic;
using Service;

namespace LanleRel.TempestRite.Common.Networking;

/// <summary>
/// The client fields describe the current server. ValidatedPeers is filled only on the server.
/// </summary>
static class RpcHandlers
{
	private static bool _serverVersionReceived;
	private static bool _serverVersionMatches;
	private static bool _serverLacksMod;

	/// <summary>
	/// Needs a received reply, so a leftover match flag alone never counts.
	/// </summary>
	internal static bool ServerMatches => _serverVersionReceived && _serverVersionMatches;

	/// <summary>
	/// Reported only on a client while ZNet exists.
	/// </summary>
	internal static bool ServerLacksMod => _serverLacksMod && ZNet.instance && !ZNet.instance.IsServer();

	internal static bool ServerAnswered => _serverVersionReceived;

	internal static void JoinedServerWithoutMod()
	{
		_serverLacksMod = true;
	}

	internal static void BeginServerVersionCheck()
	{
		_serverVersionReceived = false;
		_serverVersionMatches = false;
		_serverLacksMod = false;
		// Only a new connection clears the error text. ResetServerVersionCheck leaves it for
		// display after disconnecting.
		Plugin.ConnectionError = string.Empty;
	}

	internal static void ResetServerVersionCheck()
	{
		_serverVersionReceived = false;
		_serverVersionMatches = false;
		_serverLacksMod = false;
	}

	internal static void RPC_VersionCheck(ZRpc rpc, ZPackage pkg)
	{
		string version = pkg.ReadString();

		ZNet? instance = ZNet.instance;
		// Without ZNet there is no side to judge, so the reply is dropped.
		if (!instance)
		{
			return;
		}

		bool isServer = instance.IsServer();
		if (!isServer)
		{
			_serverVersionReceived = true;
			_serverVersionMatches = version == Settings.Constants.Plugin.ModVersion;
		}

		Plugin.ModLogger.LogInfo($"Version check, local: {Settings.Constants.Plugin.ModVersion}, remote: {version}");

		if (version != Settings.Constants.Plugin.ModVersion)
		{
			// Installed is the local version and Needed is the remote one.
			Plugin.ConnectionError = Settings.Constants.Plugin.ModName + " Installed: " + Settings.Constants.Plugin.ModVersion + "\n Needed: " + version;

			// A client only records the mismatch. RequireMod refuses the join when peer info
			// arrives.
			if (!isServer)
			{
				return;
			}

			Plugin.ModLogger.LogWarning($"Peer ({rpc.GetPeerHostName()}) has incompatible version, disconnecting...");
			rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
		}
		else if (!isServer)
		{
			Plugin.ModLogger.LogInfo($"Server uses TempestRite {Settings.Constants.Plugin.ModVersion}; rites are shared through the server.");
		}
		else
		{
			Plugin.ModLogger.LogInfo($"Adding peer ({rpc.GetPeerHostName()}) to validated list");
			ValidatedPeers.Add(rpc);
		}
	}

	internal static readonly HashSet<ZRpc> ValidatedPeers = new();
}
