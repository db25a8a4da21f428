using HarmonyLib;
using LanleRel.TempestRite.Settings;
using Service;

namespace LanleRel.TempestRite.Common.Networking;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
static class RequireMod
{
	/// <summary>
	/// Runs first. Returning false skips ZNet.RPC_PeerInfo, so an unverified peer is never
	/// admitted.
	/// </summary>
	[HarmonyPriority(Priority.First)]
	private static bool Prefix(ZRpc rpc, ZNet __instance)
	{
		if (__instance.IsServer())
		{
			if (RpcHandlers.ValidatedPeers.Contains(rpc) || !PluginConfig.RequireModOnClients.IsOn())
			{
				return true;
			}

			Plugin.ModLogger.LogWarning($"Peer ({rpc.GetPeerHostName()}) doesn't have TempestRite {Settings.Constants.Plugin.ModVersion}, disconnecting...");
			rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);

			return false;
		}

		if (RpcHandlers.ServerMatches)
		{
			return true;
		}

		// No version reply arrived before peer info, so the server lacks the mod and the join
		// continues with limited features.
		if (!RpcHandlers.ServerAnswered)
		{
			RpcHandlers.JoinedServerWithoutMod();
			Plugin.ModLogger.LogInfo("The server doesn't have TempestRite: only blessings, kinship rites and the Unmaking Rite work.");

			return true;
		}

		Plugin.ModLogger.LogWarning($"The server doesn't have TempestRite {Settings.Constants.Plugin.ModVersion}, disconnecting...");
		ZNet.m_connectionStatus = ZNet.ConnectionStatus.ErrorVersion;

		return false;
	}
}
