using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Treasure Hoard encounters: the elites and guards that come with each chest's bosses, where they stand, the idols
/// they drop and how much stronger they are made.
/// </summary>
internal static partial class HoardBaneLoot
{
    internal readonly struct Guard
    {
        public Guard(string prefab, int stars, int count, bool archers = false)
        {
            Prefab = prefab;
            Stars = stars;
            Count = count;
            Archers = archers;
        }

        internal string Prefab { get; }
        internal int Stars { get; }
        /// <summary>
        /// Stars count from zero, so a 2-star guard is level 3.
        /// </summary>
        internal int Level => Stars + 1;
        internal int Count { get; }
        internal bool Archers { get; }
    }

    internal readonly partial struct Elite
    {
        internal string Prefab { get; }
        internal int Stars { get; }
        internal int Level => Stars + 1;
        internal string Name { get; }
        internal Guard[] Guards { get; }
        internal Vector3 Tint { get; }
        internal Vector3 Color { get; }
        internal float Size { get; }
        internal string Holds { get; }
    }

    internal sealed class Encounter
    {
        public Encounter(string chest, string[] bosses, string follower, Elite[] elites, bool lastRides = false)
        {
            Chest = chest;
            Bosses = bosses;
            Follower = follower;
            Elites = elites;
            // Riding needs a second boss; then the last boss is left out of Leaders, so
            // chest_hildir3 is led by GoblinBruteBros_nochest alone.
            LastRides = lastRides && bosses.Length > 1;
            Leaders = lastRides && bosses.Length > 1
                ? new List<string>(bosses).GetRange(0, bosses.Length - 1).ToArray()
                : bosses;
        }

        internal string Chest { get; }
        internal string[] Bosses { get; }
        internal string Follower { get; }
        internal Elite[] Elites { get; }
        private bool LastRides { get; }
        internal bool Rides(int place) => LastRides && place == Bosses.Length - 1;
        /// <summary>The place of the riding boss that goes with the first one, or -1 when none rides.</summary>
        internal int RiderOf(int place) =>
            LastRides && place == 0 ? Bosses.Length - 1 : -1;
        internal string[] Leaders { get; }
    }

    internal readonly struct Idol
    {
        public Idol(string boss, RagnarokLoot.Treasure treasure)
        {
            Boss = boss;
            Treasure = treasure;
        }

        internal string Boss { get; }
        internal RagnarokLoot.Treasure Treasure { get; }
    }

    internal static readonly Vector3 DefaultTint = new(0f, 0.15f, -0.12f);
    internal const float DefaultSize = 1.35f;

    internal const int FollowersAtStart = 4;
    internal const float ReinforceInterval = 30f;
    internal const int ReinforceBelow = 2;
    private const int FarRings = 6;
    private const int FarPerRing = 24;
    private const float LairClearOfEdge = 2f;
    private const float BossClearOfEdge = 6f;
    internal const float FollowerClearOfEdge = 6f;
    internal const float PackSpread = 0.65f;

    /// <summary>
    /// Order matters: EncounterFor sends the key item at index i to encounter i modulo the count.
    /// </summary>
    internal static readonly Encounter[] Encounters =
    {
        new("chest_hildir1", new[] { "Skeleton_Hildir_nochest" },
            "Skeleton",
            new[]
            {
                new Elite("Troll", 3, "Brond, the Iron-Hide", new[]
                {
                    new Guard("Greydwarf_Elite", 2, 1),
                    new Guard("Greydwarf_Shaman", 2, 1),
                }, null, null, DefaultSize, "log"),
                new Elite("Abomination", 1, "Marrow-Root", new[]
                {
                    new Guard("Writhan", 2, 1),
                    new Guard("BlobElite", 0, 1),
                }),
                new Elite("Wraith", 1, "Vörða, the Grave-Wail", new[] { new Guard("Ghost", 0, 4) }),
            }),
        new("chest_hildir2", new[] { "Fenring_Cultist_Hildir_nochest" },
            "Ulv",
            new[]
            {
                new Elite("StoneGolem", 1, "Jötun-Crag", new[] { new Guard("Hatchling", 0, 3) }),
                new Elite("Fenring", 2, "Sköll’s Kin, the Moon-Ripper", new[] { new Guard("Wolf", 2, 4) }),
                new Elite("Fenring_Cultist", 1, "Moon-Chanter Hjördis", new[] { new Guard("Ulv", 1, 4) }),
            }),
        new("chest_hildir3", new[] { "GoblinBruteBros_nochest", "GoblinShaman_Hildir_nochest" },
            "Goblin",
            new[]
            {
                new Elite("GoblinBrute", 3, "Gorgar Earth-Splitter", new[] { new Guard("Goblin", 2, 4) }),
                new Elite("Unbjorn", 1, "Krag, the Black-Spear", new[] { new Guard("BlobTar", 0, 2) }),
                new Elite("Lox", 1, "Grymm-Tusk", new[] { new Guard("Deathsquito", 0, 3) },
                    new Vector3(0f, 0f, -0.1f), new Vector3(1f, 0.28f, 0.22f)),
            },
            lastRides: true),
    };

