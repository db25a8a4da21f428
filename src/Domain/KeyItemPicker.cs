/*
 * Ranks weather candidates and picks winners from them. Entries whose kind is None are always
 * ignored. A candidate with a higher order ranks first, and on equal order the lower tier wins.
 * PickIndex and Pick return the single best candidate. PickAllIndexes and PickAll return every
 * candidate that survives a clash filter, in rank order.
 */
using System.Collections.Generic;

namespace LanleRel.TempestRite.Domain
{
    internal static class KeyItemPicker
    {
        /// <summary>
        /// Callers pass (tier, order), so y is the order and is compared first, larger first; x is
        /// the tier and only breaks ties, smaller first. For example, tier 2 with order 5 ranks
        /// before tier 1 with order 4, and tier 1 with order 5 ranks before tier 2 with order 5.
        /// </summary>
        internal static bool IsBefore(int x, int y, int otherX, int otherY)
            => y > otherY || (y == otherY && x < otherX);

        internal static int PickIndex(IReadOnlyList<(WeatherKind kind, int tier, int order)> candidates)
        {
            var best = -1;
            for (var i = 0; i < candidates.Count; i++)
            {
                var (kind, tier, order) = candidates[i];
                if (kind == WeatherKind.None) continue;
                // IsBefore is strict, so on a full tie the earlier index is kept. The result is -1
                // when the list is empty or every kind is None.
                if (best < 0 || IsBefore(tier, order, candidates[best].tier, candidates[best].order)) best = i;
            }
            return best;
        }

        internal static WeatherKind Pick(IReadOnlyList<(WeatherKind kind, int tier, int order)> candidates)
        {
            var i = PickIndex(candidates);
            return i < 0 ? WeatherKind.None : candidates[i].kind;
        }

        internal static List<int> PickAllIndexes(IReadOnlyList<(WeatherKind kind, int tier, int order)> candidates)
        {
            var all = new List<int>();
            for (var i = 0; i < candidates.Count; i++)
            {
                var (kind, tier, order) = candidates[i];
                if (kind == WeatherKind.None) continue;
                // This is an insertion sort. It steps back only past entries the new one strictly
                // beats, so equal-ranked candidates keep their input order.
                var at = all.Count;
                while (at > 0 && IsBefore(tier, order, candidates[all[at - 1]].tier, candidates[all[at - 1]].order)) at--;
                all.Insert(at, i);
            }

            var picked = new List<int>();
            // This is a greedy pass in rank order. A candidate is dropped if WeatherKinds.Clashes
            // reports a clash with any already kept one, so a better-ranked kind always beats a
            // worse one it clashes with.
            foreach (var i in all)
            {
                var clash = false;
                foreach (var p in picked)
                    if (WeatherKinds.Clashes(candidates[p].kind, candidates[i].kind)) { clash = true; break; }
                if (!clash) picked.Add(i);
            }

            return picked;
        }

        internal static List<WeatherKind> PickAll(IReadOnlyList<(WeatherKind kind, int tier, int order)> candidates)
        {
            var all = new List<WeatherKind>();
            foreach (var i in PickAllIndexes(candidates)) all.Add(candidates[i].kind);
            return all;
        }
    }
}
