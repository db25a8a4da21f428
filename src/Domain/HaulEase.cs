using System;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>Hearth-Haul's carry bonus and stamina relief while the rite reaches the
    /// player.</summary>
    internal static class HaulEase
    {
        internal const string StaminaFeature = "Hearth-Haul stamina";

        internal static bool Reaches(Player player)
        {
            // IsActive is checked first, and a missing player gives false before its position is
            // read.
            return WeatherState.IsActive(WeatherKind.HearthHaul) && player
                && WeatherState.Reaches(WeatherKind.HearthHaul, player.transform.position);
        }

        /// <summary>
        /// Floored at 0, so a negative setting cannot lower carry weight.
        /// </summary>
        internal static float Bonus => Mathf.Max(0f, PluginConfig.HearthHaulCarryBonus.Value);

        private static bool Eased(Player player)
        {
            if (PatchGuard.IsDisabled(StaminaFeature))
            {
                return false;
            }

            try
            {
                return PluginConfig.HearthHaulFreeStamina.IsOn() && Reaches(player);
            }
            catch (Exception ex)
            {
                PatchGuard.Fail(StaminaFeature, ex);
                // A failure counts as not eased, so the game's own stamina rules apply.
                return false;
            }
        }

        /// <summary>Encumbrance only counts while the player is not eased.</summary>
        internal static bool Strains(bool encumbered, Player player)
        {
            return encumbered && !Eased(player);
        }

        /// <summary>The drain is waived entirely while the player is eased.</summary>
        internal static float Drain(float drain, Player player)
        {
            // Waives the whole drain, not part of it, while eased.
            return Eased(player) ? 0f : drain;
        }
    }
}
