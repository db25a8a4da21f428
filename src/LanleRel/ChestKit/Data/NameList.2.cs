/*
 * Converts between a comma-separated config string and a set of names. Parse splits the text,
 * trims each part and drops blanks into an ordinal set. Format writes names back sorted and
 * without duplicates. WithAll and With add or remove names by passing the text through Parse and
 * then Format, so " b, a,,b " plus "c" becomes "a,b,c".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LanleRel.ChestKit.Data;

/// <summary>
/// A comma-separated list of names kept in one config string. Names are
/// trimmed, empty ones dropped, and the list is written back sorted and
/// without duplicates.
/// </summary>
internal static class NameList
{
    private const char Separator = ',';

    public static HashSet<string> Parse(string text)
    {
        HashSet<string> names = new(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text))
            return names;

        foreach (string part in text.Split(Separator))
        {
            string name = part.Trim();
            if (name.Length > 0)
                names.Add(name);
        }

        return names;
    }

    public static string Format(IEnumerable<string> names)
    {
        List<string> all = names.Distinct(StringComparer.Ordinal).ToList();
        // A name containing a comma is dropped, because the next Parse would split it into several
        // names.
        all.RemoveAll(name => string.IsNullOrEmpty(name) || name.IndexOf(Separator) >= 0);
        all.Sort(StringComparer.Ordinal);
        return string.Join(Separator.ToString(), all);
    }

    public static string WithAll(string text, IEnumerable<string> names, bool include)
    {
        HashSet<string> all = Parse(text);
        foreach (string name in names)
        {
            if (include)
                all.Add(name);
            else
                all.Remove(name);
        }
        return Format(all);
    }

    public static string With(string text, string name, bool include) =>
        WithAll(text, new[] { name }, include);
}
