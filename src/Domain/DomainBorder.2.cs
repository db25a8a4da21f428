/*
 * Tracks whether the local player is inside a domain and keeps a five-second linger after they
 * leave. During that window a configured shortcut toggles the border ward on or off. Update takes
 * the inside flag on each call and returns whether the border should show, and UpdateHud reads the
 * same shared state to draw a HUD ability slot. The off choice is stored as a key in the player's
 * custom data, so the key's absence means on.
 */
using BepInEx.Configuration;
using LanleRel.AbilityKit;
using LanleRel.ChestKit.Common;
using LanleRel.TempestRite.Common;
using PatchGuard = LanleRel.TempestRite.Common.PatchGuard;
using LanleRel.TempestRite.Settings;
using System;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    internal static class DomainBorder
    {
        private const string Feature = "Domain border";
        private const string SlotId = "TempestRite_DomainBorder";
        private const string SaveKey = "TempestRite_DomainBorderOff";

        private static readonly AbilitySlot Slot = new AbilitySlot(SlotId, SlotPriority.TempestRiteDomainBorder);

        private static bool _inside;
        /// <summary>
        /// Negative infinity makes LingerLeft start at zero, so there is no linger before the
        /// player has ever left a domain.
        /// </summary>
        private static float _leftAt = float.NegativeInfinity;

        // The player flying out of a domain frequently returns the next
        // frame, and turning the ward on and off at that edge flickers both
        // the particles and the message.
        private const float LingerSeconds = 5f;

        internal static void ClearSession()
        {
            _inside = false;
            _leftAt = float.NegativeInfinity;
        }

        internal static bool AlwaysShow => PluginConfig.AlwaysShowDomainBorder.IsOn();

        private static bool HasShortcut => PluginConfig.DomainBorderShortcut.Value.MainKey != KeyCode.None;

        /// <summary>
        /// Example: leaving at time 100 gives 2 seconds left at time 103 and 0 from time 105 on.
        /// </summary>
        private static float LingerLeft => Mathf.Max(0f, _leftAt + LingerSeconds - Time.time);

        // The shortcut works inside a domain and for a while after leaving it.
        private static bool Offered => !AlwaysShow && HasShortcut && (_inside || LingerLeft > 0f);

        private static bool IsOn(Player player)
        {
            return !player.m_customData.ContainsKey(SaveKey);
        }

        internal static bool Update(Player player, bool inside)
        {
            // Only the inside-to-outside change stamps _leftAt, so repeated calls from outside
            // don't restart the linger.
            if (inside) _inside = true;
            else if (_inside)
            {
                _inside = false;
                _leftAt = Time.time;
            }

            if (!player) return false;
            // AlwaysShow skips both the stored choice and the shortcut, so the border shows
            // whenever a player is passed.
            if (AlwaysShow) return true;

            if (Offered && !player.IsDead() && RallyHorn.CanTakeInput(player)
                && PluginConfig.DomainBorderShortcut.Value.IsDownWhileMoving()) Switch(player);
            return (_inside || LingerLeft > 0f) && IsOn(player);
        }

        private static void Switch(Player player)
        {
            // Any value under the key marks the border off, and removing the key restores the
            // default on.
            if (IsOn(player)) player.m_customData[SaveKey] = "1";
            else player.m_customData.Remove(SaveKey);
        }

        internal static void UpdateHud(Hud hud)
        {
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                var player = Player.m_localPlayer;
                bool active = player && !player.IsDead() && PluginConfig.ShowDomainEffects.IsOn() && Offered;
                bool on = active && IsOn(player);
                // Inside a domain the hint shows on or off; during the linger it shows the
                // remaining time instead.
                string hint = !active ? string.Empty
                    : _inside ? (on ? Constants.Messages.AbilityOn : Constants.Messages.AbilityOff)
                    : AbilitySlot.TimeText(LingerLeft);
                // The slot is drawn crossed out when it is offered but switched off.
                Slot.Update(hud, active, WeatherIcons.Bounds(), Constants.Messages.DomainBorderName, hint, ready: true, crossed: active && !on);
            }
            catch (Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
            }
        }
    }
}
