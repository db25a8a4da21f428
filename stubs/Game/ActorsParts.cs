// Stand-in for the game's character parts (Ragdoll, VisEquipment, LevelEffects, CharacterDrop): corpses, held items, level looks and death drops.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public ZNetView m_nview;

    protected Vector3 m_velocity;
    protected float m_hue;
    protected float m_saturation;
    protected float m_value;
    protected int m_level = 1;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
    }

    /// <summary>
    /// Setup only stores these values and the level, and nothing here ever removes the corpse,
    /// whereas the game's ragdoll destroys itself after a set time.
    /// </summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, int level)
    {
        m_velocity = velocity;
        m_hue = hue;
        m_saturation = saturation;
        m_value = value;
        m_level = level;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Transform m_rightHand;
    public Transform m_leftHand;
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;

    protected string m_rightItem = "";
    protected string m_leftItem = "";

    protected virtual void Awake()
    {
        m_isPlayer = GetComponent<Player>();
    }

    protected virtual void Update() => CustomUpdate();

    /// <summary>
    /// Only the right hand has a setter in this stub, so the left slot always stays empty, while
    /// the game's VisEquipment can also set the left item.
    /// </summary>
    public void SetRightItem(string name) => m_rightItem = name ?? "";

    public void CustomUpdate()
    {
        int rightHash = m_rightItem.Length == 0 ? 0 : m_rightItem.GetStableHashCode();
        if (rightHash != m_currentRightItemHash)
        {
            if (m_rightItemInstance) Destroy(m_rightItemInstance);
            m_rightItemInstance = SpawnItem(m_rightItem, m_rightHand);
            m_currentRightItemHash = rightHash;
        }
        int leftHash = m_leftItem.Length == 0 ? 0 : m_leftItem.GetStableHashCode();
        if (leftHash != m_currentLeftItemHash)
        {
            if (m_leftItemInstance) Destroy(m_leftItemInstance);
            m_leftItemInstance = SpawnItem(m_leftItem, m_leftHand);
            m_currentLeftItemHash = leftHash;
        }
    }

    private static GameObject SpawnItem(string name, Transform hand)
    {
        if (name.Length == 0 || !hand) return null;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab ? Instantiate(prefab, hand) : null;
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;

    protected virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1) return;
        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (setup.m_enableObject) setup.m_enableObject.SetActive(true);
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    protected bool m_dropsEnabled = true;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), m_character ? m_character.GetCenterPoint() : transform.position, 0.5f);
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    private static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                Instantiate(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            }
        }
    }
}
