using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Whether the Hex Burner chamber is switched on. The state is kept in the
    /// container's ZDO, so it is replicated and survives relogs and restarts.
    /// Only the owner client with permission may flip it.
    /// </summary>
    internal static class ObliteratorSwitch
    {
        /// <summary>
        /// A stable hash, so every client and the server read the same ZDO key.
        /// </summary>
        private static readonly int Key = StringExtensionMethods.GetStableHashCode("LanleRel.TempestRite.RitesOn");

        internal static bool IsOn(Incinerator incinerator) =>
            incinerator && IsOn(incinerator.m_container);

        internal static bool IsOn(Container container)
        {
            ZDO? zdo = container && container.m_nview ? container.m_nview.GetZDO() : null;
            // A missing ZDO, or a flag never set, reads as off.
            return zdo != null && zdo.GetBool(Key);
        }

        internal static void Toggle(Container container)
        {
            if (!container || !container.m_nview || container.m_nview.GetZDO() == null)
                return;

            // Permission is checked before ownership, so a player without rights always gets the
            // admins-only message.
            if (!WeatherSync.LocalPlayerMayChange())
            {
                PlayerMessages.Warning(Messages.RefusedAdminsOnly);
                return;
            }
            if (!container.m_nview.IsOwner())
            {
                PlayerMessages.Warning(Messages.SwitchNotOwner);
                return;
            }

            bool on = !IsOn(container);
            // The write happens only on the owner, which is the client allowed to set ZDO values.
            container.m_nview.GetZDO().Set(Key, on);
            // The cue acknowledges the control; the state is already readable.
            PlayerMessages.Center(on ? Messages.SwitchedOn : Messages.SwitchedOff);
        }
    }
}
