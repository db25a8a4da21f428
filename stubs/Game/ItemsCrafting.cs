// Stand-in for the game's recipes, crafting stations, drop tables and effect lists: plain data, weighted drop rolls and effect prefabs cloned at a position.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>
/// Only a few effect fields of the game's crafting station remain here, with none of its range,
/// level or use behaviour.
/// </summary>
public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
    public GameObject m_areaMarker;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        List<DropData> left = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && left.Count > 0; i++)
        {
            DropData picked = Pick(left);
            if (m_oneOfEach) left.Remove(picked);
            ItemDrop drop = picked.m_item ? picked.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = picked.m_item;
            item.m_stack = Mathf.Min(UnityEngine.Random.Range(picked.m_stackMin, picked.m_stackMax + 1),
                Mathf.Max(1, item.m_shared.m_maxStackSize));
            if (item.m_stack > 0) result.Add(item);
        }
        return result;
    }

    private static DropData Pick(List<DropData> from)
    {
        float total = 0f;
        foreach (DropData data in from) total += data.m_weight;
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (DropData data in from)
        {
            if (roll < data.m_weight) return data;
            roll -= data.m_weight;
        }
        return from[from.Count - 1];
    }

    [Serializable]
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (!data.m_enabled || !data.m_prefab) continue;
            if (variant >= 0 && data.m_variant >= 0 && data.m_variant != variant) continue;
            GameObject copy = UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot);
            if (data.m_scale)
                copy.transform.localScale = data.m_inheritParentScale && baseParent
                    ? baseParent.localScale * scale
                    : Vector3.one * scale;
            else if (data.m_inheritParentScale && baseParent)
                copy.transform.localScale = baseParent.localScale;
            if (data.m_attach && baseParent) copy.transform.SetParent(baseParent, true);
            made.Add(copy);
        }
        return made.ToArray();
    }

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentScale;
        public bool m_scale;
    }
}
