// Stand-in for the game's global managers (Game, PlayerProfile, ObjectDB, FejdStartup, ZInput, Localization): plain state a run or a test can read.
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Each singleton sets itself in Awake and clears itself in OnDestroy only while it is still the
/// current instance. Everything else is state held in memory: saves are counted or kept in
/// dictionaries, and lookups scan lists by name or by stable hash.
/// </summary>
public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<string, float> m_enemyStats = new();
    }

    public static bool s_bypassCheatChecks;

    public string m_playerName = "";
    public PlayerStats m_playerStats = new();
    public int m_saves;
    private readonly Dictionary<long, byte[]> m_playerData = new();

    // Keeps the player's data as the profile's save would.
    public void SavePlayerData(Player player)
    {
        // Only the player's name goes into the stored bytes here, whereas the game's
        // SavePlayerData has the player write its whole state into the package.
        var pkg = new ZPackage();
        pkg.Write(player.GetPlayerName());
        m_playerName = player.GetPlayerName();
        m_playerData[player.GetPlayerID()] = pkg.GetArray();
    }

    /// <summary>
    /// This only counts the call in m_saves and always returns true. The game's PlayerProfile.Save
    /// writes the profile to storage.
    /// </summary>
    public bool Save()
    {
        m_saves++;
        return true;
    }
}

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    NoSaveNow = 1
}

public static class SaveSystem
{
    private static SaveSystemSessionFlags s_flags;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_flags & flag) != 0;
}

public class Game : MonoBehaviour
{
    public static Game instance;

    public static int m_worldLevel;
    public static float m_enemySpeedSize = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_durabilityRate = 1f;
    public static float m_carryWeightRate = 1f;

    public float m_worldLevelEnemyMoveSpeedMultiplier = 0.1f;
    public float m_worldLevelMineHPMultiplier = 0.1f;
    public int m_difficultyScaleMaxPlayers = 5;
    public float m_difficultyScaleRange = 200f;
    public int m_forcePlayers;

    private static bool s_paused;
    private PlayerProfile m_playerProfile = new();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public static bool IsPaused() => s_paused;

    public static void Pause() => s_paused = true;

    // The number of players within range of pos, at least 1 and at most m_difficultyScaleMaxPlayers.
    public int GetPlayerDifficulty(Vector3 pos)
    {
        if (m_forcePlayers > 0) return m_forcePlayers;
        int count = 0;
        foreach (Player player in Player.GetAllPlayers())
            if (player && Vector3.Distance(player.transform.position, pos) <= m_difficultyScaleRange)
                count++;
        return Mathf.Clamp(count, 1, Mathf.Max(1, m_difficultyScaleMaxPlayers));
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Takes over the other database's items, recipes and status effects.
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item && item.name == name) return item;
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
            if (item && item.name.GetStableHashCode() == hash) return item;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe && recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect && effect.name.GetStableHashCode() == nameHash) return effect;
        return null;
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    // The main menu as the game builds it; its failed-connection panel stays closed until a connection fails.
    public void Awake()
    {
        instance = this;
        if (m_connectionFailedPanel) return;
        m_connectionFailedPanel = new GameObject("ConnectionFailed");
        m_connectionFailedPanel.transform.SetParent(transform);
        m_connectionFailedPanel.SetActive(false);
        var error = new GameObject("Error");
        error.transform.SetParent(m_connectionFailedPanel.transform);
        m_connectionFailedError = error.AddComponent<TextMeshProUGUI>();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Opens the failed-connection panel with the reason the connection ended.
    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.m_connectionStatus : statusOverride;
        if (m_connectionFailedPanel) m_connectionFailedPanel.SetActive(true);
        if (m_connectionFailedError) m_connectionFailedError.text = status.ToString();
    }
}

public class ZInput
{
    [Flags]
    public enum InputSource
    {
        None = 0,
        KeyboardMouse = 2,
        Gamepad = 4
    }

    public class ButtonDef
    {
        public string m_name;
        public string m_defaultPath;
        public string m_altPath;
        public InputSource m_source;
        public bool m_repeat;
        public bool m_rebindable;
        private string m_path;

        public ButtonDef(string name, string path, string altPath, InputSource source, bool repeat, bool rebindable)
        {
            m_name = name;
            m_defaultPath = path ?? "";
            m_path = m_defaultPath;
            m_altPath = altPath;
            m_source = source;
            m_repeat = repeat;
            m_rebindable = rebindable;
        }

        public void Rebind(string path) => m_path = path ?? "";

        public string GetActionPath(bool useCurrent) => useCurrent ? m_path : m_defaultPath;

        internal void ResetBinding() => m_path = m_defaultPath;
    }

    public static ZInput instance;

    public Dictionary<string, ButtonDef> m_buttons = new();
    public readonly List<ButtonDef> m_subscribed = new();
    public readonly Dictionary<string, string> m_saved = new();

    public static void Initialize()
    {
        instance ??= new ZInput();
    }

    public void SubscribeButton(ButtonDef button)
    {
        if (!m_subscribed.Contains(button)) m_subscribed.Add(button);
    }

    // Keeps every button's current path, as the game saves the bindings.
    public void Save()
    {
        foreach (var button in m_buttons)
            m_saved[button.Key] = button.Value.GetActionPath(true);
    }

    public void Reset()
    {
        foreach (ButtonDef button in m_buttons.Values)
            button.ResetBinding();
    }

    public static string KeyCodeToPath(KeyCode key)
    {
        string name = key.ToString();
        if (key == KeyCode.None || name.StartsWith("Joystick", StringComparison.Ordinal))
            return "<Keyboard>/None";
        if (name.StartsWith("Mouse", StringComparison.Ordinal))
            return "<Mouse>/" + name;
        return "<Keyboard>/" + name;
    }

    public static string KeyCodeToDisplayName(KeyCode key) => key == KeyCode.None ? "" : key.ToString();

    public static string PathToDisplayName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        int slash = path.LastIndexOf('/');
        string name = slash >= 0 ? path.Substring(slash + 1) : path;
        return name == "None" ? "" : name;
    }
}

public class Localization
{
    public static Localization instance = new();

    public static event Action OnLanguageChange;

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new();

    public string GetSelectedLanguage() => m_language;

    // Replaces each $token that has a translation; tokens without one are left as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                result.Append(text[i++]);
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string token = text.Substring(i + 1, end - i - 1);
            result.Append(token.Length > 0 && m_translations.TryGetValue(token, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return result.ToString();
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static float DistanceSqr(Vector3 v0, Vector3 v1) => (v1 - v0).sqrMagnitude;

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);

    // The object's name without the "(Clone)" Instantiate adds, as prefabs are named.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    // Turns from current toward target by a step that grows from the last step by acceleration
    // and shrinks by deacceleration near the target, within [minDegreesDelta, maxDegreesDelta].
    public static Quaternion RotateTorwardsSmooth(Quaternion current, Quaternion target, Quaternion last,
        float maxDegreesDelta, float acceleration, float deacceleration, float minDegreesDelta = 0.0005f)
    {
        float lastStep = Quaternion.Angle(last, current);
        float left = Quaternion.Angle(current, target);
        float step = Mathf.Min(lastStep * (1f + acceleration) + minDegreesDelta, maxDegreesDelta);
        step = Mathf.Min(step, Mathf.Max(left * (1f - deacceleration), minDegreesDelta));
        return Quaternion.RotateTowards(current, target, step);
    }
}

namespace Service
{
    internal static class ServiceNamespace { }
}

namespace Splatform
{
    internal static class SplatformNamespace { }
}
