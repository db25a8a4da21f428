using HarmonyLib;
using Service;

namespace LanleRel.TempestRite.Common.Networking;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
static class RemoveDisconnectedPeerFromVerified
{
	private static void Prefix(ZNetPeer peer, ZNet __instance)
	{
		// A client tracks only one server. Reset keeps ConnectionError, so the failed-connection
		// screen can still show it.
		if (!__instance.IsServer())
		{
			RpcHandlers.ResetServerVersionCheck();
			return;
		}

		Plugin.ModLogger.LogInfo($"Peer ({peer.m_rpc.GetPeerHostName()}) disconnected, removing from validated list");
		RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
	}
}
