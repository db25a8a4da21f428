/*
 * Works out how a raised boss is scaled so a weaker pick lands about as hard as the strongest one
 * chosen. HealthMultiplier and DamageMultiplier compare a pick against the strongest and only ever
 * boost; Stars and RaisedTo give the step gap and the place to measure against. Damage swaps a
 * read value for a fixed table average when the prefab is listed, and Share looks up a
 * per-modifier factor.
 */
using System;
using System.Collections.Generic;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// How hard a boss lands, from what it does and takes, measured against the
    /// strongest pick.
    /// </summary>
    internal static class RagnarokPower
    {
        /// <summary>A boss that is never hurt still counts its taking as small.</summary>
        private const float LeastTaken = 0.1f;

        /// <summary>
        /// Vanilla bosses' attack damage, averaged over their attacks. A boss
        /// listed here uses this value in place of the damage that was read.
        /// </summary>
        private static readonly Dictionary<string, float> VanillaDamage =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["Eikthyr"] = Average(20f, 15f),
                ["gd_king"] = Average(35f, 60f),
                ["Bonemass"] = Average(130f, 130f),
                ["Dragon"] = Average(230f, 110f, 200f),
                ["GoblinKing"] = Average(130f, 100f, 60f, 160f),
                ["SeekerQueen"] = Average(130f, 240f, 150f, 100f, 80f),
                ["Fader"] = Average(120f, 210f, 200f, 200f, 140f, 60f, 160f, 120f),
            };

        /// <summary>Share per modifier; anything outside the table counts as 1.</summary>
        private static readonly float[] Shares = { 1f, 0.5f, 1.5f, 0f, 0f, 0.25f, 2f, 0.75f, 1.25f };

        /// <summary>How many steps below the strongest pick a pick sits.</summary>
        internal static int Stars(int place, int strongest)
        {
            // Place 2 against strongest 5 gives 3; a place at or above the strongest gives 0.
            return Math.Max(0, strongest - place);
        }

        /// <summary>The place a pick is measured against: never below the strongest chosen.</summary>
        internal static int RaisedTo(int place, int strongest)
        {
            // A pick stronger than the strongest one is measured against itself, so it gets no
            // boost.
            return Math.Max(place, strongest);
        }

        private static float Average(params float[] attacks)
        {
            float total = 0f;
            foreach (float attack in attacks)
            {
                total += attack;
            }

            // An empty list averages to 0 so it never divides by zero.
            return attacks.Length == 0 ? 0f : total / attacks.Length;
        }

        /// <summary>
        /// The damage of a boss: the vanilla table when the boss is in it,
        /// otherwise the value read.
        /// </summary>
        internal static float Damage(string prefab, float read)
        {
            // A read value is used only for prefabs missing from the table.
            return VanillaDamage.TryGetValue(prefab, out float vanilla) ? vanilla : read;
        }

        /// <summary>
        /// Extra health for a pick, so it stands up like the strongest one: the
        /// strongest's health over its taking, times this one's taking, over its
        /// own health. Boosts only.
        /// </summary>
        internal static float HealthMultiplier(float health, float taken, float strongestHealth, float strongestTaken)
        {
            // A missing or zero health on either side leaves the boss as it is.
            if (health <= 0f || strongestHealth <= 0f)
            {
                return 1f;
            }

            // Strongest health 5000 with taken 0.5 gives 10000; a pick with health 2000 and taken
            // 1 gets 10000 × 1 / 2000 = 5.
            float difficulty = strongestHealth / Math.Max(LeastTaken, strongestTaken);
            // Never below 1, so a pick that already stands up better than the strongest is never
            // weakened.
            return Math.Max(1f, difficulty * Math.Max(LeastTaken, taken) / health);
        }

        /// <summary>
        /// The same for damage, boosts only: a weaker-hitting pick is turned up to
        /// the strongest's damage. Bosses without a damage are left alone.
        /// </summary>
        internal static float DamageMultiplier(float damage, float strongestDamage)
        {
            // Zero or negative damage on either side gives 1, so an unknown damage is never
            // divided by.
            if (damage <= 0f || strongestDamage <= 0f)
            {
                return 1f;
            }

            // Strongest 150 and pick 50 give 3; a harder hitter gets 1.
            return Math.Max(1f, strongestDamage / damage);
        }

        /// <summary>One modifier's share, from the table.</summary>
        internal static float Share(int modifier)
        {
            // Negative or too-large indexes give 1 and never throw.
            return modifier < 0 || modifier >= Shares.Length ? 1f : Shares[modifier];
        }
    }
}
