using System.Linq;
using UnityEngine;

namespace TempestRite.Tests
{
    /// <summary>
    /// Places in the world's biomes, the player taken there, and a zone's spawn system with its
    /// spawn list.
    /// </summary>
    internal static class WeatherWorld
    {
        internal static readonly Vector3 Meadows = new Vector3(3f, 0f, 3f);
        internal static readonly Vector3 Mountain = new Vector3(0f, 0f, 3500f);
        internal static readonly Vector3 Mistlands = new Vector3(0f, 0f, 5500f);
        internal static readonly Vector3 DeepNorth = new Vector3(0f, 0f, 6500f);
        internal static readonly Vector3 Ashlands = new Vector3(0f, 0f, -6500f);
        internal static readonly Vector3 Ocean = new Vector3(6500f, 0f, 0f);

        /// <summary>
        /// The player is teleported to a place, as through a portal, and the frames run until the
        /// camera and the environment have followed; answers where the player was.
        /// </summary>
        internal static Vector3 GoTo(Game game, Vector3 place)
        {
            Player player = game.Host.Player;
            Vector3 was = player.transform.position;
            player.TeleportTo(place, player.transform.rotation, true);
            for (int i = 0; i < 600 && player.IsTeleporting(); i++) game.Host.Run(1);
            game.Host.Run(3);
            return was;
        }

        /// <summary>The prefab of that name in ZNetScene, added with the component given if the scene has none.</summary>
        internal static GameObject Prefab(Game game, string name, System.Type component) =>
            ZNetScene.instance.GetPrefab(name) ?? game.Host.Prefab(name, component);

        /// <summary>A zone around the player, whose spawn system runs the spawn list given.</summary>
        internal static GameObject Zone(Game game, params SpawnSystem.SpawnData[] spawners)
        {
            var zone = new GameObject("ZoneCtrl");
            zone.transform.position = game.Host.Player.transform.position;
            var list = zone.AddComponent<SpawnSystemList>();
            list.m_spawners.AddRange(spawners);
            zone.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
            return zone;
        }

        /// <summary>The live copies of a prefab, as the spawn system names them.</summary>
        internal static GameObject[] Spawned(GameObject prefab) =>
            Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(go => go.name == prefab.name + "(Clone)").ToArray();
    }
}
