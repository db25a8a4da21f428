using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Boss rewards: loot tables read from text, rolled with a weighting
    /// that leans further up the table as strength grows, and split into
    /// stacks.
    /// </summary>
    internal static class RagnarokLoot
    {
        internal readonly struct Treasure
        {
            public Treasure(string item, int min, int max, bool half = false)
            {
                Item = item;
                Min = min;
                Max = max;
                Half = half;
            }

            internal string Item { get; }
            internal int Min { get; }
            internal int Max { get; }

            /// <summary>
            /// Scaled by half the looter's multiplier in BossLoot.
            /// </summary>
            internal bool Half { get; }
        }

        /// <summary>
        /// A group of treasures of which Picks are drawn, read like this:
        ///
        ///   2 of Amber: 5-10, Coins
        /// </summary>
        internal readonly struct Tier
        {
            public Tier(int picks, List<Treasure> items)
            {
                Picks = picks;
                Items = items;
            }

            internal int Picks { get; }
            internal List<Treasure> Items { get; }
        }

        /// <summary>
        /// Either a comma or a semicolon ends an entry, so neither can appear in an item name.
        /// </summary>
        private static readonly char[] Separators = { ',', ';' };
        /// <summary>
        /// Reads each entry three ways:
        ///
        ///   Amber            one
        ///   Amber: 5-10      anywhere in the range
        ///   Amber: 5-10 half the same, at half the multiplier
        /// </summary>
        private const string HalfMark = "half";

        internal static List<Treasure> Parse(string text, List<string> problems = null)
        {
            List<Treasure> table = new List<Treasure>();
            if (string.IsNullOrEmpty(text))
            {
                return table;
            }

            foreach (string raw in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = raw.Trim();
                // Pieces that are only whitespace are skipped without being reported.
                if (entry.Length == 0)
                {
                    continue;
                }

                int colon = entry.IndexOf(':');
                string item = (colon < 0 ? entry : entry.Substring(0, colon)).Trim();
                int min = 1;
                int max = 1;
                bool half = false;
                bool ok = item.Length > 0;
                if (ok && colon >= 0)
                {
                    string amount = entry.Substring(colon + 1).Trim();
                    // The mark is matched case-insensitively and only after a colon, so "Amber
                    // half" with no colon is read as an item name.
                    if (amount.EndsWith(HalfMark, StringComparison.OrdinalIgnoreCase))
                    {
                        half = true;
                        amount = amount.Substring(0, amount.Length - HalfMark.Length).Trim();
                    }

                    int dash = amount.IndexOf('-');
                    // A lone number sets both ends. A leading minus is taken as the range dash, so
                    // negative numbers fail to parse and are reported.
                    ok = dash < 0
                        ? int.TryParse(amount, out min) && (max = min) >= 0
                        : int.TryParse(amount.Substring(0, dash).Trim(), out min)
                          && int.TryParse(amount.Substring(dash + 1).Trim(), out max);
                }

                // Entries that don't parse, and amounts below 1, are dropped and reported only
                // when a problems list is given.
                if (!ok || min < 1 || max < 1)
                {
                    problems?.Add(entry);
                }
                else
                {
                    // Ends may be written either way round: "Amber: 10-5" is stored as 5 to 10.
                    table.Add(new Treasure(item, Math.Min(min, max), Math.Max(min, max), half));
                }
            }

            return table;
        }

        /// <summary>
        /// How far into the table a boss is: 0 for the first, 1 for the last.
        /// A single boss counts as the last.
        /// </summary>
        internal static float Strength(int place, int bosses)
        {
            // Example: place 2 of 5 bosses gives 2 / 4 = 0.5. Places past the end clamp to 1.
            return bosses <= 1 ? 1f : Mathf.Clamp01(place / (float)(bosses - 1));
        }

        /// <summary>
        /// Each treasure's weight: bell-shaped around strength, with Spread
        /// as its width.
        /// </summary>
        internal static float[] Weights(int treasures, float strength)
        {
            float[] weights = new float[Math.Max(0, treasures)];
            for (int i = 0; i < weights.Length; i++)
            {
                // Treasure i sits at i / (n - 1) along the table. A lone treasure sits at 1, so it
                // matches the strongest boss best.
                float offset = (treasures <= 1 ? 1f : i / (float)(treasures - 1)) - Mathf.Clamp01(strength);
                // Example with 3 treasures at strength 0.5: offsets -0.5, 0 and 0.5 give weights
                // of about 0.25, 1 and 0.25, so the middle one is found about two times in three.
                weights[i] = Mathf.Exp(-offset * offset / (2f * Spread * Spread));
            }
            return weights;
        }

        private const float Spread = 0.3f;

        /// <summary>Index of the treasure found, from a roll in [0, 1).</summary>
        internal static int Pick(int treasures, float strength, float roll)
        {
            if (treasures <= 0)
            {
                return -1;
            }

            float[] weights = Weights(treasures, strength);
            float total = 0f;
            foreach (float w in weights)
            {
                total += w;
            }

            // This walks the cumulative weights. A roll of 1, or float rounding, runs off the end
            // and falls back to the last treasure.
            float point = Mathf.Clamp01(roll) * total;
            for (int i = 0; i < weights.Length; i++)
            {
                if (point < weights[i])
                {
                    return i;
                }

                point -= weights[i];
            }

            return weights.Length - 1;
        }

        /// <summary>
        /// How many of a treasure: half strength, half roll, placed across
        /// its range from Min to Max.
        /// </summary>
        internal static int Amount(Treasure treasure, float strength, float roll)
        {
            int span = treasure.Max - treasure.Min;
            float share = Mathf.Clamp01(0.5f * Mathf.Clamp01(strength) + 0.5f * Mathf.Clamp01(roll));
            // Flooring over span + 1 gives each value an equal slice. A share of 1 would reach Max
            // + 1, hence the cap. Example: 5-10 at strength 0.5 and roll 0.5 gives 5 + floor(0.5 ×
            // 6) = 8.
            return Math.Min(treasure.Max, treasure.Min + Mathf.FloorToInt(share * (span + 1)));
        }

        /// <summary>
        /// One find per strength — 'random' here is a roll in [0, 1), asked
        /// twice.
        /// </summary>
        internal static List<(string Item, int Amount)> Roll(
            List<Treasure> table, IEnumerable<float> strengths, Func<float> random)
        {
            int[] found = new int[table.Count];
            foreach (float strength in strengths)
            {
                // There are two rolls per strength, the pick first and the amount second.
                int pick = Pick(table.Count, strength, random());
                if (pick < 0)
                {
                    // An empty table finds nothing.
                    break;
                }

                // Totals are kept by table position, so two entries with the same name stay
                // separate in the result.
                found[pick] += Amount(table[pick], strength, random());
            }

            // The output follows table order, and treasures never found are left out.
            List<(string, int)> loot = new List<(string, int)>();
            for (int i = 0; i < table.Count; i++)
            {
                if (found[i] > 0)
                {
                    loot.Add((table[i].Item, found[i]));
                }
            }

            return loot;
        }

        /// <summary>
        /// The looter's rate: 1 plus perStar for each star. HalfMultiplier
        /// halves a rate, never below 1.
        /// </summary>
        internal static float StarMultiplier(int stars, float perStar)
        {
            // Negative stars or rates count as 0. Example: 3 stars at 0.5 gives 2.5, which
            // HalfMultiplier turns into 1.25.
            return 1f + Math.Max(0, stars) * Math.Max(0f, perStar);
        }

        internal static float HalfMultiplier(float multiplier)
        {
            // Example: 1.5 halves to 0.75, which is raised to 1.
            return Math.Max(1f, multiplier * 0.5f);
        }

        /// <summary>
        /// One tier: an optional 'N of ' giving how many picks (1 otherwise),
        /// then a treasure list as Parse reads it.
        /// </summary>
        internal static Tier ParseTier(string text, List<string> problems = null)
        {
            string shape = (text ?? "").Trim();
            int picks = 1;
            int mark = shape.IndexOf(" of ", StringComparison.OrdinalIgnoreCase);
            // " of " must have text before it, and that text must be a number. Otherwise the whole
            // text, " of " included, is read as treasures. A negative count gives 0 picks.
            if (mark > 0 && int.TryParse(shape.Substring(0, mark).Trim(), out int n))
            {
                picks = Math.Max(0, n);
                // 4 is the length of " of ".
                shape = shape.Substring(mark + 4);
            }

            return new Tier(picks, Parse(shape, problems));
        }

        /// <summary>
        /// Each tier's picks, drawn without repeats, each at a random amount
        /// in its range, scaled as a party reward (PartyReward.Scale) by the
        /// multiplier — HalfMultiplier's for a Half treasure. 'random' is a
        /// roll in [0, 1).
        /// </summary>
        internal static List<(string Item, int Amount)> BossLoot(
            IList<Tier> tiers, float multiplier, Func<float> random)
        {
            List<(string, int)> loot = new List<(string, int)>();
            foreach (Tier tier in tiers)
            {
                // This is a copy, so picks can be removed without touching the tier's own list.
                List<Treasure> pool = tier.Items.ToList();
                int picks = Math.Min(pool.Count, Math.Max(0, tier.Picks));
                // Each pick uses three rolls in order: which treasure, its amount, then the one
                // handed to PartyReward.Scale.
                for (int p = 0; p < picks; p++)
                {
                    // Kept under the bound.
                    int pick = Math.Min(pool.Count - 1, (int)Math.Floor(
                        UnityEngine.Mathf.Clamp(random(), 0f, 0.9999f) * pool.Count));
                    Treasure chosen = pool[pick];
                    pool.RemoveAt(pick);

                    int span = chosen.Max - chosen.Min;
                    // The amount is uniform over Min to Max, and the 0.9999 clamp keeps the floor
                    // below span + 1. Example: 5-10 with a roll of 0.5 gives 5 + floor(0.5 × 6) =
                    // 8.
                    int amount = Math.Min(chosen.Max, chosen.Min + (int)Math.Floor(
                        UnityEngine.Mathf.Clamp(random(), 0f, 0.9999f) * (span + 1)));
                    Add(loot, chosen.Item, PartyReward.Scale(
                        amount, chosen.Half ? HalfMultiplier(multiplier) : multiplier, random()));
                }
            }

            return loot;
        }

        /// <summary>
        /// Adds to a loot list, folding pieces of the same item into one
        /// entry apiece. Nothing is added for an amount of 0 or less.
        /// </summary>
        internal static void Add(List<(string Item, int Amount)> loot, string item, int amount)
        {
            if (amount <= 0)
            {
                return;
            }

            // Names match case-insensitively, and the first spelling added is the one kept.
            int at = loot.FindIndex(entry =>
                string.Equals(entry.Item, item, StringComparison.OrdinalIgnoreCase));
            if (at < 0)
            {
                loot.Add((item, amount));
                return;
            }

            // A tuple read from a list is a copy, so the entry is replaced rather than changed in
            // place.
            loot[at] = (loot[at].Item, loot[at].Amount + amount);
        }

        /// <summary>
        /// Splits a loot list into stacks of up to each item's stack size,
        /// then groups the stacks into packs of a random size between
        /// leastSplit and mostSplit, never more than maxSlots, so that no
        /// single stack is left on its own at the end when there's room.
        /// </summary>
        internal static List<List<(string Item, int Amount)>> Split(
            List<(string Item, int Amount)> loot, int maxSlots,
            Func<string, int> stackSize, Func<int, int, int> random,
            int leastSplit = 2, int mostSplit = 5)
        {
            List<(string Item, int Amount)> stacks = new List<(string Item, int Amount)>();
            foreach ((string item, int amount) in loot)
            {
                // Anything without a stack size stacks as 1.
                int size = Math.Max(1, stackSize(item));
                // Example: 250 with a stack size of 100 gives stacks of 100, 100 and 50. Amounts
                // of 0 or less give no stacks.
                for (int left = amount; left > 0; left -= size)
                {
                    stacks.Add((item, Math.Min(left, size)));
                }
            }

            List<List<(string, int)>> packs = new List<List<(string, int)>>();
            // These bounds keep 1 ≤ leastSplit ≤ mostSplit ≤ maxSlots even when the arguments
            // disagree.
            maxSlots = Math.Max(1, maxSlots);
            leastSplit = Math.Max(1, Math.Min(leastSplit, maxSlots));
            mostSplit = Math.Max(leastSplit, Math.Min(mostSplit, maxSlots));
            // Empty loot gives no packs.
            for (int at = 0; at < stacks.Count;)
            {
                int remaining = stacks.Count - at;
                // mostSplit + 1 is passed as the upper bound. The last pack is cut to whatever is
                // left.
                int target = Math.Min(remaining, random(leastSplit, mostSplit + 1));
                // Example: with 6 stacks left, a target of 5 becomes 6 if maxSlots allows, rather
                // than leaving a lone stack for a final pack.
                if (remaining - target == 1 && target + 1 <= maxSlots)
                {
                    target++;
                }

                packs.Add(stacks.GetRange(at, target));
                at += target;
            }

            return packs;
        }

        /// <summary>
        /// Which bosses get the loot, picked from eligible alone.
        /// </summary>
        internal static List<int> PickBosses(IList<int> eligible, int count, Func<int, int> random)
        {
            return PickBosses(eligible, new List<int>(), count, random);
        }

        /// <summary>
        /// Picks count bosses: from eligible without repeats first, then
        /// from the spare ones not already eligible, then from all of them
        /// again; the picks are shuffled at the end.
        /// </summary>
        internal static List<int> PickBosses(IList<int> eligible, IList<int> spare, int count, Func<int, int> random)
        {
            List<int> picked = new List<int>();
            // With no eligible bosses nothing is picked, even when spare ones are given.
            if (eligible.Count == 0 || count <= 0)
            {
                return picked;
            }

            // Eligible ids come first in the pool, in order, and the range taken for untouched
            // relies on that.
            List<int> pool = eligible.ToList();
            foreach (int id in spare)
            {
                if (!pool.Contains(id))
                {
                    pool.Add(id);
                }
            }

            List<int> unused = eligible.ToList();
            // These are the spare ids not already eligible, each once.
            List<int> untouched = pool.GetRange(eligible.Count, pool.Count - eligible.Count);
            while (picked.Count < count)
            {
                if (unused.Count == 0)
                {
                    if (untouched.Count > 0)
                    {
                        // Spare ids are drawn only once before the full refill.
                        List<int> first = untouched;
                        untouched = new List<int>();
                        unused = first;
                    }
                    else
                    {
                        // Once both lists are spent, the whole pool is refilled, so a count larger
                        // than the pool repeats ids.
                        unused.AddRange(pool);
                    }
                }

                // random(n) is taken as an index from 0 to n - 1.
                int at = random(unused.Count);
                picked.Add(unused[at]);
                unused.RemoveAt(at);
            }

            // A Fisher–Yates shuffle, so spare picks don't always come after the eligible ones.
            for (int i = picked.Count - 1; i > 0; i--)
            {
                int onto = random(i + 1);
                (picked[i], picked[onto]) = (picked[onto], picked[i]);
            }

            return picked;
        }
    }
}
