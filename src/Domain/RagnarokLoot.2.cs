/*
 * Turns a treasure setting into a loot table and rolls prizes from it by boss strength, and picks
 * and orders the bosses a Ragnarök raises. Parse reads the setting into Treasure rows, Strength
 * maps the strongest boss's place to a value from 0 to 1, and Roll uses Pick and Amount to choose
 * a row and a count for each strength passed in. Every random number comes from the caller's
 * delegate, in a fixed order of two calls per strength, so tests can replay a roll exactly.
 * PickBosses draws from eligible, then spare, then everything again, and shuffles the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// What Ragnarök hands over when every boss is down: treasure rolled by the
    /// strength of the bosses slain. Pure functions.
    ///
    /// Raising past the strongest chosen one buys strength, not spoil.
    /// </summary>
    internal static class RagnarokLoot
    {
        /// <summary>A little in front of or behind the ordered rows.</summary>
        private const float Spread = 0.3f;
        /// <summary>
        /// Entries may be split by commas or semicolons, so "Wood: 2-5, Stone; Coal: 3" gives three
        /// rows.
        /// </summary>
        private static readonly char[] Separators = { ',', ';' };

        /// <summary>
        /// One row of the loot table: an item with an inclusive count range, with Min no larger
        /// than Max once Parse has built it.
        /// </summary>
        internal readonly struct Treasure
        {
            public Treasure(string item, int min, int max)
            {
                this.Item = item;
                this.Min = min;
                this.Max = max;
            }

            internal string Item { get; }
            internal int Min { get; }
            internal int Max { get; }
        }

        /// <summary>
        /// Returns an empty list for null or empty text; each unreadable entry is skipped and, when
        /// a list is given, added to problems.
        /// </summary>
        internal static List<Treasure> Parse(string text, List<string> problems = null)
        {
            List<Treasure> treasures = new List<Treasure>();
            if (string.IsNullOrEmpty(text))
            {
                return treasures;
            }

            // RemoveEmptyEntries drops the gap in ",," but not "  ", so the length check below
            // still has work to do.
            foreach (string raw in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                int colon = line.IndexOf(':');
                // Without a colon the whole entry is the item and the count stays 1 to 1.
                string item = (colon < 0 ? line : line.Substring(0, colon)).Trim();
                int min = 1, max = 1;
                bool valid = item.Length > 0;
                if (valid && colon >= 0)
                {
                    string range = line.Substring(colon + 1).Trim();
                    int dash = range.IndexOf('-');
                    // "Stone: 3" gives 3 to 3 and "Stone: 2-5" gives 2 to 5; "Stone: -3" fails
                    // because the text before the dash is empty.
                    valid = dash < 0
                        ? int.TryParse(range, out min) && (max = min) >= 0
                        : int.TryParse(range.Substring(0, dash).Trim(), out min)
                          && int.TryParse(range.Substring(dash + 1).Trim(), out max);
                }

                // Zero and negative counts are rejected, as is a blank item name such as ": 3".
                if (!valid || min < 1 || max < 1)
                {
                    problems?.Add(line);
                    continue;
                }

                // A reversed range such as "5-2" is kept and swapped to 2 to 5.
                treasures.Add(new Treasure(item, Math.Min(min, max), Math.Max(min, max)));
            }

            return treasures;
        }

        /// <summary>Where in the power order a pick sits: 0 for the softest
        /// bosses up to 1 for the strongest; past 1 buys nothing.</summary>
        internal static float Strength(int place, int bosses)
        {
            // With one boss or none there is no order, so that boss counts as the strongest.
            if (bosses <= 1)
            {
                return 1f;
            }

            // Linear over the places: place 3 of 7 bosses gives 3 / 6 = 0.5; a place past the last
            // clamps to 1.
            return Mathf.Clamp01((float)place / (bosses - 1));
        }

        /// <summary>One weight per treasure, ordered cheapest to richest: a Gaussian
        /// around strength, whatever the treasures are called.</summary>
        internal static float[] Weights(int treasures, float strength)
        {
            // A zero or negative count gives an empty array, never a negative length.
            float[] weights = new float[Math.Max(0, treasures)];
            for (int i = 0; i < weights.Length; i++)
            {
                // Rows are spread evenly from 0 to 1 by index: with 5 rows they sit at 0, 0.25,
                // 0.5, 0.75 and 1; a single row sits at 1.
                float ideal = treasures <= 1 ? 1f : (float)i / (treasures - 1);
                float distance = ideal - Mathf.Clamp01(strength);
                // A bell curve with a width of Spread: at strength 0.5 the five rows above weigh
                // about 0.25, 0.71, 1, 0.71 and 0.25, so middle rows win most often.
                weights[i] = Mathf.Exp(-distance * distance / (2 * Spread * Spread));
            }

            return weights;
        }

        /// <summary>Which treasure the roll lands on, or -1.</summary>
        internal static int Pick(int treasures, float strength, float roll)
        {
            // An empty table gives -1, which Roll treats as the signal to stop.
            if (treasures <= 0)
            {
                return -1;
            }

            float[] weights = Weights(treasures, strength);
            float total = 0f;
            foreach (float weight in weights)
            {
                total += weight;
            }

            // The roll is scaled onto the summed weights and walked row by row until it falls
            // inside one; a roll of 0 lands on the first row.
            float left = Mathf.Clamp01(roll) * total;
            for (int i = 0; i < weights.Length; i++)
            {
                // Strictly less than, so each row owns a half-open slice of the total.
                if (left < weights[i])
                {
                    return i;
                }

                left -= weights[i];
            }

            // A roll of 1 leaves the remainder equal to the full total, which no single row beats,
            // so the last row is returned.
            return weights.Length - 1;
        }

        /// <summary>How many of a treasure the roll hands over: more of it the
        /// stronger the boss that paid it.</summary>
        internal static int Amount(Treasure treasure, float strength, float roll)
        {
            // Count grows with both strength and the roll, each weighing half.
            int span = treasure.Max - treasure.Min;
            float luck = Mathf.Clamp01(0.5f * Mathf.Clamp01(strength) + 0.5f * Mathf.Clamp01(roll));
            // Min 2, max 5, strength 1 and roll 0.5 give luck 0.75 and 2 + floor(0.75 × 4) = 5; at
            // luck 1 the sum would be 6, so Math.Min holds it to the max.
            return Math.Min(treasure.Max, treasure.Min + Mathf.FloorToInt(luck * (span + 1)));
        }

        /// <summary>A set of treasures: one pick per strength, amounts summed per
        /// item. Rolls are passed in so tests can drive it.</summary>
        internal static List<(string item, int amount)> Roll(
            List<Treasure> table,
            IEnumerable<float> strengths,
            Func<float> random)
        {
            // One running total per row, so the same item picked twice comes back as one summed
            // entry.
            int[] totals = new int[table.Count];
            foreach (float strength in strengths)
            {
                // Two delegate calls per strength, in this order: one for the pick, one for the
                // amount.
                int pick = Pick(table.Count, strength, random());
                if (pick < 0)
                {
                    // Only reached with an empty table, where every pick would fail.
                    break;
                }

                totals[pick] += Amount(table[pick], strength, random());
            }

            List<(string item, int amount)> result = new List<(string item, int amount)>();
            // The result keeps table order and leaves out rows never picked.
            for (int i = 0; i < table.Count; i++)
            {
                if (totals[i] > 0)
                {
                    result.Add((table[i].Item, totals[i]));
                }
            }

            return result;
        }

        /// <summary>The next bosses to rise: drawn from the eligible ones, then
        /// anything spare, then around again, and the whole set shuffled at the
        /// end. Rolls are passed in so tests can drive it: one index per pick from
        /// the list that is left, and one per swap of the shuffle.</summary>
        internal static List<int> PickBosses(IList<int> eligible, int count, Func<int, int> random)
        {
            // The one-list form draws only from eligible, going round it again when it runs out.
            return PickBosses(eligible, new List<int>(), count, random);
        }

        /// <summary>
        /// Returns an empty list when nothing is eligible or count is zero or less; otherwise
        /// exactly count places, repeats allowed once every choice has been used.
        /// </summary>
        internal static List<int> PickBosses(
            IList<int> eligible,
            IList<int> spare,
            int count,
            Func<int, int> random)
        {
            List<int> chosen = new List<int>();
            if (eligible.Count == 0 || count <= 0)
            {
                return chosen;
            }

            // table is eligible followed by the spare places that aren't already in it, with no
            // duplicates from spare.
            List<int> table = eligible.ToList();
            foreach (int place in spare)
            {
                if (!table.Contains(place))
                {
                    table.Add(place);
                }
            }

            List<int> layer = eligible.ToList();
            // The tail of table past the eligible entries is the spare part, used once after the
            // eligible layer is drawn dry.
            List<int> holdOver = table.GetRange(eligible.Count, table.Count - eligible.Count);

            while (chosen.Count < count)
            {
                // With eligible [0, 1, 2], spare [3] and count 5: three picks empty the eligible
                // layer, the fourth takes 3, and the fifth draws from the whole table again.
                if (layer.Count == 0)
                {
                    if (holdOver.Count > 0)
                    {
                        layer = holdOver;
                        holdOver = new List<int>();
                    }
                    else
                    {
                        // layer is empty here, so it refills with every place and later rounds
                        // repeat from the full table.
                        layer.AddRange(table);
                    }
                }

                // random(n) must return an index from 0 to n - 1; each picked place is removed so
                // a layer never repeats itself.
                int pick = random(layer.Count);
                chosen.Add(layer[pick]);
                layer.RemoveAt(pick);
            }

            // Shuffle the whole set.
            for (int i = chosen.Count - 1; i > 0; i--)
            {
                // A Fisher–Yates shuffle, one delegate call per swap, so the eligible bosses don't
                // always come first.
                int swap = random(i + 1);
                (chosen[i], chosen[swap]) = (chosen[swap], chosen[i]);
            }

            return chosen;
        }
    }
}
