using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>Carapace Temper slows equipment wear by reverting part of each tick's drain
    /// on equipped gear.
    /// Healing is deliberately ignored: tempering that mends a weapon a boss just ground
    /// down would be a repair station with extra steps.</summary>
    internal static class GearWear
    {
        private const string Feature = "Carapace Temper Rite";

        internal static void ClearSession()
        {
            Last.Clear();
        }

        /// <summary>
        /// Floored at 1, so the temper can only slow wear, never add to it.
        /// </summary>
        internal static float Multiplier =>
            Mathf.Max(1f, PluginConfig.DurabilityMultiplier.Value);

        /// <summary>Inserted after the durability line of the tooltip, showing the
        /// tempered durability.</summary>
        internal static string AddTooltipLine(ItemDrop.ItemData item, int qualityLevel, string tooltip)
        {
            if (!item.m_shared.m_useDurability || !Blessings.IsActive(WeatherKind.CarapaceTemper))
            {
                return tooltip;
            }

            // Only the first durability line is matched; a tooltip without one is returned
            // unchanged.
            int from = tooltip.IndexOf("\n$item_durability:", StringComparison.Ordinal);
            if (from < 0)
            {
                return tooltip;
            }

            // Insertion at the end of that line, or at the tooltip's end when it is the last line.
            int end = tooltip.IndexOf('\n', from + 1);
            if (end < 0)
            {
                end = tooltip.Length;
            }

            float factor = Multiplier;
            // E.g. multiplier 2 with 50 of 100 durability reads 100%, 100 and 200.
            string line = "\n" + string.Format(Constants.Messages.TemperedDurability,
                Mathf.RoundToInt((factor - 1f) * 100f),
                (item.m_durability * factor).ToString("0"),
                (item.GetMaxDurability(qualityLevel) * factor).ToString("0"));
            return tooltip.Insert(end, line);
        }

        private static Dictionary<ItemDrop.ItemData, float> Last =
            new Dictionary<ItemDrop.ItemData, float>();
        private static Dictionary<ItemDrop.ItemData, float> Now =
            new Dictionary<ItemDrop.ItemData, float>();

        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || !Blessings.IsActive(WeatherKind.CarapaceTemper))
            {
                // Cleared so that the loss on resuming is measured from fresh readings and not
                // from values before a death or a gap.
                Last.Clear();
                return;
            }

            try
            {
                // The share of each loss since the last tick that is given back, so
                // wear runs at one over the multiplier.
                float revert = 1f - 1f / Multiplier;

                Now.Clear();
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (!item.m_equipped || !item.m_shared.m_useDurability)
                    {
                        continue;
                    }

                    // Only losses are touched; any rise, such as a repair, is recorded and left as
                    // it is.
                    if (Last.TryGetValue(item, out float before) && item.m_durability < before)
                    {
                        // Capped at the max, so the give-back cannot lift an item above full.
                        item.m_durability = Mathf.Min(item.GetMaxDurability(),
                            item.m_durability + (before - item.m_durability) * revert);
                    }

                    // Recorded after the give-back, so the next tick measures only fresh loss.
                    Now[item] = item.m_durability;
                }

                // Swapped rather than copied, so the dictionary kept a tick ago is the
                // one cleared and refilled next and neither is allocated per tick.
                Dictionary<ItemDrop.ItemData, float> swap = Now;
                Now = Last;
                Last = swap;
            }
            catch (Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
            }
        }
    }
}
