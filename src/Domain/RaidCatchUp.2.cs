using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain
{
  internal static class RaidCatchUp
  {
    // The size of each step of the Boost.
    private const float CountPerStep = 0.35f;
    /// <summary>
    /// The chance starts here at one step and grows by ChancePerStep each further step; with
    /// strength 1, three steps give 20 + 10 * 2 = 40.
    /// </summary>
    private const float FirstChance = 20f;
    private const float ChancePerStep = 10f;
    private const float MostChance = 70f;
    /// <summary>
    /// Each two steps lift the highest level by one: a gap of 3 gives 1 + ceil(1.5) = 3, capped at
    /// MostLevel.
    /// </summary>
    private const float StepsPerStar = 2f;
    private const int MostLevel = 3;
    /// <summary>
    /// From a gap of 4 the lowest level is 2, never above the highest one.
    /// </summary>
    private const float StarredFrom = 4f;

    /// <summary>
    /// The raid as it is: count 1, no level-up chance, levels 1 to 1, so Any is false.
    /// </summary>
    internal static readonly Boost None = new(1f, 0f, 1, 1);

    // How many tiers the party is past the raid; 0 when either tier cannot be said.
    internal static int Steps(int raidTier, int partyTier) => raidTier < 0 || partyTier < 0 ? 0 : Math.Max(0, partyTier - raidTier);

    // What the raid is worth, stepped on each tier the party is past it.
    internal static Boost For(int steps, float strength)
    {
      // Negative steps or strength count as none, so the result is never below None; strength 1.5
      // over 2 steps makes a gap of 3 and a count of 1 + 0.35 * 3 = 2.05.
      var gap = Math.Max(0, steps) * Math.Max(0f, strength);
      if (gap <= 0f) return None;
      var chance = Math.Min(MostChance, FirstChance + ChancePerStep * (gap - 1f));
      var most = Math.Min(MostLevel, 1 + (int)Math.Ceiling(gap / StepsPerStar));
      var least = gap >= StarredFrom ? 2 : 1;
      return new Boost(1f + CountPerStep * gap, Math.Max(0f, chance), Math.Min(least, most), most);
    }

    internal readonly struct Boost(float count, float levelUpChance, int minLevel, int maxLevel)
    {
      internal float Count { get; } = count;
      internal float LevelUpChance { get; } = levelUpChance;
      internal int MinLevel { get; } = minLevel;
      internal int MaxLevel { get; } = maxLevel;
      internal bool Any => Count > 1f || LevelUpChance > 0f || MinLevel > 1 || MaxLevel > 1;
    }

    // The tier of a raid: how many of the guardians and what they drop fit it. It cannot be said without either.
    internal static int RaidTier(IEnumerable<string> keys, IEnumerable<string> items, IReadOnlyList<string> bossKeys, IReadOnlyList<ICollection<string>> bossItems)
    {
      var tier = 0;
      var known = false;
      foreach (var key in keys)
      {
        if (string.IsNullOrEmpty(key)) continue;
        known = true;
        // A key matching the guardian at index i makes the tier i + 1; the highest match wins,
        // compared without case.
        for (var i = 0; i < bossKeys.Count; i++)
          if (string.Equals(bossKeys[i], key, StringComparison.OrdinalIgnoreCase)) tier = Math.Max(tier, i + 1);
      }
      foreach (var item in items)
      {
        if (string.IsNullOrEmpty(item)) continue;
        known = true;
        for (var i = 0; i < bossItems.Count; i++)
          if (bossItems[i].Contains(item)) tier = Math.Max(tier, i + 1);
      }
      // Something was named but none of it fits a guardian: -1, the tier cannot be said. Nothing
      // named at all gives 0.
      return known && tier == 0 ? -1 : tier;
    }

    // How many guardians the weakest of them had beaten, the tier the raid was met at.
    internal static int PartyTier(IReadOnlyList<int> players)
    {
      // No players means the party tier cannot be said, which Steps turns into no boost.
      if (players.Count == 0) return -1;
      var keeping = int.MaxValue;
      foreach (var beaten in players) keeping = Math.Min(keeping, beaten);
      return keeping;
    }

    // Who an item goes to: the least given so far, then whoever fits the raid, then any. -1 when nobody waits.
    internal static int Choose(IReadOnlyList<string> names, IReadOnlyList<bool> fitting, IReadOnlyDictionary<string, int> given, string last, Func<int, int> random)
    {
      if (names.Count == 0) return -1;
      var waiting = new List<int>();
      for (var i = 0; i < names.Count; i++)
        if (names.Count == 1 || names[i] != last || AllLast(names, last)) waiting.Add(i);
      var least = int.MaxValue;
      foreach (var i in waiting) least = Math.Min(least, Given(given, names[i]));
      var soFar = waiting.FindAll(i => Given(given, names[i]) == least);
      var suited = soFar.FindAll(i => i < fitting.Count && fitting[i]);
      var pool = suited.Count > 0 ? suited : soFar;
      // The random result is clamped into the pool, so a source returning out of range still picks
      // a valid index.
      return pool[Math.Max(0, Math.Min(pool.Count - 1, random(pool.Count)))];
    }

    private static bool AllLast(IReadOnlyList<string> names, string last)
    {
      foreach (var name in names) if (name != last) return false;
      return true;
    }

    private static int Given(IReadOnlyDictionary<string, int> given, string name) => given.TryGetValue(name, out var count) ? count : 0;
  }
}
