using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The calls the looter's power is worked out from — kept out of the
    /// bosses, which read the numbers they're handed and no more.
    /// </summary>
    internal static class RagnarokPower
    {
        /// <summary>
        /// This floor keeps a zero or negative figure from dividing by zero or wiping out the
        /// health needed.
        /// </summary>
        private const float LeastTaken = 0.1f;

        /// <summary>Levels below the strongest, never negative.</summary>
        internal static int Stars(int place, int strongest)
        {
            // Example: place 3 with the strongest at 5 gives 2 stars.
            return Math.Max(0, strongest - place);
        }

        /// <summary>
        /// The higher of a place and the strongest.
        /// </summary>
        internal static int RaisedTo(int place, int strongest)
        {
            return Math.Max(place, strongest);
        }

        /// <summary>
        /// The mean of the attacks, 0 for none.
        /// </summary>
        private static float Average(params float[] attacks)
        {
            float total = 0f;
            foreach (float attack in attacks)
            {
                total += attack;
            }

            // This guards the divide: no attacks gives 0.
            return attacks.Length > 0 ? total / attacks.Length : 0f;
        }

        /// <summary>
        /// The damage to answer for a boss: its known figure where there is
        /// one, the read otherwise.
        /// </summary>
        internal static float Damage(string prefab, float read)
        {
            // Prefab names match case-insensitively.
            return VanillaDamage.TryGetValue(prefab, out float vanilla) ? vanilla : read;
        }

        /// <summary>
        /// How much more health a boss needs to take as many hits to kill as
        /// the strongest, given what each takes per hit; never below 1.
        /// LeastTaken is the floor for what a hit is taken as.
        /// </summary>
        internal static float HealthMultiplier(
            float health, float taken, float strongestHealth, float strongestTaken)
        {
            if (health <= 0f || strongestHealth <= 0f)
            {
                return 1f;
            }

            // These are the hits needed to kill the strongest boss. Example: 10000 health at 0.5
            // taken gives 20000. A boss with 500 health at 1 taken then needs 20000 × 1 / 500 = 40
            // times its health.
            float expected = strongestHealth / Math.Max(LeastTaken, strongestTaken);
            return Math.Max(1f, expected * Math.Max(LeastTaken, taken) / health);
        }

        internal static float DamageMultiplier(float damage, float strongestDamage)
        {
            // Example: Fader's average of 151.25 over Eikthyr's 17.5 gives about 8.64.
            // Non-positive inputs leave damage unscaled.
            return damage <= 0f || strongestDamage <= 0f
                ? 1f
                : Math.Max(1f, strongestDamage / damage);
        }

        /// <summary>
        /// What each modifier carries of the rate; 1 for any not listed.
        /// </summary>
        internal static float Share(int modifier)
        {
            return modifier >= 0 && modifier < Shares.Length ? Shares[modifier] : 1f;
        }

        private static readonly Dictionary<string, float> VanillaDamage =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                // Each boss's attacks, averaged.
                ["Eikthyr"] = Average(20f, 15f),
                ["gd_king"] = Average(35f, 60f),
                ["Bonemass"] = Average(130f, 130f),
                ["Dragon"] = Average(230f, 110f, 200f),
                ["GoblinKing"] = Average(130f, 100f, 60f, 160f),
                ["SeekerQueen"] = Average(130f, 240f, 150f, 100f, 80f),
                ["Fader"] = Average(120f, 210f, 200f, 200f, 140f, 60f, 160f, 120f),
            };

        /// <summary>
        /// This is indexed by modifier number, and Share returns 1 for indices past the end.
        /// </summary>
        private static readonly float[] Shares = { 1f, 0.5f, 1.5f, 0f, 0f, 0.25f, 2f, 0.75f, 1.25f };
    }
}
