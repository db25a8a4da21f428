using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace TempestRite.Tests
{
    /// <summary>
    /// The world a reckoning needs: a site away from the others with the player at its
    /// obliterator, the game's creatures, beds and raids, and the way back to the world as it was.
    /// </summary>
    internal static class ReckoningWorld
    {
        internal static readonly Vector3 Site = new Vector3(320f, 0f, 320f);

        private static readonly List<GameObject> Made = new List<GameObject>();
        private static readonly List<RandomEvent> Raids = new List<RandomEvent>();

        /// <summary>The player goes to the site, beside where the obliterator stands.</summary>
        internal static Player Arrive(Game game) => Place(game, Site + new Vector3(3f, 0f, 0f));

        /// <summary>The player stands at a place, their character's ZDO with them; being put there is no fall.</summary>
        internal static Player Place(Game game, Vector3 at)
        {
            Player player = game.Host.Player;
            player.transform.position = at;
            player.m_maxAirAltitude = at.y;
            player.m_nview.GetZDO().SetPosition(at);
            game.Host.Run(2);
            return player;
        }

        /// <summary>A creature of the game's standing at a place.</summary>
        internal static Character Creature(Game game, string name, Vector3 at) =>
            Keep(Object.Instantiate(Prefab(game, name), at, Quaternion.identity)).GetComponent<Character>();

        /// <summary>The prefab of a creature of the game's; a boss when it sets a key as it dies.</summary>
        internal static GameObject Prefab(Game game, string name, string defeatKey = "")
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab) return prefab;
            prefab = game.Host.Prefab(name, typeof(ZNetView), typeof(ZSyncTransform), typeof(Rigidbody), typeof(Character));
            Character shape = prefab.GetComponent<Character>();
            shape.m_name = "$enemy_" + name.ToLowerInvariant();
            shape.m_faction = defeatKey.Length > 0 ? Character.Faction.Boss : Character.Faction.ForestMonsters;
            shape.m_boss = defeatKey.Length > 0;
            shape.m_defeatSetGlobalKey = defeatKey;
            shape.m_health = shape.m_boss ? 1000f * (1 + System.Array.FindIndex(Roster, boss => boss.Prefab == name)) : 20f;
            return prefab;
        }

        /// <summary>The game's bosses in the Ragnarök Rite's order, each with the key its death sets.</summary>
        private static readonly (string Prefab, string Key)[] Roster =
        {
            ("Eikthyr", "defeated_eikthyr"), ("gd_king", "defeated_gdking"), ("Bonemass", "defeated_bonemass"),
        };

        /// <summary>The game's first bosses, each stronger than the last, the first so many of them slain in this world.</summary>
        internal static void Bosses(Game game, int slain)
        {
            for (int i = 0; i < Roster.Length; i++)
            {
                Prefab(game, Roster[i].Prefab, Roster[i].Key);
                if (i < slain) ZoneSystem.instance.SetGlobalKey(Roster[i].Key);
            }
        }

        /// <summary>A piece of gear of the game's, with the recipe that makes it from so many of each material.</summary>
        internal static void Gear(Game game, string name, params (string Material, int Amount)[] recipe)
        {
            if (ObjectDB.instance.m_recipes.Exists(made => made.name == "Recipe_" + name)) return;
            ItemDrop gear = RiteWorld.Item(game, name).GetComponent<ItemDrop>();
            gear.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            gear.m_itemData.m_shared.m_maxStackSize = 1;
            Recipe made = ScriptableObject.CreateInstance<Recipe>();
            made.name = "Recipe_" + name;
            made.m_item = gear;
            made.m_resources = recipe.Select(part => new Piece.Requirement { m_resItem = RiteWorld.Item(game, part.Material).GetComponent<ItemDrop>(), m_amount = part.Amount }).ToArray();
            ObjectDB.instance.m_recipes.Add(made);
        }

        /// <summary>The living bosses a reckoning raised.</summary>
        internal static List<Character> Risen() =>
            Character.GetAllCharacters().Where(character => character && !character.IsDead() && IncursionArena.IsRiteCreature(character)).ToList();

        /// <summary>A bed standing at a place.</summary>
        internal static Bed Bed(Game game, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("bed") ?? game.Host.Prefab("bed", typeof(ZNetView), typeof(Piece), typeof(Bed));
            return Keep(Object.Instantiate(prefab, at, Quaternion.identity)).GetComponent<Bed>();
        }

        /// <summary>
        /// A raid of the world's, of one creature, in a biome, asking the world to have slain a boss;
        /// its theme is among the game's music, and the zone at the site spawns its creatures.
        /// </summary>
        internal static RandomEvent Raid(Game game, string name, string creature, Heightmap.Biome biome, params string[] keys)
        {
            var raid = new RandomEvent
            {
                m_name = name, m_biome = biome, m_duration = 20f, m_forceMusic = "music_" + name,
                m_requiredGlobalKeys = keys.ToList(),
                m_spawn = { new SpawnSystem.SpawnData { m_name = creature, m_prefab = Prefab(game, creature), m_maxSpawned = 3, m_spawnInterval = 1f, m_canSpawnCloseToPlayer = true } },
            };
            RandEventSystem.instance.m_events.Add(raid);
            Raids.Add(raid);
            if (!MusicMan.instance) Keep(new GameObject("_Music")).AddComponent<MusicMan>();
            MusicMan.instance.m_music.Add(new MusicMan.NamedMusic { m_name = raid.m_forceMusic });
            if (!Object.FindFirstObjectByType<SpawnSystem>())
            {
                GameObject zone = Keep(new GameObject("_ZoneCtrl"));
                zone.transform.position = Site;
                zone.AddComponent<SpawnSystem>();
            }
            return raid;
        }

        /// <summary>The living creatures of a kind.</summary>
        internal static List<Character> Living(string name) =>
            Character.GetAllCharacters().Where(character => character && !character.IsDead() && character.name.StartsWith(name)).ToList();

        /// <summary>A creature slain by the player.</summary>
        internal static void Slay(Game game, Character creature)
        {
            var hit = new HitData { m_point = creature.transform.position };
            hit.m_damage.m_damage = creature.GetMaxHealth() * 10f;
            hit.SetAttacker(game.Host.Player);
            creature.Damage(hit);
        }

        internal static GameObject Keep(GameObject made)
        {
            Made.Add(made);
            return made;
        }

        /// <summary>Sanctuary performed at a place, as the player performs it with its key items.</summary>
        internal static void Sanctuary(Game game, Vector3 at) => RiteWorld.Perform(game, WeatherKind.Sanctuary, at);

        /// <summary>
        /// Back to the world as it was: the reckonings ended, the creatures, beds and raids gone, and
        /// the player back at the origin.
        /// </summary>
        internal static void Leave(Game game)
        {
            WeatherSync.RequestChange(new List<WeatherKind> { WeatherKind.Sanctuary }, Site);
            RiteWorld.EndAll(game);
            foreach (GameObject made in Made)
                if (made) ZNetScene.instance.Destroy(made);
            Made.Clear();
            foreach ((string _, string key) in Roster) ZoneSystem.instance.RemoveGlobalKey(key);
            foreach (RandomEvent raid in Raids) RandEventSystem.instance.m_events.Remove(raid);
            Raids.Clear();
            RandEventSystem.instance.ResetRandomEvent();
            Place(game, Vector3.zero);
        }
    }
}
