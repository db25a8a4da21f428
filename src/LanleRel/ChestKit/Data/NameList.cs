using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleRel.ChestKit.Data
{
    /// <summary>
    /// A list of names from a chest's data, stored as text.
    /// </summary>
    /// <remarks>
    /// Sorted and comma-separated, so a chest isn't saved again just because
    /// the content which stayed the same has been re-entered.
    /// </remarks>
    internal static class NameList
    {
        private const char Separator = ',';

        /// <summary>
        /// Parses the names; empty entries are skipped.
        /// </summary>
        public static HashSet<string> Parse(string text)
        {
            // Ordinal, so "Wood" and "wood" are different names.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return set;

            foreach (string raw in text.Split(Separator))
            {
                // " a, b," parses to {"a", "b"}.
                string name = raw.Trim();
                if (name.Length > 0) set.Add(name);
            }

            return set;
        }

        public static string Format(IEnumerable<string> names)
        {
            // Duplicates go first. Null names are then removed with the empty ones, and the
            // ordinal sort puts "B" before "a". Example: {"b", "a,c", "a"} gives "a,b".
            var list = new HashSet<string>(names, StringComparer.Ordinal).ToList();
            // A name with a comma in it couldn't be read back as separate names.
            list.RemoveAll(name => string.IsNullOrEmpty(name) || name.IndexOf(Separator) >= 0);
            list.Sort(StringComparer.Ordinal);

            return string.Join(Separator.ToString(), list);
        }

        /// <summary>
        /// Adds or removes several names, and returns what is saved.
        /// </summary>
        /// <param name="include">Added when true, removed when false.</param>
        public static string WithAll(string text, IEnumerable<string> names, bool include)
        {
            HashSet<string> set = Parse(text);
            foreach (string name in names)
            {
                // Names aren't checked here. Format later drops a name containing a comma, so
                // adding "x,y" changes nothing.
                if (include) set.Add(name); else set.Remove(name);
            }

            return Format(set);
        }

        /// <summary>
        /// Adds or removes one name, and returns what is saved.
        /// </summary>
        public static string With(string text, string name, bool include)
        {
            HashSet<string> set = Parse(text);
            if (include) set.Add(name); else set.Remove(name);

            return Format(set);
        }
    }
}