    /// <summary>
    /// The point on rings out to the reach that lies farthest from the nearest player.
    /// </summary>
    internal static Vector2 FarthestFrom(IReadOnlyList<Vector2> players, float reach)
    {
        var best = Vector2.zero;
        // Starting at -1 lets the first point win; with no players every point ties at
        // float.MaxValue and the first, (reach / 6, 0), is kept.
        var bestDistance = -1f;

        for (var ring = 1; ring <= FarRings; ++ring)
        {
            // Rings at sixths of the reach, 24 points each 15 degrees apart; reach 30 tries 5, 10,
            // up to 30, never the centre.
            var distance = reach * ring / FarRings;
            for (var step = 0; step < FarPerRing; ++step)
            {
                var point = Around(step * 360f / FarPerRing, distance);
                var nearest = float.MaxValue;
                foreach (var player in players)
                {
                    nearest = Mathf.Min(nearest, Vector2.Distance(point, player));
                }

                if (nearest > bestDistance)
                {
                    bestDistance = nearest;
                    best = point;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// The encounter of the given chest, else the one a key item of that name stands for, else a random one.
    /// </summary>
    internal static int EncounterFor(string chest, IReadOnlyList<string> keyItems, Func<int, int> random)
    {
        if (!string.IsNullOrEmpty(chest))
        {
            for (var i = 0; i < Encounters.Length; ++i)
            {
                // A chest name match wins over key items; both ignore case.
                if (string.Equals(Encounters[i].Chest, chest, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            for (var i = 0; i < keyItems.Count; ++i)
            {
                if (string.Equals(keyItems[i], chest, StringComparison.OrdinalIgnoreCase))
                {
                    // E.g. the fourth key item (index 3) maps to encounter 0 with three
                    // encounters.
                    return i % Encounters.Length;
                }
            }
        }

        // Clamped so whatever random returns stays a valid index.
        return Mathf.Clamp(random(Encounters.Length), 0, Encounters.Length - 1);
    }

    /// <summary>The lairs spread evenly around the arena, starting at the given angle.</summary>
    internal static Vector2[] LairPosts(float radius, float lairRadius, float angle, int count)
    {
        var distance = LairDistance(radius, lairRadius);
        // A count of zero or less yields no posts, so the angle step never divides by zero.
        var posts = new Vector2[Math.Max(0, count)];

        for (var i = 0; i < posts.Length; ++i)
        {
            posts[i] = Around(angle + i * 360f / posts.Length, distance);
        }

        return posts;
    }

    internal static float LairDistance(float radius, float lairRadius)
    {
        // Pulls the lair in so its pack ring stays LairClearOfEdge inside: radius 40, lair radius
        // 10 gives 40 - 6.5 - 2 = 31.5; never negative.
        return Mathf.Max(0f, radius - lairRadius * PackSpread - LairClearOfEdge);
    }

    /// <summary>The boss stands halfway between two lairs, clear of the edge.</summary>
    internal static Vector2 BossPost(float radius, float angle, int lairs)
    {
        // Half a lair step past the angle: four lairs from 0 put the boss at 45 degrees, and
        // radius 40 puts it 34 out; no lairs counts as one.
        return Around(angle + 180f / Math.Max(1, lairs), Mathf.Max(0f, radius - BossClearOfEdge));
    }

    /// <summary>The members of a pack spread evenly around the centre of their lair.</summary>
    internal static Vector2[] PackPosts(float lairRadius, float angle, int count)
    {
        var posts = new Vector2[Math.Max(0, count)];

        for (var i = 0; i < posts.Length; ++i)
        {
            // Offsets from the lair centre: lair radius 10 puts members 6.5 away.
            posts[i] = Around(angle + i * 360f / posts.Length, lairRadius * PackSpread);
        }

        return posts;
    }

    private static Vector2 Around(float degrees, float distance)
    {
        var radians = degrees * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radians) * distance, Mathf.Sin(radians) * distance);
    }

    private static readonly char[] Separators = { ',', ';' };

    /// <summary>"Boss:treasure" entries; what does not parse to exactly one treasure is left out.</summary>
    internal static List<Idol> ParseIdols(string text, List<string> problems = null)
    {
        var result = new List<Idol>();

        if (string.IsNullOrEmpty(text))
        {
            return result;
        }

        foreach (var entry in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = entry.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            var colon = trimmed.IndexOf(':');
            var boss = colon < 0 ? string.Empty : trimmed.Substring(0, colon).Trim();
            var treasures = colon < 0 ? new List<RagnarokLoot.Treasure>() : RagnarokLoot.Parse(trimmed.Substring(colon + 1));
            // An entry without a colon or boss name, or whose treasure part gives other than one
            // treasure, is reported and dropped.
            if (boss.Length == 0 || treasures.Count != 1)
            {
                problems?.Add(trimmed);
                continue;
            }

            result.Add(new Idol(boss, treasures[0]));
        }

        return result;
    }

    /// <summary>The boss of the idols that drop when no boss at or below the place has any.</summary>
    internal const string NoBoss = "None";

    /// <summary>
    /// The least the health and the damage of an elite are multiplied by.
    /// </summary>
    internal const float LeastHealth = 1.5f;
    internal const float LeastDamage = 1.2f;

    /// <summary>
    /// The idols of the strongest boss at or below the given place that has any, else those of <see cref="NoBoss"/>.
    /// </summary>
    internal static List<RagnarokLoot.Treasure> PickIdols(List<Idol> idols, IReadOnlyList<string> bosses, int strongest)
    {
        // Strongest is capped at the last boss; a negative one or an empty list goes straight to
        // NoBoss.
        for (var place = Math.Min(strongest, bosses.Count - 1); place >= 0; --place)
        {
            var idol = For(idols, bosses[place]);
            if (idol.Count > 0)
            {
                return idol;
            }
        }

        return For(idols, NoBoss);
    }

    /// <summary>
    /// Rolls idols from the strongest place down, two places at a time: each roll picks one of the two places, then
    /// one of its idols and its amount; amounts of the same item add up.
    /// </summary>
    internal static List<(string Item, int Amount)> RollIdols(List<Idol> idols, IReadOnlyList<string> bosses, int strongest,
        Func<float> random)
    {
        var result = new List<(string Item, int Amount)>();

        // Place -1 stands for NoBoss, since PickIdols falls to it from there. Each roll covers
        // place and place - 1: strongest 2 rolls between 2 and 1, then 0 and -1; strongest 1 rolls
        // 1 or 0, then -1 alone.
        for (var place = Math.Max(-1, Math.Min(strongest, bosses.Count - 1));
             place >= -1;
             place -= 2)
        {
            var count = place - 1 >= -1 ? 2 : 1;
            var boss = place - Pick(count, random());
            // Falls back to weaker bosses, then NoBoss, when the picked boss has no idols.
            var possible = PickIdols(idols, bosses, boss);
            if (possible.Count == 0)
            {
                continue;
            }

            var idol = possible[Pick(possible.Count, random())];
            var amount = Amount(idol, random());
            if (amount <= 0)
            {
                continue;
            }

            // Items merge by name, keeping the order of their first roll.
            var merged = result.FindIndex(r => r.Item == idol.Item);
            if (merged < 0)
            {
                result.Add((idol.Item, amount));
            }
            else
            {
                result[merged] = (idol.Item, result[merged].Amount + amount);
            }
        }

        return result;
    }

    private static int Pick(int count, float roll)
    {
        // A roll of exactly 1 would give count, so it is held to count - 1: with count 2, rolls
        // 0.5 and 1 both pick 1.
        return Math.Min(count - 1, Mathf.FloorToInt(Mathf.Clamp01(roll) * count));
    }

    private static List<RagnarokLoot.Treasure> For(List<Idol> idols, string boss)
    {
        return idols.FindAll(idol => string.Equals(idol.Boss, boss, StringComparison.OrdinalIgnoreCase))
            .ConvertAll(idol => idol.Treasure);
    }

    /// <summary>A roll between the treasure's minimum and maximum, both inclusive.</summary>
    internal static int Amount(RagnarokLoot.Treasure treasure, float roll)
    {
        // Min 2, Max 5: a roll of 0.99 gives 2 + 3 = 5, and a roll of 1 gives 6, held to 5.
        return Math.Min(treasure.Max, treasure.Min + Mathf.FloorToInt(Mathf.Clamp01(roll) * (treasure.Max - treasure.Min + 1)));
    }

    /// <summary>
    /// The health multiplier of an elite against its share of the bosses' health, never below
    /// <see cref="LeastHealth"/>.
    /// </summary>
    internal static float HealthMultiplier(float health, float taken, float bossHealth, float bossTaken, float share,
        int bosses)
    {
        // Without positive health on both sides there is nothing to scale against.
        if (bossHealth <= 0f || health <= 0f)
        {
            return LeastHealth;
        }

        // The bosses' health shared out: 6000 at share 0.5 over 2 bosses aims at 1500; a negative
        // share counts as 0, fewer than one boss as one.
        var target = bossHealth * Math.Max(0f, share) / Math.Max(1, bosses);
        return Math.Max(LeastHealth, RagnarokPower.HealthMultiplier(health, taken, target, bossTaken));
    }

    /// <summary>
    /// The damage multiplier of an elite against its share of the boss's damage, never below
    /// <see cref="LeastDamage"/>.
    /// </summary>
    internal static float DamageMultiplier(float damage, float bossDamage, float share)
    {
        if (bossDamage <= 0f || damage <= 0f)
        {
            return LeastDamage;
        }

        // E.g. boss damage 80 at share 0.5 aims the elite at 40.
        return Math.Max(LeastDamage, RagnarokPower.DamageMultiplier(damage, bossDamage * Math.Max(0f, share)));
    }
}
