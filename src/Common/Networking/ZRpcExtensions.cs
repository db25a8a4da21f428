namespace LanleRel.TempestRite.Common.Networking;

static class ZRpcExtensions
{
	/// <summary>
	/// Host name of the peer's socket, used in log lines.
	/// </summary>
	internal static string GetPeerHostName(this ZRpc rpc)
	{
		return rpc.GetSocket().GetHostName();
	}
}
