/*
 * Works out how many extra items one crypt roll gives: a share scaled by the multiplier, plus a
 * chance of one or two more.
 */
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // What one end of the Hoard-Bane's crypts gives out, in one place so it can be measured
    // without a crypt to dig into.
    internal static class CryptLoot
    {
        // The extra items a roll owes at a multiplier, plus one or two more by chance.
        internal static int Extra(int rolled, float multiplier, float oneChance, float twoChance, float roll)
        {
            // The 0.0001 keeps an exact product from rounding up: 4 at 1.5 gives 2, while 3 at 1.5
            // gives ceil(1.4999), which is 2.
            int extra = Mathf.Max(0, Mathf.CeilToInt(Mathf.Max(0, rolled) * Mathf.Max(0f, multiplier - 1f) - 0.0001f));
            float two = Mathf.Clamp01(twoChance);
            float one = Mathf.Clamp01(oneChance);
            // The two-item band is checked first. With twoChance 0.1, oneChance 0.2 and roll 0.25,
            // the roll misses 0.1 but falls under 0.3, so one item is added.
            if (roll < two)
            {
                extra += 2;
            }
            else if (roll < two + one)
            {
                extra++;
            }

            return extra;
        }
    }
}
