using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Turns how far a party is past a raid into a boost for the raid's creatures: a chance of
    /// extra levels and a higher least level. The arithmetic is pure, with no game state.
    /// </summary>
    internal static class RaidCatchUp
    {
        /// <summary>The chance of an extra level for one step.</summary>
        private const float FirstChance = 20f;

        /// <summary>Each extra step adds this much chance.</summary>
        private const float ChancePerStep = 10f;

        /// <summary>The chance never goes past this.</summary>
        private const float MostChance = 70f;

        /// <summary>Steps per extra level.</summary>
        private const float StepsPerStar = 2f;
        private const int MostLevel = 3;

        /// <summary>From this many steps on, the least level is raised as well.</summary>
        private const float StarredFrom = 4f;

        /// <summary>
        /// The steps the party is past the raid — 0 when either tier is unknown or the party
        /// isn't past it.
        /// </summary>
        internal static int Steps(int raidTier, int partyTier)
        {
            // A negative tier means unknown. For example, raid tier 2 and party tier 5 give 3
            // steps.
            if (raidTier < 0 || partyTier < 0) return 0;
            return Math.Max(0, partyTier - raidTier);
        }

        /// <summary>
        /// The boost for this many steps. No step, no boost.
        /// </summary>
        /// <param name="strength">The settings' knob scaling the steps; 0 switches it all off.</param>
        internal static Boost For(int steps, float strength)
        {
            // The strength scales the steps, and a negative strength or step count gives no boost.
            var s = Math.Max(0, steps) * Math.Max(0f, strength);
            if (s <= 0) return None;
            // For example, s = 3 gives a chance of 40. It reaches the cap of 70 from s = 6 on.
            var chance = Math.Min(MostChance, FirstChance + ChancePerStep * (s - 1));
            // s = 1 gives levels up to 2, and s = 3 gives 1 + ceil(1.5), capped at 3. From s = 4
            // on, the least level is 2 as well.
            var levels = Math.Min(3, 1 + (int)Math.Ceiling(s / StepsPerStar));
            var stars = s >= StarredFrom ? 2 : 1;
            return new Boost(Math.Max(0f, chance), Math.Min(stars, levels), levels);
        }

        /// <summary>
        /// The raid's tier: the furthest boss named by its keys or its items. -1 when there are
        /// keys or items but none of them is a boss's.
        /// </summary>
        internal static int RaidTier(IEnumerable<string> keys, IEnumerable<string> items,
            IReadOnlyList<string> bossKeys, IReadOnlyList<ICollection<string>> bossItems)
        {
            // Tiers are 1-based positions in the boss lists. A match with the third entry gives 3,
            // and no keys or items at all give 0.
            var tier = 0;
            var any = false;
            foreach (var key in keys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                any = true;
                for (var i = 0; i < bossKeys.Count; i++)
                    if (string.Equals(bossKeys[i], key, StringComparison.OrdinalIgnoreCase))
                        tier = Math.Max(tier, i + 1);
            }
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item)) continue;
                any = true;
                for (var i = 0; i < bossItems.Count; i++)
                    if (bossItems[i].Contains(item)) tier = Math.Max(tier, i + 1);
            }
            // Empty entries don't count as given, so a raid with only empty keys and items has
            // tier 0, not -1.
            return any && tier == 0 ? -1 : tier;
        }

        /// <summary>
        /// The lowest tier in the party; -1 when there are no players.
        /// </summary>
        internal static int PartyTier(IReadOnlyList<int> players)
            => players.Count == 0 ? -1 : players.Min();

        /// <summary>
        /// Picks a name: other than the last one where possible, then among those given the
        /// fewest times, preferring the fitting ones, at random. -1 when there are no names.
        /// </summary>
        internal static int Choose(IReadOnlyList<string> names, IReadOnlyList<bool> fitting,
            IReadOnlyDictionary<string, int> given, string last, Func<int, int> random)
        {
            // The last name is dropped unless it is the only name, or every name equals it.
            if (names.Count == 0) return -1;

            // Anyone but the last one, unless there is nobody else.
            var fresh = new List<int>();
            for (var i = 0; i < names.Count; i++)
                if (names.Count == 1 || names[i] != last || AllLast(names, last)) fresh.Add(i);

            // The ones given the fewest times.
            var least = int.MaxValue;
            foreach (var i in fresh) least = Math.Min(least, Given(given, names[i]));
            var asked = fresh.FindAll(i => Given(given, names[i]) == least);

            // The fitting ones among those, if any.
            var among = asked.FindAll(i => i < fitting.Count && fitting[i]);
            var pool = among.Count > 0 ? among : asked;
            // The random result is clamped into the pool, so an out-of-range value can't index
            // past it. Names beyond the length of fitting count as not fitting.
            return pool[Math.Max(0, Math.Min(pool.Count - 1, random(pool.Count)))];
        }

        /// <summary>Whether everyone in the list is the last one.</summary>
        private static bool AllLast(IReadOnlyList<string> names, string last)
        {
            foreach (var name in names) if (name != last) return false;
            return true;
        }

        private static int Given(IReadOnlyDictionary<string, int> given, string name)
            => given.TryGetValue(name, out var n) ? n : 0;

        /// <summary>Nothing to catch up.</summary>
        internal static readonly Boost None = new Boost(0, 1, 1);

        internal readonly struct Boost
        {
            public Boost(float levelUpChance, int minLevel, int maxLevel)
            {
                LevelUpChance = levelUpChance;
                MinLevel = minLevel;
                MaxLevel = maxLevel;
            }

            internal float LevelUpChance { get; }
            internal int MinLevel { get; }
            internal int MaxLevel { get; }
            /// <summary>
            /// A level of 1 is the base, so only a higher level counts as a boost.
            /// </summary>
            internal bool Any => LevelUpChance > 0 || MinLevel > 1 || MaxLevel > 1;
        }
    }
}
