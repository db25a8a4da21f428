using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The game-independent rules of the chest encounters: where the bubbles, the bosses and their packs stand, which
    /// encounter a chest belongs to, which drops a boss answers to, and how the elites are scaled.
    /// </summary>
    internal static class HoardBaneLoot
    {
        internal const float DefaultSize = 1.35f;
        internal const int FollowersAtStart = 4;
        internal const float ReinforceInterval = 30f;
        /// <summary>
        /// Reinforcement is meant to start when fewer than this many followers remain.
        /// </summary>
        internal const int ReinforceBelow = 2;

        /// <summary>
        /// Six rings with 24 points each gives 144 candidates, spaced 15 degrees apart on each
        /// ring.
        /// </summary>
        private const int FarRings = 6, FarPerRing = 24;

        private const float BubbleClearOfEdge = 2f, BossClearOfEdge = 6f;
        internal const float FollowerClearOfEdge = 6f, PackSpread = 0.65f;
        internal const string NoBoss = "None";
        // Each pack keeps a floor of its own on the health and damage multipliers.
        internal const float LeastHealth = 1.5f, LeastDamage = 1.2f;
        internal static readonly Vector3 DefaultTint = new(0f, 0.15f, -0.12f);

        private static readonly char[] Separators = { ',', ';' };

        /// <summary>The point on a set of rings around the centre that lies farthest from the nearest player.</summary>
        internal static Vector2 FarthestFrom(IReadOnlyList<Vector2> players, float reach)
        {
            var sought = Vector2.zero;
            var best = -1f;

            for (var ring = 1; ring <= FarRings; ring++)
            {
                // For example, reach 60 gives rings at 10, 20, 30, 40, 50 and 60.
                var distance = reach * ring / FarRings;

                for (var i = 0; i < FarPerRing; i++)
                {
                    var candidate = Around(i * 360f / FarPerRing, distance);

                    // With no players, nearest stays at float.MaxValue, so the first candidate
                    // wins: (reach / 6, 0).
                    var nearest = float.MaxValue;
                    foreach (var player in players) nearest = Mathf.Min(nearest, Vector2.Distance(candidate, player));

                    // A tie keeps the earlier candidate, so inner rings and smaller angles win on
                    // equal distance.
                    if (nearest <= best) continue;
                    best = nearest;
                    sought = candidate;
                }
            }

            return sought;
        }

        /// <summary>
        /// Which encounter a chest belongs to: by the encounter's own chest, else by the chest's place among the key
        /// items, else rolled.
        /// </summary>
        internal static int EncounterFor(string chest, IReadOnlyList<string> keyItems, Func<int, int> random)
        {
            if (!string.IsNullOrEmpty(chest))
            {
                for (var i = 0; i < Encounters.Length; i++)
                    if (string.Equals(Encounters[i].Chest, chest, StringComparison.OrdinalIgnoreCase)) return i;

                // A key item matches by its index wrapped over the encounters. With three
                // encounters, index 4 picks encounter 1.
                for (var i = 0; i < keyItems.Count; i++)
                    if (string.Equals(keyItems[i], chest, StringComparison.OrdinalIgnoreCase)) return i % Encounters.Length;
            }

            // The roll is clamped, so an out-of-range value from the random source still gives a
            // valid index.
            return Mathf.Clamp(random(Encounters.Length), 0, Encounters.Length - 1);
        }

        /// <summary>Where the shield bubbles go, evenly spread on a circle just inside the radius.</summary>
        internal static Vector2[] BubblePosts(float radius, float bubbleRadius, float angle, int count)
        {
            // For example, radius 30 and bubble radius 5 give a distance of 23. The result never
            // goes below zero, so the bubbles sit at the centre when the radius is too small.
            var stand = BubbleDistance(radius, bubbleRadius);
            var posts = new Vector2[Math.Max(0, count)];
            // When count is zero the loop never runs, so the division by posts.Length never
            // happens.
            for (var i = 0; i < posts.Length; i++) posts[i] = Around(angle + i * 360f / posts.Length, stand);
            return posts;
        }

        internal static float BubbleDistance(float radius, float bubbleRadius)
            => Mathf.Max(0f, radius - bubbleRadius - BubbleClearOfEdge);

        /// <summary>Where the boss stands: halfway between two bubbles, just inside the radius.</summary>
        internal static Vector2 BossPost(float radius, float angle, int bubbles)
        {
            // Half of one bubble step. With 3 bubbles this is angle + 60, halfway between the
            // bubbles at angle and angle + 120.
            var away = angle + 180f / Math.Max(1, bubbles);
            return Around(away, Mathf.Max(0f, radius - BossClearOfEdge));
        }

        /// <summary>The guards' posts, spread around in proportion to the bubble's radius.</summary>
        internal static Vector2[] PackPosts(float bubbleRadius, float angle, int count)
        {
            var posts = new Vector2[Math.Max(0, count)];
            // For example, a bubble radius of 10 puts the guards 6.5 from the centre, evenly
            // spaced by 360 / count degrees.
            for (var i = 0; i < posts.Length; i++) posts[i] = Around(angle + i * 360f / posts.Length, bubbleRadius * PackSpread);
            return posts;
        }

        private static Vector2 Around(float degrees, float distance)
        {
            var offset = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(offset) * distance, Mathf.Sin(offset) * distance);
        }

        /// <summary>Reads "boss:treasure" entries split by commas or semicolons; an entry that cannot be read goes to <paramref name="problems"/>.</summary>
        internal static List<Idol> ParseIdols(string text, List<string> problems = null)
        {
            var idols = new List<Idol>();
            if (string.IsNullOrEmpty(text)) return idols;

            // Empty pieces are dropped here, and pieces of only spaces are dropped after trimming.
            // Neither counts as a problem.
            foreach (var part in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = part.Trim();
                if (entry.Length == 0) continue;

                var colon = entry.IndexOf(':');
                var boss = colon < 0 ? string.Empty : entry.Substring(0, colon).Trim();
                var treasures = colon < 0 ? new List<RagnarokLoot.Treasure>() : RagnarokLoot.Parse(entry.Substring(colon + 1), null);

                // An entry without a colon, with an empty boss name, or with anything other than
                // exactly one treasure is reported and left out.
                if (boss.Length == 0 || treasures.Count != 1) problems?.Add(entry);
                else idols.Add(new Idol(boss, treasures[0]));
            }

            return idols;
        }

        /// <summary>
        /// Which of the configured drops apply. The strongest boss up to <paramref name="strongest"/> that has any offers
        /// first; if none has, the drops for no boss. <paramref name="bosses"/> runs weakest-first.
        /// </summary>
        internal static List<RagnarokLoot.Treasure> PickIdols(List<Idol> idols, IReadOnlyList<string> bosses, int strongest)
        {
            // Strongest is capped at the last boss. A negative strongest skips the loop and goes
            // straight to the NoBoss drops.
            for (var i = Math.Min(strongest, bosses.Count - 1); i >= 0; i--)
            {
                var mine = For(idols, bosses[i]);
                if (mine.Count > 0) return mine;
            }

            // If nothing is set for NoBoss either, the result is an empty list.
            return For(idols, NoBoss);
        }

        private static List<RagnarokLoot.Treasure> For(List<Idol> idols, string boss)
            => idols.FindAll(idol => string.Equals(idol.Boss, boss, StringComparison.OrdinalIgnoreCase)).ConvertAll(idol => idol.Treasure);

        /// <summary>Turns a roll in [0, 1] into an amount between the treasure's minimum and maximum.</summary>
        internal static int Amount(RagnarokLoot.Treasure treasure, float roll)
            => Math.Min(treasure.Max, treasure.Min + Mathf.FloorToInt(Mathf.Clamp01(roll) * (treasure.Max - treasure.Min + 1)));

        /// <summary>
        /// An elite's health multiplier, measured against its share of a boss's health split between the bosses, never
        /// below the floor.
        /// </summary>
        internal static float HealthMultiplier(float health, float taken, float bossHealth, float bossTaken, float share, int bosses)
        {
            // With no health on either side there is nothing to measure, so the floor is used.
            if (bossHealth <= 0f || health <= 0f) return LeastHealth;

            // For example, boss health 1000, share 0.6 and 3 bosses gives 200 each. A negative
            // share counts as zero, and zero bosses counts as one.
            var apiece = bossHealth * Math.Max(0f, share) / Math.Max(1, bosses);
            return Math.Max(LeastHealth, RagnarokPower.HealthMultiplier(health, taken, apiece, bossTaken));
        }

        internal static float DamageMultiplier(float damage, float bossDamage, float share)
        {
            // With no damage on either side, the damage floor is used.
            if (bossDamage <= 0f || damage <= 0f) return LeastDamage;
            return Math.Max(LeastDamage, RagnarokPower.DamageMultiplier(damage, bossDamage * Math.Max(0f, share)));
        }

        /// <summary>
        /// The order matters: the index here is the encounter number used by EncounterFor,
        /// including the key-item wrap-around.
        /// </summary>
        internal static readonly Encounter[] Encounters =
        {
            new("chest_hildir1", new[] { "Skeleton_Hildir_nochest" }, "Skeleton", new[]
            {
                new Elite("Troll", 3, "Brond, the Iron-Hide",
                    new[] { new Guard("Greydwarf_Elite", 2, 1), new Guard("Greydwarf_Shaman", 2, 1) },
                    size: DefaultSize, holds: "log"),
                new Elite("Abomination", 1, "Marrow-Root",
                    new[] { new Guard("Writhan", 2, 1), new Guard("BlobElite", 0, 1) }, size: DefaultSize),
                new Elite("Wraith", 1, "Vörða, the Grave-Wail", new[] { new Guard("Ghost", 0, 4) }, size: DefaultSize),
            }),
            new("chest_hildir2", new[] { "Fenring_Cultist_Hildir_nochest" }, "Ulv", new[]
            {
                new Elite("StoneGolem", 1, "Jötun-Crag", new[] { new Guard("Hatchling", 0, 3) }, size: DefaultSize),
                new Elite("Fenring", 2, "Sköll’s Kin, the Moon-Ripper", new[] { new Guard("Wolf", 2, 4) }, size: DefaultSize),
                new Elite("Fenring_Cultist", 1, "Moon-Chanter Hjördis", new[] { new Guard("Ulv", 1, 4) }, size: DefaultSize),
            }),
            new("chest_hildir3", new[] { "GoblinBruteBros_nochest", "GoblinShaman_Hildir_nochest" }, "Goblin", new[]
            {
                new Elite("GoblinBrute", 3, "Gorgar Earth-Splitter", new[] { new Guard("Goblin", 2, 4) }, size: DefaultSize),
                new Elite("Unbjorn", 1, "Krag, the Black-Spear", new[] { new Guard("BlobTar", 0, 2) }, size: DefaultSize),
                new Elite("Lox", 1, "Grymm-Tusk", new[] { new Guard("Deathsquito", 0, 3) },
                    new Vector3(0f, 0f, -0.1f), new Vector3(1f, 0.28f, 0.22f), DefaultSize),
            }),
        };

        /// <summary>A kind of follower that guards an elite: its prefab, its stars and how many of it.</summary>
        internal readonly struct Guard
        {
            public Guard(string prefab, int stars, int count, bool archers = false) { Prefab = prefab; Stars = stars; Count = count; Archers = archers; }
            internal string Prefab { get; }
            internal int Stars { get; }
            /// <summary>
            /// Level is one more than the stars, so 0 stars is level 1.
            /// </summary>
            internal int Level => Stars + 1;
            internal int Count { get; }
            internal bool Archers { get; }
        }

        internal readonly struct Elite
        {
            internal Elite(string prefab, int stars, string name, Guard[] guards,
                Vector3 tint = default, Vector3? color = null, float size = DefaultSize, string holds = null)
            {
                Prefab = prefab; Stars = stars; Name = name; Guards = guards;
                // No colour given keeps the creature's own colours.
                Tint = tint; Color = color ?? Vector3.one; Size = size; Holds = holds;
            }

            internal string Prefab { get; }
            internal int Stars { get; }
            /// <summary>
            /// Level is one more than the stars, matching Guard.Level.
            /// </summary>
            internal int Level => Stars + 1;
            internal string Name { get; }
            internal Guard[] Guards { get; }
            internal Vector3 Tint { get; }
            internal Vector3 Color { get; }
            internal float Size { get; }
            /// <summary>The item the boss holds, if any.</summary>
            internal string Holds { get; }
        }

        internal sealed class Encounter
        {
            public Encounter(string chest, string[] bosses, string follower, Elite[] elites)
            {
                Chest = chest; Bosses = bosses; Follower = follower; Elites = elites;
            }
            internal string Chest { get; }
            internal string[] Bosses { get; }
            internal string Follower { get; }
            internal Elite[] Elites { get; }
        }

        /// <summary>
        /// A drop configured for a boss. <paramref name="boss"/> is the boss's name as looked up when a drop is earned,
        /// or <see cref="NoBoss"/>.
        /// </summary>
        internal readonly struct Idol
        {
            public Idol(string boss, RagnarokLoot.Treasure treasure) { Boss = boss; Treasure = treasure; }
            internal string Boss { get; }
            internal RagnarokLoot.Treasure Treasure { get; }
        }
    }
}
