// Stand-in for the game's world classes (environment, zones, biomes, spawning, random events): plain state that lets the plug-in's code run and be observed.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives plug-in code a small, fixed world to run against: biomes follow from a point's distance to
/// the centre and its north-south position, while ground and sea are flat heights. The world
/// generator answers biome and height questions. The zone system turns its answers into ground
/// height and lava, the environment manager reads the biome at the camera or local player each
/// fixed update to pick weather, day time and wind, and the spawners and random event system use
/// the same biome test when placing creatures. The world generator instance is created when the
/// class is first used; the other static instances are set in Awake and cleared in OnDestroy, so
/// callers must check them before use.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(short x, short y)
    {
        this.x = x;
        this.y = y;
    }

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public enum GlobalKeys
{
    NoDeathPenalty,
    NoPortals,
    PlayerEvents
}

// The world is flat land at m_landHeight; the biome is read from rings around the centre, with the
// Ashlands far south and the Deep North far north.
public class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    public float m_landHeight = 32f;

    public static bool IsAshlands(float x, float z) => z < -6000f;

    public static bool IsDeepnorth(float x, float z) => z > 6000f;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>
    /// Biomes here are exact distance rings with no noise, so every border is a perfect circle or a
    /// straight north-south cut; the game's generator uses noise, so its biome borders are
    /// irregular.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        if (IsAshlands(wx, wz)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wz)) return Heightmap.Biome.DeepNorth;
        float distance = Mathf.Sqrt(wx * wx + wz * wz);
        if (distance < 1000f) return Heightmap.Biome.Meadows;
        if (distance < 2000f) return Heightmap.Biome.BlackForest;
        if (distance < 3000f) return Heightmap.Biome.Swamp;
        if (distance < 4000f) return Heightmap.Biome.Mountain;
        if (distance < 5000f) return Heightmap.Biome.Plains;
        if (distance < 6000f) return Heightmap.Biome.Mistlands;
        return Heightmap.Biome.Ocean;
    }

    /// <summary>
    /// Every point gets the same height here, whatever its position, whereas the game's world
    /// generator varies terrain height from place to place.
    /// </summary>
    public float GetHeight(float wx, float wz) => m_landHeight;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public GameObject m_zoneCtrlPrefab;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public float m_exteriorRadius = 20f;
        public float m_interiorRadius;

        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public Vector2s m_sector;
        public int m_index;

        public bool Equals(SectorIndex other) => m_sector == other.m_sector && m_index == other.m_index;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_sector, m_index);
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point)
    {
        float size = instance ? instance.m_zoneSize : 64f;
        return new Vector2s(Mathf.FloorToInt((point.x + size / 2f) / size), Mathf.FloorToInt((point.z + size / 2f) / size));
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    /// <summary>
    /// This always returns true here and gives the flat land height, whereas the game's version can
    /// return false where it finds no ground below the point.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return height <= p.y + heightMargin;
    }

    /// <summary>
    /// Here defaultTrue is ignored and every Ashlands point counts as lava, whereas the game treats
    /// only some parts of the Ashlands terrain as lava.
    /// </summary>
    public bool IsLava(Vector3 p, bool defaultTrue = false) =>
        WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.AshLands;
}

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_hasInterior;
    public float m_interiorRadius = 20f;
    public DungeonGenerator m_generator;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public float GetMaxRadius() => m_hasInterior ? Mathf.Max(m_exteriorRadius, m_interiorRadius) : m_exteriorRadius;

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false) =>
        Utils.DistanceXZ(transform.position, point) < GetMaxRadius() + radius;

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
        {
            if (location && location.IsInside(point, 0f)) return location;
        }
        return null;
    }
}

public class DungeonGenerator : MonoBehaviour { }

