/*
 * Shows short messages on the local player's HUD and does nothing when there is no local player;
 * only Warning ignores the ShowMessages setting.
 */
using BepInEx.Configuration;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Common
{
    internal static class PlayerMessages
    {
        internal static void Center(string message)
        {
            // The bare check uses Unity's object truthiness, so a destroyed player counts as
            // absent.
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

        /// <summary>
        /// Refusals from WeatherSync come through here, so they reach the player even with
        /// ShowMessages off.
        /// </summary>
        internal static void Warning(string message)
        {
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        }
    }
}
