/*
 * Scales reward amounts by party size and turns the fractional part into a random round-up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static class PartyReward
{
    /// <summary>
    /// Players are capped at maxPlayers: 4 players at 0.25 with a cap of 3 give 1 + 0.25 × 2 = 1.5.
    /// </summary>
    internal static float Multiplier(int players, float perExtraPlayer, int maxPlayers = int.MaxValue)
        => 1f + Math.Max(0f, perExtraPlayer) * (Math.Max(0, Math.Min(players, Math.Max(1, maxPlayers)) - 1));

    /// <summary>
    /// The roll, clamped below 1, is added before flooring: 3 × 1.5 = 4.5 gives 5 for a roll of 0.6
    /// and 4 for 0.3.
    /// </summary>
    internal static int Scale(int amount, float multiplier, float roll)
        => amount <= 0 ? 0 : (int)Math.Min(int.MaxValue, Math.Floor((double)amount * Math.Max(0f, multiplier) + Mathf.Clamp(roll, 0f, 0.9999f)));

    internal static void ScaleAll(List<(string Prefab, int Amount)> rewards, float multiplier, Func<float> random)
    {
        // Runs backwards so removing a zero result does not skip the next entry.
        for (var index = rewards.Count - 1; index >= 0; index--)
        {
            var amount = Scale(rewards[index].Amount, multiplier, random());
            if (amount > 0) rewards[index] = (rewards[index].Prefab, amount);
            else rewards.RemoveAt(index);
        }
    }
}
