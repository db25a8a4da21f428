using System;
using System.Collections.Generic;

namespace LanleRel.TempestRite.Domain
{
    // Turning the obliterator keys' configured lists (commas and/or semicolons) into the working sets: trimmed entries,
    // empties and duplicates dropped; and each key item held by at most one rite, first rite winning. Each collision is
    // reported back as a conflict.
    internal static class KeyItemLists
    {
        private static readonly char[] Separators = { ',', ';' };

        // A duplicate across rites.
        internal readonly struct Conflict
        {
            public Conflict(string item, WeatherKind kept, WeatherKind dropped)
            {
                Item = item;
                Kept = kept;
                Dropped = dropped;
            }

            internal string Item { get; }
            internal WeatherKind Kept { get; }
            internal WeatherKind Dropped { get; }
        }

        internal static List<string> Parse(string text)
        {
            var items = new List<string>();
            if (string.IsNullOrEmpty(text)) { return items; }

            // Splitting on either separator, so a list may mix commas and semicolons.
            foreach (string raw in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = raw.Trim();
                // Duplicates are found with case kept, so "Key" and "key" both stay.
                if (item.Length > 0 && !items.Contains(item)) { items.Add(item); }
            }
            return items;
        }

        // The working sets, filling owners (the rite each item was kept for, cleared first) and conflicts (cleared first).
        internal static Dictionary<WeatherKind, List<string>> Resolve(IEnumerable<(WeatherKind, string)> rites, Dictionary<string, WeatherKind> owners, List<Conflict> conflicts)
        {
            var sets = new Dictionary<WeatherKind, List<string>>();
            owners.Clear();
            conflicts.Clear();

            foreach ((WeatherKind kind, string configured) in rites)
            {
                var set = new List<string>();
                foreach (string item in Parse(configured))
                {
                    // An item is given to the first rite listing it; a later rite listing it again
                    // is reported, and the same rite listing it twice is not.
                    if (owners.TryGetValue(item, out WeatherKind kept))
                    {
                        if (kept != kind) { conflicts.Add(new Conflict(item, kept, kind)); }
                    }
                    else
                    {
                        owners[item] = kind;
                        set.Add(item);
                    }
                }
                // A rite appearing twice in the input keeps only the last list it was given.
                sets[kind] = set;
            }
            return sets;
        }
    }
}
