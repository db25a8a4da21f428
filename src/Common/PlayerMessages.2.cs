using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Common;

/// <summary>Shows messages to the local player, honouring
/// <see cref="PluginConfig.ShowMessages"/>.</summary>
internal static class PlayerMessages
{
    internal static void Center(string message)
    {
        if (Player.m_localPlayer && PluginConfig.ShowMessages.IsOn())
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
    }

    internal static void TopLeft(string message)
    {
        if (Player.m_localPlayer && PluginConfig.ShowMessages.IsOn())
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
        }
    }

    /// <summary>Refusals are always shown, whatever <see cref="PluginConfig.ShowMessages"/> is set to.</summary>
    internal static void Warning(string message)
    {
        // Unlike Center and TopLeft this ignores the ShowMessages setting, so a refusal is never
        // hidden.
        if (Player.m_localPlayer)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
    }
}
