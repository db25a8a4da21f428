using HarmonyLib;
using Service;

namespace LanleRel.TempestRite.Common.Networking;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
static class RegisterAndCheckVersion
{
	/// <summary>
	/// Runs on both sides for every new connection. Each side sends its own version and handles the
	/// version the other side sends.
	/// </summary>
	private static void Prefix(ZNetPeer peer, ZNet __instance)
	{
		// A client clears the last server's answer and error text before this connection's version
		// exchange.
		if (!__instance.IsServer())
		{
			RpcHandlers.BeginServerVersionCheck();
		}
		Plugin.ModLogger.LogDebug("Registering version RPC handler");
		peer.m_rpc.Register<ZPackage>("TempestRite_VersionCheck", RpcHandlers.RPC_VersionCheck);
		Plugin.ModLogger.LogInfo("Invoking version check");
		ZPackage version = new();
		version.Write(Settings.Constants.Plugin.ModVersion);
		peer.m_rpc.Invoke("TempestRite_VersionCheck", version);
	}
}
