using System;
using LanleRel.AbilityKit;
using LanleRel.ChestKit.Common;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // A keybind that switches a Domain's effects on or off for the local player.
    //
    // It is offered while you are inside a Domain and for a few seconds after leaving it, and only when a shortcut is
    // configured and the border is not set to always show.
    //
    // The preference is saved on the player.
    internal static class DomainBorder
    {
        private const string Feature = "Domain border";
        private const string SlotId = "TempestRite_DomainBorder";

        private const float LingerSeconds = 5f;

        private const string SaveKey = "TempestRite_DomainBorderOff";
        private static readonly AbilitySlot Slot = new AbilitySlot(SlotId, SlotPriority.TempestRiteDomainBorder);
        private static bool _inside;
        /// <summary>
        /// Negative infinity keeps LingerLeft at zero until the player has first left a Domain.
        /// </summary>
        private static float _leftAt = float.NegativeInfinity;

        internal static void ClearSession()
        {
            _inside = false;
            _leftAt = float.NegativeInfinity;
        }

        // When set, the border always counts as shown and the shortcut is not offered.
        internal static bool AlwaysShow => PluginConfig.AlwaysShowDomainBorder.IsOn();
        private static bool HasShortcut => PluginConfig.DomainBorderShortcut.Value.MainKey != KeyCode.None;
        /// <summary>
        /// For example, leaving at 100 s leaves 3 s at 102 s, and 0 from 105 s on.
        /// </summary>
        private static float LingerLeft => Mathf.Max(0f, _leftAt + LingerSeconds - Time.time);

        private static bool Offered => !AlwaysShow && HasShortcut && (_inside || LingerLeft > 0f);

        /// <summary>
        /// On by default. The key's presence alone means off, so its value is never read.
        /// </summary>
        private static bool IsOn(Player player) => !player.m_customData.ContainsKey(SaveKey);

        // Tracks whether the player is inside, handles the shortcut while it is offered, and returns whether the
        // border applies.
        internal static bool Update(Player player, bool inside)
        {
            // _leftAt is set only on the step from inside to outside, so the linger counts from
            // the moment of leaving.
            if (inside) _inside = true;
            else if (_inside)
            {
                _inside = false;
                _leftAt = Time.time;
            }

            // Inside tracking runs first, so leaving is recorded even without a player.
            if (!player) return false;

            // Always-show overrides the saved preference.
            if (AlwaysShow) return true;

            if (Offered && !player.IsDead() && RallyHorn.CanTakeInput(player) && PluginConfig.DomainBorderShortcut.Value.IsDownWhileMoving())
                Switch(player);

            // The border keeps applying through the linger after leaving, not only while inside.
            return (_inside || LingerLeft > 0f) && IsOn(player);
        }

        private static void Switch(Player player)
        {
            if (IsOn(player)) player.m_customData[SaveKey] = "1";
            else player.m_customData.Remove(SaveKey);
        }

        internal static void UpdateHud(Hud hud)
        {
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                Player player = Player.m_localPlayer;
                bool show = player && !player.IsDead() && PluginConfig.ShowDomainEffects.IsOn() && Offered;
                bool on = show && IsOn(player);

                // Inside, the text shows on or off. During the linger it shows the time left.
                string text = !show ? string.Empty
                    : _inside ? (on ? Constants.Messages.AbilityOn : Constants.Messages.AbilityOff)
                    : LanleRel.AbilityKit.AbilitySlot.TimeText(LingerLeft);

                Slot.Update(hud, show, WeatherIcons.Bounds(), Constants.Messages.DomainBorderName, text, true, show && !on);
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }
    }
}