public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public Color m_ambColorNight;
    public Color m_ambColorDay;
    public Color m_fogColorNight;
    public Color m_fogColorMorning;
    public Color m_fogColorDay;
    public Color m_fogColorEvening;
    public Color m_fogColorSunNight;
    public Color m_fogColorSunMorning;
    public Color m_fogColorSunDay;
    public Color m_fogColorSunEvening;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityMorning = 0.01f;
    public float m_fogDensityDay = 0.01f;
    public float m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight;
    public Color m_sunColorMorning;
    public Color m_sunColorDay;
    public Color m_sunColorEvening;
    public float m_lightIntensityDay = 1f;
    public float m_windMin;
    public float m_windMax = 1f;
    public float m_ambientVol = 1f;
    public GameObject[] m_psystems;
    public Color[] m_auroraColors;
    public Texture m_auroraGradientTexture;
    public float m_auroraIntensityNight;
    public float m_auroraIntensityEvening;
    public float m_auroraIntensityMorning;
    public float m_auroraIntensityDay;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public class EnvMan : MonoBehaviour
{
    // What GetBiome answers: the biome where the camera (or the local player) stands.
    public readonly struct LocalBiome
    {
        public LocalBiome(Heightmap.Biome biome)
        {
            Biome = biome;
        }

        public Heightmap.Biome Biome { get; }
    }

    public static EnvMan instance;
    public static int s_globalWindForce = Shader.PropertyToID("_GlobalWindForce");
    public static bool s_isWet;
    public static bool s_isCold;
    public static bool s_isFreezing;
    public static bool s_canSleep;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public string m_debugEnv = "";
    public bool m_debugWind;
    public float m_edgeOfWorldWidth = 500f;
    public long m_environmentDuration = 600;
    public long m_dayLengthSec = 1200;
    public float m_sleepCooldownSeconds = 30f;
    public float m_windTransitionDuration = 5f;
    public float m_smoothDayFraction;
    public Vector4 m_wind = new Vector4(0f, 0f, 1f, 0f);
    public GameObject[] m_currentPSystems;

    private UnityEngine.Object m_clothWindZone;
    private EnvSetup m_currentEnv;
    private long m_environmentPeriod = -1;
    private Heightmap.Biome m_naturalBiome;
    private EnvSetup m_naturalEnv;
    private Vector3 m_windDir1 = new Vector3(0f, 0f, 1f);
    private float m_windIntensity1;
    private Vector3 m_windDir2 = new Vector3(0f, 0f, 1f);
    private float m_windIntensity2;
    private float m_windTransitionTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        double time = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

        // The shown sky eases towards the clock, the shorter way round midnight.
        float target = RescaleDayFraction(GetDayFraction(time));
        float gap = Mathf.Repeat(target - m_smoothDayFraction + 0.5f, 1f) - 0.5f;
        float step = dt * 0.05f;
        m_smoothDayFraction = Mathf.Abs(gap) <= step
            ? target
            : Mathf.Repeat(m_smoothDayFraction + Mathf.Sign(gap) * step, 1f);

        UpdateEnvironment(time);
        UpdateWindTransition(dt);
    }

    private float GetDayFraction(double time)
    {
        double length = Math.Max(1L, m_dayLengthSec);
        return (float)(time % length / length);
    }

    private void UpdateEnvironment(double time)
    {
        long period = (long)time / Math.Max(1L, m_environmentDuration);
        Heightmap.Biome biome = GetBiome().Biome;
        if (period != m_environmentPeriod || biome != m_naturalBiome || m_naturalEnv == null)
        {
            m_environmentPeriod = period;
            m_naturalBiome = biome;
            m_naturalEnv = NaturalEnvironment(period);
        }

        string forced = GetEnvironmentOverride();
        EnvSetup env = string.IsNullOrEmpty(forced) ? null : GetEnv(forced);
        if (env == null) env = m_naturalEnv;
        if (env != null) SetEnv(env);

        s_isWet = m_currentEnv != null && m_currentEnv.m_isWet;
        s_isFreezing = CalculateFreezing();
        s_isCold = CalculateCold();
        s_canSleep = CalculateCanSleep();
    }

    // The biome's own pick for the period: a weighted draw seeded by the period, with the
    // Ashlands and Deep North entries taking over in their regions.
    private EnvSetup NaturalEnvironment(long period)
    {
        List<EnvEntry> available = GetAvailableEnvironments(GetBiome());
        if (available == null || available.Count == 0)
        {
            foreach (EnvSetup env in m_environments)
            {
                if (env != null && env.m_default) return env;
            }
            return m_environments.Count > 0 ? m_environments[0] : null;
        }

        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState((int)period);
        EnvSetup pick = SelectWeightedEnvironment(available);
        UnityEngine.Random.state = state;

        Vector3 at = ReferencePosition();
        foreach (EnvEntry entry in available)
        {
            if (entry.m_ashlandsOverride && WorldGenerator.IsAshlands(at.x, at.z)) pick = entry.m_env;
            if (entry.m_deepnorthOverride && WorldGenerator.IsDeepnorth(at.x, at.z)) pick = entry.m_env;
        }
        return pick;
    }

    private static Vector3 ReferencePosition()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera) return camera.transform.position;
        return Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public string GetEnvironmentOverride() => string.IsNullOrEmpty(m_debugEnv) ? null : m_debugEnv;

    public EnvSetup GetEnv(string name)
    {
        foreach (EnvSetup env in m_environments)
        {
            if (env != null && env.m_name == name) return env;
        }
        return null;
    }

    public LocalBiome GetBiome()
    {
        Vector3 at = ReferencePosition();
        return new LocalBiome(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None);
    }

    public List<EnvEntry> GetAvailableEnvironments(LocalBiome biome)
    {
        foreach (BiomeEnvSetup setup in m_biomes)
        {
            if (setup == null || setup.m_biome != biome.Biome) continue;
            foreach (EnvEntry entry in setup.m_environments)
            {
                if (entry.m_env == null) entry.m_env = GetEnv(entry.m_environment);
            }
            return setup.m_environments;
        }
        return null;
    }

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments) total += Mathf.Max(0f, entry.m_weight);
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (EnvEntry entry in environments)
        {
            roll -= Mathf.Max(0f, entry.m_weight);
            if (roll <= 0f) return entry.m_env;
        }
        return environments.Count > 0 ? environments[environments.Count - 1].m_env : null;
    }

    public void SetEnv(EnvSetup env)
    {
        if (env == m_currentEnv) return;
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, false);
        m_currentEnv = env;
        m_currentPSystems = env.m_psystems;
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, true);
        if (!m_debugWind)
        {
            float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            SetTargetWind(new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)),
                UnityEngine.Random.Range(env.m_windMin, env.m_windMax));
        }
    }

    public void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject system in psystems)
        {
            if (system) system.SetActive(enabled);
        }
    }

    // The raw clock fraction with the night shortened: the clock's first and last fifth of the
    // day show as the sky's night quarters.
    public float RescaleDayFraction(float fraction)
    {
        if (fraction < 0.2f) return fraction / 0.2f * 0.25f;
        if (fraction <= 0.8f) return 0.25f + (fraction - 0.2f) / 0.6f * 0.5f;
        return 0.75f + (fraction - 0.8f) / 0.2f * 0.25f;
    }

    public static bool IsDay()
    {
        if (!instance) return true;
        float fraction = instance.m_smoothDayFraction;
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    public bool CalculateFreezing() =>
        m_currentEnv != null && (m_currentEnv.m_isFreezing || (m_currentEnv.m_isFreezingAtNight && !IsDay()));

    public bool CalculateCold() =>
        m_currentEnv != null && (m_currentEnv.m_isCold || (m_currentEnv.m_isColdAtNight && !IsDay()));

    public bool CalculateCanSleep()
    {
        float fraction = m_smoothDayFraction;
        bool evening = fraction >= 0.5f && fraction <= 0.75f;
        bool night = fraction <= 0.25f || fraction >= 0.75f;
        Player player = Player.m_localPlayer;
        double now = ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (evening || night) && (!player || now > player.m_wakeupTime + m_sleepCooldownSeconds);
    }

    public void SetTargetWind(Vector3 dir, float intensity)
    {
        m_windDir1 = GetWindDir();
        m_windIntensity1 = m_wind.w;
        m_windDir2 = dir;
        m_windIntensity2 = intensity;
        m_windTransitionTimer = 0f;
    }

    public void UpdateWindTransition(float dt)
    {
        m_windTransitionTimer += dt;
        float t = m_windTransitionDuration > 0f ? Mathf.Clamp01(m_windTransitionTimer / m_windTransitionDuration) : 1f;
        Vector3 dir = Vector3.Lerp(m_windDir1, m_windDir2, t);
        if (dir.sqrMagnitude < 0.0001f) dir = m_windDir2;
        dir.Normalize();
        float intensity = Mathf.Lerp(m_windIntensity1, m_windIntensity2, t);
        m_wind = new Vector4(dir.x, dir.y, dir.z, intensity);
    }

    public Vector3 GetWindDir() => new Vector3(m_wind.x, m_wind.y, m_wind.z);

    public float GetWindIntensity() => m_wind.w;

    public Vector3 GetWindForce() => GetWindDir() * m_wind.w;
}

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;

    public float m_demistRange = 8f;
    public int m_particles;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Mist hangs over the Mistlands; each update counts the drifting particles up to a cap.
    public void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (!camera) return;
        m_particles = IsInMist(camera.transform.position) ? Math.Min(m_particles + 1, 100) : 0;
    }

    public static bool IsInMist(Vector3 p) =>
        WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(p) == Heightmap.Biome.Mistlands && !IsMistBlocked(p);

    public static bool IsMistBlocked(Vector3 p)
    {
        float range = instance ? instance.m_demistRange : 8f;
        foreach (Demister demister in UnityEngine.Object.FindObjectsByType<Demister>(FindObjectsSortMode.None))
        {
            if (demister && demister.isActiveAndEnabled && Vector3.Distance(demister.transform.position, p) <= range) return true;
        }
        return false;
    }
}

