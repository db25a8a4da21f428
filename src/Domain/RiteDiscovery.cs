using BepInEx;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace LanleRel.TempestRite.Domain
{
	// Announces known rites once the character has found the Obliterator, and later each rite
	// whose material the character learns for the first time.
	// Found-status is a player custom-data entry, so it travels with the character.
	internal static class RiteDiscovery
	{
		private const string SaveKey = "TempestRite_ObliteratorFound";

		private static bool HasFound(Player player) => player.m_customData.ContainsKey(SaveKey);

		// Finding the Obliterator once reveals every known rite.
		internal static void FoundObliterator()
		{
			Player player = Player.m_localPlayer;
			// Only the local player's first find announces; later calls return here, so the
			// announcement is never repeated for this character.
			if (!player || HasFound(player)) return;

			player.m_customData[SaveKey] = "1";
			foreach (WeatherKind kind in ObliteratorKeys.Known()) Announce(kind);
		}

		internal static WeatherKind BeforeLearning(Player player, ItemDrop.ItemData item)
		{
			// Returns the kind that this learning would newly reveal, so AfterLearning can
			// announce it once the material is known. None when nothing is to be announced.
			if (player != Player.m_localPlayer || !HasFound(player)) return WeatherKind.None;
			if (player.IsMaterialKnown(item.m_shared.m_name)) return WeatherKind.None;

			WeatherKind kind = ObliteratorKeys.KindOf(item);
			return kind != WeatherKind.None && !ObliteratorKeys.IsKnown(kind) ? kind : WeatherKind.None;
		}

		internal static void AfterLearning(WeatherKind kind)
		{
			// Announces only if learning the material actually made the kind known.
			if (kind != WeatherKind.None && ObliteratorKeys.IsKnown(kind)) Announce(kind);
		}

		private static void Announce(WeatherKind kind)
		{
			// Without a message HUD, or with unlock notices off, nothing is queued and the
			// announcement is not retried.
			if (!MessageHud.instance || !PluginConfig.ShowRiteUnlocks.IsOn()) return;

			MessageHud.instance.QueueUnlockMsg(
				WeatherIcons.For(kind),
				Messages.NewRite,
				WeatherKinds.Name(kind));
		}
	}
}
