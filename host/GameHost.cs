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
        // The id and name of the hosting player's profile.
        public const long PlayerID = 1L;
        public const string PlayerName = "Host";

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
            ZInput.Initialize();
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
            // The pieces and bushes whose work the domain rites speed up or keep.
            Prefab("fermenter", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Fermenter));
            Prefab("wood_wall", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
            Prefab("RaspberryBush", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>().m_respawnTimeMinutes = 300f;
            // A beech: its sapling grows into the tree, which leaves its stump when felled.
            var beech = Prefab("Beech1", typeof(ZNetView), typeof(TreeBase));
            beech.GetComponent<TreeBase>().m_stubPrefab = Prefab("Beech_Stub", typeof(ZNetView), typeof(Destructible));
            Prefab("Beech_Sapling", typeof(ZNetView), typeof(Piece), typeof(Plant)).GetComponent<Plant>().m_grownPrefabs = new[] { beech };
            // The game's ObjectDB holds the Rested status effect that comfort gives, and the Wet and
            // Cold ones the weather gives.
            var rested = ScriptableObject.CreateInstance<SE_Rested>();
            rested.name = "Rested";
            var wet = ScriptableObject.CreateInstance<SE_Wet>();
            wet.name = "Wet";
            wet.m_ttl = 120f;
            var cold = ScriptableObject.CreateInstance<SE_Stats>();
            cold.name = "Cold";
            Add<ObjectDB>("_ObjectDB").m_StatusEffects.AddRange(new StatusEffect[] { rested, wet, cold });
            // The incinerator, the piece the plug-in's rites are performed at: its hatch holds what is
            // burnt, and what it can't turn into anything else burns to coal.
            var coal = Prefab("Coal", typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
            coal.m_itemData.m_shared.m_name = "$item_coal";
            coal.m_itemData.m_shared.m_maxStackSize = 50;
            ObjectDB.instance.m_items.Add(coal.gameObject);
            var incinerator = Prefab("incinerator", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Incinerator), typeof(Container));
            incinerator.GetComponent<Piece>().m_name = "$piece_incinerator";
            Container hatch = incinerator.GetComponent<Container>();
            hatch.m_name = "$piece_incinerator";
            hatch.m_width = 5;
            hatch.m_height = 3;
            var burner = incinerator.GetComponent<Incinerator>();
            burner.m_defaultResult = coal;
            // Its lightning: the strike its thunder brings down.
            burner.m_lightingAOEs = Prefab("lightningAOE", typeof(ZNetView), typeof(Aoe), typeof(TimedDestruction), typeof(Light));
            Environments(Add<EnvMan>("_EnvMan"));
            Add<Game>("_GameMain");
            Add<ZoneSystem>("_ZoneSystem");
            Add<RandEventSystem>("_RandEventSystem");
            Add<MessageHud>("MessageHud");
            Add<DamageText>("DamageText");
            Add<MaterialMan>("_MaterialMan");
            Add<Chat>("Chat");
            Add<Hud>("Hud");
            Add<EnemyHud>("EnemyHud");
            var inventoryGui = Add<InventoryGui>("InventoryGui");
            Add<Minimap>("Minimap");
            InventoryParts(inventoryGui, Add<TextsDialog>("TextsDialog"));
            Add<ParticleMist>("_ParticleMist");
            // The main camera, with its heat shimmer; it follows the local player.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>().m_heatDistortImageEffect = camera.AddComponent<Behaviour>();
            camera.AddComponent<ShieldDomeImageEffect>();
            _world.Add(camera);

            var player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            player.AddComponent<ZSyncTransform>();
            player.AddComponent<Rigidbody>();
            Player = player.AddComponent<Player>();
            Player.m_localPlayer = Player;
            // The game gives its player the id and name of the player's profile.
            Player.SetPlayerID(PlayerID, PlayerName);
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

        private T Add<T>(string name) where T : MonoBehaviour
        {
            var go = new GameObject(name);
            _world.Add(go);
            return go.AddComponent<T>();
        }

        // The game's environments (among them those the plug-in names) and the weather each biome
        // draws from; the Ashlands ones carry the ash particles.
        private static void Environments(EnvMan envMan)
        {
            var ash = new GameObject("Ashlands_ash");
            ash.transform.SetParent(envMan.transform);
            ash.SetActive(false);
            string[] wet = { "LightRain", "Rain", "ThunderStorm", "SwampRain", "Mistlands_rain", "Mistlands_thunder" };
            foreach (string name in new[] { "Clear", "LightRain", "Rain", "ThunderStorm", "Misty", "DeepForest Mist", "SwampRain",
                "Snow", "SnowStorm", "Eikthyr", "Mistlands_clear", "Mistlands_rain", "Mistlands_thunder", "Ashlands_ashrain",
                "Ashlands_ashrain_clear", "Ashlands_storm", "Ashlands_misty" })
                envMan.m_environments.Add(new EnvSetup
                {
                    m_name = name, m_default = name == "Clear", m_isWet = System.Array.IndexOf(wet, name) >= 0,
                    m_isFreezing = name.StartsWith("Snow"), m_isCold = name.StartsWith("Snow"),
                    m_isColdAtNight = name == "Clear",
                    m_psystems = name.StartsWith("Ashlands") ? new[] { ash } : null,
                });
            foreach ((Heightmap.Biome biome, string env) in new[] { (Heightmap.Biome.Meadows, "Clear"), (Heightmap.Biome.BlackForest, "DeepForest Mist"),
                (Heightmap.Biome.Swamp, "SwampRain"), (Heightmap.Biome.Mountain, "Snow"), (Heightmap.Biome.Plains, "Clear"),
                (Heightmap.Biome.Mistlands, "Mistlands_clear"), (Heightmap.Biome.AshLands, "Ashlands_ashrain"),
                (Heightmap.Biome.DeepNorth, "SnowStorm"), (Heightmap.Biome.Ocean, "Clear") })
                envMan.m_biomes.Add(new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome, m_environments = { new EnvEntry { m_environment = env } } });
        }

        // The inventory screen's parts the plug-in reaches, as the game's screen has them: the
        // container panel with its grid (each slot with its queued image and tooltip), the player's
        // grid, and the texts dialog (hidden until opened) with its topic and its text in a scroll view.
        private void InventoryParts(InventoryGui gui, TextsDialog texts)
        {
            var slot = Part(_prefabs.transform, "InventoryElement").gameObject;
            slot.AddComponent<InventoryElement>().m_queued = Part(slot.transform, "queued").gameObject.AddComponent<UnityEngine.UI.Image>();
            // The item tooltip box, with its content panel, and the crafting panel's requirement slots.
            var box = Part(_prefabs.transform, "InventoryTooltip");
            Part(box, "Bkg");
            slot.AddComponent<UITooltip>().m_tooltipPrefab = box.gameObject;
            var requirement = Part(gui.transform, "res");
            Part(requirement, "res_icon").gameObject.AddComponent<UnityEngine.UI.Image>();
            Part(requirement, "res_name").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            Part(requirement, "res_amount").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            gui.m_recipeRequirementList = new[] { requirement.gameObject };
            gui.m_container = Part(gui.transform, "Container");
            gui.m_containerGrid = Part(gui.m_container, "ContainerGrid").gameObject.AddComponent<InventoryGrid>();
            gui.m_containerGrid.m_elementPrefab = slot;
            gui.m_container.gameObject.SetActive(false);
            gui.m_playerGrid = Part(gui.transform, "PlayerGrid").gameObject.AddComponent<InventoryGrid>();
            gui.m_playerGrid.m_elementPrefab = slot;
            gui.m_textsDialog = texts;
            texts.m_textAreaTopic = Part(texts.transform, "Topic").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            var scroll = Part(texts.transform, "TextScroll").gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            scroll.content = Part(scroll.transform, "Content");
            texts.m_textArea = scroll.content.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            texts.gameObject.SetActive(false);
        }

        private static RectTransform Part(Transform parent, string name)
        {
            var part = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            part.SetParent(parent, false);
            return part;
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