public class Demister : MonoBehaviour { }

public class Fire : MonoBehaviour { }

public enum LiquidType
{
    Water,
    Tar,
    All
}

// Liquid level: the sea at the zone system's water level.
public class Floating : MonoBehaviour
{
    /// <summary>
    /// Here waveFactor and type are ignored and every point gets the one flat sea level, whereas
    /// the game adds wave height and tells water apart from tar.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        NoMonsters = 8
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 3f;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area && area.isActiveAndEnabled && (area.m_type & type) != 0
                && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius) return area;
        }
        return null;
    }
}

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public float m_eventRange = 60f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public string m_forceMusic = "";
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_altRequiredPlayerKeysAny = new List<string>();
    public List<string> m_altRequiredPlayerKeysAll = new List<string>();
    public List<ItemDrop> m_altRequiredKnownItems = new List<ItemDrop>();
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    public Vector3 m_pos;
    public float m_time;

    public RandomEvent Clone()
    {
        RandomEvent copy = (RandomEvent)MemberwiseClone();
        copy.m_spawn = new List<SpawnSystem.SpawnData>(m_spawn);
        return copy;
    }
}

public class RandEventSystem : MonoBehaviour
{
    public class PlayerEventData
    {
        public Vector3 position;
        public Heightmap.Biome baseBiome;
        public HashSet<string> keys = new HashSet<string>();
        public HashSet<string> possibleEvents = new HashSet<string>();
    }

