using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Scales rewards by party size: each player past the first adds a
    /// configured share. A share that rounds below one drops, so a deal never
    /// pays partial.
    /// </summary>
    internal static class PartyReward
    {
        /// <summary>The multiplier: 1.0 solo, +rate per extra player.</summary>
        internal static float Multiplier(int players, float perExtraPlayer)
        {
            // Negative rates and player counts below one are clamped. For example, 3 players at
            // 0.5 give 1 + 0.5 × 2 = 2.0.
            return 1f + Math.Max(0f, perExtraPlayer) * Math.Max(0, players - 1);
        }

        /// <summary>
        /// An amount scaled, its fraction rounded up by the roll. Never negative.
        /// </summary>
        internal static int Scale(int amount, float multiplier, float roll)
        {
            if (amount <= 0)
                return 0;

            double scaled = amount * (double)Math.Max(0f, multiplier);
            // The roll is an upward rounding chance on the fraction. 3 × 1.5 = 4.5 gives 4 with
            // roll 0.3 and 5 with roll 0.6. Capping the roll below 1 keeps whole values from
            // rising, and values at or above int.MaxValue saturate.
            return scaled >= 2147483647.0 ? 2147483647 : (int)Math.Floor(scaled + Mathf.Clamp(roll, 0f, 0.9999f));
        }

        /// <summary>
        /// Every pair scaled by one share: a share that now rounds to nothing
        /// is removed and the deal completes with what survived.
        /// </summary>
        internal static void ScaleAll(List<(string, int)> rewards, float multiplier, Func<float> random)
        {
            // Walks backwards so that RemoveAt does not shift entries still to be visited.
            for (int index = rewards.Count - 1; index >= 0; index--)
            {
                int value = Scale(rewards[index].Item2, multiplier, random());
                if (value > 0)
                    rewards[index] = (rewards[index].Item1, value);
                else
                    rewards.RemoveAt(index);
            }
        }
    }
}
