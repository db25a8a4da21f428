using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>Carapace Temper: while the blessing is active, every durability loss on the local player's equipped gear is partly given back each frame, so the
/// gear lasts Multiplier times as long; gear tooltips get a line showing the tempered durability.</summary>
internal static class GearWear
{
    private const string Feature = "Carapace Temper Rite";

    /// <summary>
    /// Keyed by item object. Last holds each equipped item's durability after last frame's refund.
    /// </summary>
    private static Dictionary<ItemDrop.ItemData, float> Last = new Dictionary<ItemDrop.ItemData, float>();
    private static Dictionary<ItemDrop.ItemData, float> Now = new Dictionary<ItemDrop.ItemData, float>();

    internal static void ClearSession()
    {
        Last.Clear();
    }

    /// <summary>Factor by which equipped gear's durability lasts longer: 1.5 is a 50% longer life.</summary>
    internal static float Multiplier => Mathf.Max(1f, PluginConfig.DurabilityMultiplier.Value);

    /// <summary>Appends the tempered durability line after the durability line of a gear tooltip while the blessing is active.</summary>
    internal static string AddTooltipLine(ItemDrop.ItemData item, int qualityLevel, string tooltip)
    {
        if (!item.m_shared.m_useDurability || !Blessings.IsActive(WeatherKind.CarapaceTemper))
        {
            return tooltip;
        }

        // The durability line must follow a newline; otherwise the tooltip is returned unchanged.
        int signStart = tooltip.IndexOf("\n$item_durability:", System.StringComparison.Ordinal);
        if (signStart < 0)
        {
            return tooltip;
        }

        int signEnd = tooltip.IndexOf('\n', signStart + 1);
        if (signEnd < 0)
        {
            signEnd = tooltip.Length;
        }

        float multiplier = Multiplier;
        // A multiplier of 1.5 with 80 of 200 durability passes 50, "120" and "300".
        string line = "\n" + string.Format(
            Constants.Messages.TemperedDurability,
            Mathf.RoundToInt((multiplier - 1f) * 100f),
            (item.m_durability * multiplier).ToString("0"),
            (item.GetMaxDurability(qualityLevel) * multiplier).ToString("0"));

        // insert at the durability line's end, before whatever follows it.
        return tooltip.Insert(signEnd, line);
    }

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || !Blessings.IsActive(WeatherKind.CarapaceTemper))
        {
            // Clearing this means the first active frame only records values, so losses from
            // inactive time are never refunded.
            Last.Clear();
            return;
        }

        try
        {
            // give back the share of each loss since last frame that the multiplier covers, capped at the item's max durability.
            float damping = 1f - 1f / Multiplier;
            Now.Clear();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!item.m_equipped || !item.m_shared.m_useDurability)
                {
                    continue;
                }

                // Only drops on items seen last frame are refunded. Repairs, new equips and the
                // first frame are just recorded, and unequipped items fall out.
                if (Last.TryGetValue(item, out float previous) && item.m_durability < previous)
                {
                    item.m_durability = Mathf.Min(item.GetMaxDurability(), item.m_durability + (previous - item.m_durability) * damping);
                }

                // remember the settled value for the next frame's comparison.
                Now[item] = item.m_durability;
            }

            // The two dictionaries are swapped rather than reallocated; the old Last is cleared
            // and reused as next frame's Now.
            Dictionary<ItemDrop.ItemData, float> saved = Now;
            Now = Last;
            Last = saved;
        }
        catch (System.Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }
}