    public static RandEventSystem instance;
    public static List<PlayerEventData> s_playerEventDatas = new List<PlayerEventData>();

    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The running event counts down and ends when its time is up.
    private void FixedUpdate()
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.fixedDeltaTime;
        if (m_randomEvent.m_time >= m_randomEvent.m_duration) ResetRandomEvent();
    }

    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev == null)
        {
            m_randomEvent = null;
            return;
        }
        m_randomEvent = ev.Clone();
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
    }

    public void ResetRandomEvent()
    {
        m_randomEvent = null;
    }

    public RandomEvent GetActiveEvent() => m_randomEvent;

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    public string GetMusicOverride() =>
        m_randomEvent != null && Player.m_localPlayer && IsInsideRandomEventArea(m_randomEvent, Player.m_localPlayer.transform.position)
            ? m_randomEvent.m_forceMusic
            : null;

    public bool IsInsideRandomEventArea(RandomEvent re, Vector3 position) =>
        position.y <= 3000f && Utils.DistanceXZ(position, re.m_pos) < re.m_eventRange;

    // One entry per player: where they stand, and the keys and items they know.
    public static void RefreshPlayerEventData()
    {
        s_playerEventDatas.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player) continue;
            PlayerEventData data = new PlayerEventData
            {
                position = player.transform.position,
                baseBiome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(player.transform.position) : Heightmap.Biome.None
            };
            if (instance)
            {
                foreach (RandomEvent ev in instance.m_events)
                {
                    if (ev != null && ev.m_enabled && (ev.m_biome & data.baseBiome) != 0) data.possibleEvents.Add(ev.m_name);
                }
            }
            s_playerEventDatas.Add(data);
        }
    }

    public bool HaveGlobalKeys(RandomEvent ev, List<PlayerEventData> players)
    {
        foreach (string key in ev.m_requiredGlobalKeys)
        {
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetGlobalKey(key)) return false;
        }
        return true;
    }

    public bool InValidBiome(RandomEvent ev, Vector3 point) =>
        WorldGenerator.instance != null && (ev.m_biome & WorldGenerator.instance.GetBiome(point)) != 0;
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 60f;
        public float m_spawnChance = 100f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
        public float m_levelUpMinCenterDistance;
        public float m_overrideLevelupChance = -1f;
        public bool m_inLava;
        public bool m_outsideLava = true;
        public bool m_canSpawnCloseToPlayer;
    }

    public static float s_levelUpChance = 10f;

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;

    private readonly Dictionary<SpawnData, DateTime> m_lastSpawns = new Dictionary<SpawnData, DateTime>();
    private readonly List<GameObject> m_spawned = new List<GameObject>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Runs the natural lists, then the spawners of the random event that covers this place.
    private void Update()
    {
        DateTime now = ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;
        foreach (SpawnSystemList list in m_spawnLists)
        {
            if (list) UpdateSpawnList(list.m_spawners, now, false);
        }
        RandEventSystem events = RandEventSystem.instance;
        RandomEvent current = events ? events.GetActiveEvent() : null;
        if (current != null && events.IsInsideRandomEventArea(current, transform.position))
        {
            UpdateSpawnList(current.m_spawn, now, true);
        }
    }

    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        List<Player> players = Player.GetAllPlayers();
        m_spawned.RemoveAll(spawned => !spawned);
        foreach (SpawnData spawn in spawners)
        {
            if (spawn == null || !spawn.m_enabled || !spawn.m_prefab) continue;
            if (m_lastSpawns.TryGetValue(spawn, out DateTime last) && (currentTime - last).TotalSeconds < spawn.m_spawnInterval) continue;
            m_lastSpawns[spawn] = currentTime;

            if (spawn.m_maxSpawned > 0 && CountSpawned(spawn.m_prefab) >= spawn.m_maxSpawned) continue;
            if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance) continue;
            if (!FindBaseSpawnPoint(spawn, players, out Vector3 center, out Player _)) continue;

            int count = UnityEngine.Random.Range(spawn.m_groupSizeMin, spawn.m_groupSizeMax + 1);
            for (int i = 0; i < count; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * spawn.m_groupRadius;
                Vector3 point = center + new Vector3(offset.x, 0f, offset.y);
                if (!IsSpawnPointGood(spawn, ref point)) continue;
                Spawn(spawn, point);
            }
        }
    }

    private int CountSpawned(GameObject prefab)
    {
        int count = 0;
        foreach (GameObject spawned in m_spawned)
        {
            if (spawned && spawned.name.StartsWith(prefab.name, StringComparison.Ordinal)) count++;
        }
        return count;
    }

    private void Spawn(SpawnData spawn, Vector3 point)
    {
        GameObject spawned = Instantiate(spawn.m_prefab, point, Quaternion.identity);
        m_spawned.Add(spawned);
        Character character = spawned.GetComponent<Character>();
        if (!character) return;
        int level = spawn.m_minLevel;
        float chance = GetLevelUpChance(point, spawn);
        while (level < spawn.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance) level++;
        if (level > 1) character.SetLevel(level);
    }

    // A point near a player, at the spawn distance, that the spawn data would take.
    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        if (allPlayers == null || allPlayers.Count == 0) return false;
        Player player = allPlayers[UnityEngine.Random.Range(0, allPlayers.Count)];
        if (!player) return false;
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
        float max = spawn.m_spawnRadiusMax > min ? spawn.m_spawnRadiusMax : min + 40f;
        for (int i = 0; i < 10; i++)
        {
            float angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float distance = UnityEngine.Random.Range(min, max);
            Vector3 point = player.transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
            if (!IsSpawnPointGood(spawn, ref point)) continue;
            spawnCenter = point;
            targetPlayer = player;
            return true;
        }
        return false;
    }

    // The point is moved to the ground; it must lie in the spawn's biome, on or off lava as the
    // spawn wants, and away from players unless the spawn may come close.
    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (ZoneSystem.instance) spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint);
        if (WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(spawnPoint) & spawn.m_biome) == 0) return false;
        bool lava = ZoneSystem.instance && ZoneSystem.instance.IsLava(spawnPoint);
        if (lava && !spawn.m_inLava) return false;
        if (!lava && !spawn.m_outsideLava) return false;
        float range = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
        return spawn.m_canSpawnCloseToPlayer || !Player.IsPlayerInRange(spawnPoint, range);
    }

    public static float GetLevelUpChance(Vector3 position, float levelUpChanceOverride) =>
        levelUpChanceOverride > 0f ? levelUpChanceOverride : s_levelUpChance;

    public static float GetLevelUpChance(Vector3 position, SpawnData creature) =>
        GetLevelUpChance(position, creature.m_overrideLevelupChance);
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public ZNetView m_nview;
    public float m_spawnTimer;

    private readonly List<GameObject> m_spawned = new List<GameObject>();

    // The spawner checks every two seconds.
    private const float UpdateInterval = 2f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSpawn), UpdateInterval, UpdateInterval);
    }

    // The owner counts time while a player is near and spawns one creature per interval.
    public void UpdateSpawn()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        m_spawnTimer += UpdateInterval;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        SpawnOne();
    }

    public bool SpawnOne()
    {
        m_spawned.RemoveAll(spawned => !spawned);
        int near = 0;
        foreach (GameObject spawned in m_spawned)
        {
            if (Vector3.Distance(spawned.transform.position, transform.position) <= m_nearRadius) near++;
        }
        if (near >= m_maxNear || m_spawned.Count >= m_maxTotal) return false;

        SpawnData data = SelectWeightedPrefab();
        if (data == null || !data.m_prefab) return false;
        Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        Vector3 point = transform.position + new Vector3(offset.x, 0f, offset.y);
        GameObject creature = Instantiate(data.m_prefab, point, Quaternion.identity);
        m_spawned.Add(creature);
        Character character = creature.GetComponent<Character>();
        if (character)
        {
            int level = data.m_minLevel;
            while (level < data.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= m_levelupChance) level++;
            if (level > 1) character.SetLevel(level);
        }
        return true;
    }

    private SpawnData SelectWeightedPrefab()
    {
        float total = 0f;
        foreach (SpawnData data in m_prefabs) total += data.m_weight;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (SpawnData data in m_prefabs)
        {
            roll -= data.m_weight;
            if (roll <= 0f) return data;
        }
        return m_prefabs.Count > 0 ? m_prefabs[m_prefabs.Count - 1] : null;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public static List<CreatureSpawner> m_creatureSpawners = new List<CreatureSpawner>();

    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_triggerDistance = 60f;
    public float m_respawnTimeMinuts = 20f;
    public ZNetView m_nview;

    private GameObject m_spawned;
    private float m_respawnTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_creatureSpawners.Add(this);
    }

    private void OnDestroy()
    {
        m_creatureSpawners.Remove(this);
    }

    private void Update()
    {
        UpdateSpawner();
    }

    // One creature at a time: a new one after the respawn time once the last is gone, while a
    // player is near.
    public void UpdateSpawner()
    {
        if (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        if (m_spawned) return;
        m_respawnTimer -= Time.deltaTime;
        if (m_respawnTimer > 0f || !m_creaturePrefab) return;
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        m_respawnTimer = m_respawnTimeMinuts * 60f;
        m_spawned = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        Character character = m_spawned.GetComponent<Character>();
        if (!character) return;
        int level = m_minLevel;
        while (level < m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= m_levelupChance) level++;
        if (level > 1) character.SetLevel(level);
    }
}
