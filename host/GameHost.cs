// The host example: does for the plug-in what BepInEx and the game do. BepInEx creates the
// plug-in when the game starts; the game then starts a world for a player who hosts it, runs
// the frames and destroys the plug-in on quit.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LanleRel.TempestRite;
using UnityEngine;

namespace TempestRite.Host
{
    public sealed class GameHost
    {
        public const float FrameSeconds = 1f / 60f;

        private readonly List<GameObject> _world = new List<GameObject>();
        private GameObject _pluginObject;
        // Prefabs hang under an inactive object, so they don't run themselves; their clones do.
        private GameObject _prefabs;

        public Plugin Plugin { get; private set; }
        public Player Player { get; private set; }

        /// <summary>Loads the plug-in as BepInEx does, then starts a world as a hosting player.</summary>
        public static GameHost Start(string configFolder, string worldName = "World")
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = Path.GetFullPath(configFolder);

            var host = new GameHost();
            host._pluginObject = new GameObject("BepInEx_Manager");
            host.Plugin = host._pluginObject.AddComponent<Plugin>();
            host.StartWorld(worldName);
            return host;
        }

        private void StartWorld(string worldName)
        {
            ZNet.SetServer(true, worldName);
            Add<ZNet>("_NetworkManager");
            Add<ZNetScene>("_ZNetScene");
            _prefabs = new GameObject("_Prefabs");
            _prefabs.SetActive(false);
            _world.Add(_prefabs);
            // The prefabs that the plug-in looks up by name.
            Prefab("guard_stone", typeof(PrivateArea));
            Prefab("piece_workbench", typeof(CraftingStation));
            Prefab("forge", typeof(CraftingStation));
            Prefab("fire_pit", typeof(Fireplace));
            Prefab("portal_wood", typeof(TeleportWorld));
            Prefab("vfx_HitSparks", typeof(ParticleSystem));
            Prefab("fx_GP_Activation", typeof(ParticleSystem));
            Prefab("sfx_secretfound", typeof(AudioSource), typeof(ZSFX));
            Add<ObjectDB>("_ObjectDB");
            Add<EnvMan>("_EnvMan");
            Add<Game>("_GameMain");
            Add<MessageHud>("MessageHud");
            Add<Chat>("Chat");
            Add<Hud>("Hud");
            Add<InventoryGui>("InventoryGui");
            Add<Minimap>("Minimap");
            Add<TextsDialog>("TextsDialog");

            var player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            Player = player.AddComponent<Player>();
            Player.m_localPlayer = Player;
            _world.Add(player);
        }

        /// <summary>Adds a prefab to ZNetScene, as the game's scene holds it.</summary>
        public GameObject Prefab(string name, params System.Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_prefabs.transform);
            foreach (var component in components) prefab.AddComponent(component);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        private void Add<T>(string name) where T : MonoBehaviour
        {
            var go = new GameObject(name);
            go.AddComponent<T>();
            _world.Add(go);
        }

        public void Run(int frames)
        {
            for (int i = 0; i < frames; i++) FrameLoop.Step(FrameSeconds);
        }

        /// <summary>Quits the world and destroys the plug-in, as quitting the game does.</summary>
        public void Stop()
        {
            for (int i = _world.Count - 1; i >= 0; i--) Object.DestroyImmediate(_world[i]);
            _world.Clear();
            Object.DestroyImmediate(_pluginObject);
        }
    }
}
