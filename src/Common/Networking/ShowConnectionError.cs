using HarmonyLib;
using TMPro;

namespace LanleRel.TempestRite.Common.Networking;

[HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
internal sealed class ShowConnectionError
{
	private static void Postfix(FejdStartup __instance)
	{
		// Adds the version text only when the panel is open and a mismatch was recorded. The font
		// range lets the longer message fit.
		if (__instance.m_connectionFailedPanel.activeSelf && Plugin.ConnectionError.Length > 0)
		{
			__instance.m_connectionFailedError.fontSizeMax = 25f;
			__instance.m_connectionFailedError.fontSizeMin = 15f;

			TMP_Text connectionFailedError = __instance.m_connectionFailedError;
			connectionFailedError.text += "\n" + Plugin.ConnectionError;
		}
	}
}
