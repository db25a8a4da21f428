// Stand-in for the game's items and inventories (ItemDrop with ItemData/SharedData, Inventory, InventoryElement, Fish, FishingFloat): plain item state and a grid that really adds and removes.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public ZNetView m_nview;

    private const float DespawnSeconds = 3600f;
    private const float DestructionCheckInterval = 10f;
    private float m_nextDestructionCheck;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null)
        {
            string prefabName = gameObject.name.Replace("(Clone)", "").Trim();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            m_itemData.m_dropPrefab = prefab ? prefab : gameObject;
        }
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register("RequestOwn", RPC_RequestOwn);
            ZDO zdo = m_nview.GetZDO();
            if (m_nview.IsOwner() && zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L && ZNet.instance)
                zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        }
        m_nextDestructionCheck = Time.time + DestructionCheckInterval;
    }

    public void Update()
    {
        if (Time.time < m_nextDestructionCheck) return;
        m_nextDestructionCheck = Time.time + DestructionCheckInterval;
        TimedDestruction();
    }

    public void TimedDestruction()
    {
        if (!m_autoDestroy || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        if (IsInsideBase() || InTar()) return;
        DateTime now = ZNet.instance.GetTime();
        long spawned = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, now.Ticks);
        if ((now - new DateTime(spawned)).TotalSeconds < DespawnSeconds) return;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public bool IsInsideBase() => EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.PlayerBase) != null;

    // The stand-in world has no tar pits.
    public bool InTar() => false;

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public string GetHoverText()
    {
        string text = GetHoverName();
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality + "]";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return text;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public bool IsPiece() => GetComponent<Piece>() != null;

    public bool CanPickup() => !m_nview || !m_nview.IsValid() || m_nview.IsOwner();

    public void RequestOwn()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RequestOwn");
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    // The item's own values travel in its ZDO, so whoever owns it next reads them back.
    private void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
    }

    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt("stack", m_itemData.m_stack);
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = zdo.GetInt("quality", m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt("variant", m_itemData.m_variant);
        m_itemData.m_worldLevel = zdo.GetInt("worldLevel", m_itemData.m_worldLevel);
        m_itemData.m_crafterID = zdo.GetLong("crafterID", m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString("crafterName", m_itemData.m_crafterName);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject made = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = made.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) =>
            other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality
            && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.TwoHandedWeapon
                || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow || type == ItemType.Torch;
        }

        public bool IsTwoHanded()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.TwoHandedWeapon || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow;
        }

        public bool HavePrimaryAttack() => IsWeapon() && m_shared.m_attack != null;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) =>
            m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public string GetTooltip(int stackOverride = -1) =>
            GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, true);

        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showDurability)
        {
            string text = item.m_shared.m_description;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (item.m_shared.m_maxStackSize > 1) text += "\n$item_stack: " + stack + "/" + item.m_shared.m_maxStackSize;
            text += "\n$item_quality: " + qualityLevel;
            if (item.m_shared.m_useDurability && showDurability)
                text += "\n$item_durability: " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability(qualityLevel));
            return text;
        }

        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Shoulder,
            Utility,
            Tool,
            AttachOnly,
            TwoHandedWeaponLeft,
            Trinket,
        }

        public enum AiTarget
        {
            Enemy,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public AiTarget m_aiTargetType;
            public float m_aiAttackInterval = 2f;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public EffectList m_triggerEffect = new EffectList();
        }
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    /// <summary>
    /// The name and background arguments are dropped here, so this stub's inventory keeps only its
    /// width and height, unlike the game's Inventory, which keeps both for its own name and grid
    /// background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public float GetTotalWeight()
    {
        float total = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight();
        return total;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
    }

    public bool HaveItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FreeRoomFor(item) >= stack;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !CanAddItem(drop.m_itemData, amount)) return false;
        int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(amount, max);
            item.m_durability = item.GetMaxDurability();
            amount -= item.m_stack;
            if (!AddItem(item)) return false;
        }
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
        {
            foreach (ItemDrop.ItemData held in m_inventory)
            {
                if (held.m_stack >= max || !Stacks(held, item)) continue;
                int moved = Mathf.Min(max - held.m_stack, item.m_stack);
                held.m_stack += moved;
                item.m_stack -= moved;
                if (item.m_stack == 0)
                {
                    Changed();
                    return true;
                }
            }
        }
        if (!FindEmptySlot(out Vector2i slot)) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool autoStack, bool worldLevelFromGame)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability();
        if (worldLevelFromGame) item.m_worldLevel = Game.m_worldLevel;
        bool inside = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height;
        if (inside && GetItemAt(position.x, position.y) == null && !autoStack)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item)) return false;
            int moved = Mathf.Min(amount, Mathf.Max(1, there.m_shared.m_maxStackSize) - there.m_stack);
            if (moved <= 0) return false;
            there.m_stack += moved;
            fromInventory.RemoveItem(item, moved);
            Changed();
            return true;
        }
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        copy.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(copy);
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
        for (int x = 0; x < m_width; x++)
        {
            if (GetItemAt(x, y) != null) continue;
            slot = new Vector2i(x, y);
            return true;
        }
        slot = new Vector2i(-1, -1);
        return false;
    }

    private int FreeRoomFor(ItemDrop.ItemData item)
    {
        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = (m_width * m_height - m_inventory.Count) * maxStack;
        if (maxStack > 1)
            foreach (ItemDrop.ItemData held in m_inventory)
                if (Stacks(held, item)) room += Mathf.Max(0, maxStack - held.m_stack);
        return room;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.IsSameType(b);
}

public class InventoryElement : MonoBehaviour
{
    public Image m_queued;
    public UITooltip m_tooltip;

    public Vector2i Position;
}

/// <summary>
/// An empty component here with no swimming, hooking or pickup behaviour, unlike the game's Fish.
/// </summary>
public class Fish : MonoBehaviour
{
}

/// <summary>
/// An empty component here that never floats, bobs or reports a catch, unlike the game's fishing
/// float.
/// </summary>
public class FishingFloat : MonoBehaviour
{
}
