// Stand-in for the game's building pieces and stations (containers, wear, turrets, crafting stations, plants, rocks, portals...): plain state that lets the plug-in's code run and be observed.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public bool m_canBeRemoved = true;
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : 0L;

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public bool IsPriorityTarget() => m_primaryTarget;

    public bool IsRandomTarget() => m_randomTarget;
}

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public bool m_triggerPrivateArea = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    // The owner takes the hit through the piece's resistances.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || GetHealth() <= 0f) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier _);
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f || damage <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hitData);
        return true;
    }

    public bool Repair()
    {
        if (!m_nview || !m_nview.IsValid() || GetHealth() >= m_health) return false;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    // The piece goes, and gives its materials back unless drops are blocked.
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        Piece piece = GetComponent<Piece>();
        if (!blockDrop && piece)
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement.m_recover && requirement.m_resItem && requirement.m_amount > 0)
                {
                    ItemDrop.DropItem(requirement.m_resItem.m_itemData, requirement.m_amount, transform.position + Vector3.up, Quaternion.identity);
                }
            }
        }
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_nview;
    public Piece m_piece;

    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetBool("addedDefaultItems"))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set("addedDefaultItems", true);
        }
    }

    private void Update()
    {
        if (m_autoDestroyEmpty && !m_inUse && m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_inventory.NrOfItems() == 0)
        {
            if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            else UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
        {
            m_inventory.AddItem(item);
        }
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse) => m_inUse = inUse;

    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();

    // The owner's answer to an open request: a granted open shows the container to the local player.
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (!granted)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        m_inUse = true;
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
    }

    public string GetHoverText() => m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
}

/// <summary>
/// This class has no members here. The game's lever carries a use callback and hover text that
/// pieces such as the incinerator hook into.
/// </summary>
public class Switch : MonoBehaviour { }

public class Incinerator : MonoBehaviour
{
    public class IncineratorConversion
    {
        public class Requirement
        {
            public ItemDrop m_resItem;
            public int m_amount = 1;
        }

        public List<Requirement> m_requirements = new List<Requirement>();
        public ItemDrop m_result;
        public int m_resultAmount = 1;
    }

    public Container m_container;
    public ZNetView m_nview;
    public ItemDrop m_defaultResult;
    public int m_defaultCost = 1;
    public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
    public GameObject m_lightingAOEs;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_container) m_container = GetComponentInChildren<Container>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_RequestIncinerate", RPC_RequestIncinerate);
        m_nview.Register<int>("RPC_IncinerateRespons", RPC_IncinerateRespons);
    }

    // The lever: asks the owner to burn what is in the container.
    public bool OnIncinerate(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RequestIncinerate");
        return true;
    }

    // Answers 0 when the container is in use and 3 when it is empty; otherwise the burn starts and
    // answers when it is done.
    private void RPC_RequestIncinerate(long uid)
    {
        if (!m_nview.IsOwner()) return;
        if (m_container.IsInUse())
        {
            m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", 0);
            return;
        }
        if (m_container.GetInventory().NrOfItems() == 0)
        {
            m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", 3);
            return;
        }
        StartCoroutine(Incinerate(uid));
    }

    public void RPC_IncinerateRespons(long sender, int r)
    {
        if (!Player.m_localPlayer) return;
        string message = r switch
        {
            1 => "$piece_incinerator_success",
            2 => "$piece_incinerator_conversion",
            3 => "$piece_incinerator_empty",
            _ => "$msg_inuse"
        };
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }

    // First step waits a frame; the second burns the container: each conversion takes what it
    // needs and gives its result, and whatever is left burns to the default result. The puller is
    // then answered 2 when a conversion gave something, else 1.
    public IEnumerator Incinerate(long uid)
    {
        yield return null;

        Inventory inventory = m_container.GetInventory();
        Dictionary<string, int> counts = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            counts.TryGetValue(item.m_shared.m_name, out int count);
            counts[item.m_shared.m_name] = count + item.m_stack;
        }

        List<(ItemDrop Item, int Amount)> results = new List<(ItemDrop, int)>();
        bool converted = false;
        foreach (IncineratorConversion conversion in m_conversions)
        {
            if (!conversion.m_result || conversion.m_requirements.Count == 0) continue;
            int times = int.MaxValue;
            foreach (IncineratorConversion.Requirement requirement in conversion.m_requirements)
            {
                string name = requirement.m_resItem ? requirement.m_resItem.m_itemData.m_shared.m_name : "";
                counts.TryGetValue(name, out int have);
                times = Math.Min(times, have / Math.Max(1, requirement.m_amount));
            }
            if (times <= 0) continue;
            foreach (IncineratorConversion.Requirement requirement in conversion.m_requirements)
            {
                counts[requirement.m_resItem.m_itemData.m_shared.m_name] -= times * Math.Max(1, requirement.m_amount);
            }
            results.Add((conversion.m_result, times * conversion.m_resultAmount));
            converted = true;
        }

        int left = 0;
        foreach (int count in counts.Values) left += count;
        if (m_defaultResult && left >= m_defaultCost) results.Add((m_defaultResult, left / Math.Max(1, m_defaultCost)));

        inventory.RemoveAll();
        foreach ((ItemDrop item, int amount) in results)
        {
            if (amount > 0) inventory.AddItem(item.gameObject, amount);
        }
        m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", converted ? 2 : 1);
    }

    public string GetLeverHoverText() => "[<color=yellow><b>$KEY_Use</b></color>] $piece_pulllever";
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public string m_name = "Ward";
    public float m_radius = 32f;
    public EffectList m_flashEffect = new EffectList();
    public CircleProjector m_areaMarker;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    // Inside an enabled ward that this session does not own, access is refused.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area || !area.IsEnabled() || area.m_nview.IsOwner()) continue;
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (flash) area.m_flashEffect.Create(area.transform.position, Quaternion.identity);
            return false;
        }
        return true;
    }
}

public class Turret : MonoBehaviour
{
    public string m_name = "Turret";
    public GameObject m_turretBody;
    public GameObject m_turretNeck;
    public GameObject m_eye;
    public float m_turnRate = 45f;
    public float m_horizontalAngle = 50f;
    public float m_viewDistance = 30f;
    public float m_lookAcceleration = 1.2f;
    public float m_lookDeacceleration = 0.05f;
    public float m_lookMinDegreesDelta = 0.005f;
    public float m_attackCooldown = 1f;
    public int m_maxAmmo = 40;
    public bool m_targetEnemies = true;
    public float m_updateTargetIntervalNear = 1f;
    public float m_updateTargetIntervalFar = 10f;
    public float m_updateTargetTimer;
    public Character m_target;
    public ItemDrop.ItemData m_lastAmmo;
    public Quaternion m_lastRotation = Quaternion.identity;
    public Quaternion m_baseBodyRotation = Quaternion.identity;
    public Quaternion m_baseNeckRotation = Quaternion.identity;
    public float m_aimDiffToTarget = -1f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_turretBody) m_baseBodyRotation = m_turretBody.transform.localRotation;
        if (m_turretNeck) m_baseNeckRotation = m_turretNeck.transform.localRotation;
    }

    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateTarget(Time.fixedDeltaTime);
        UpdateTurretRotation();
        if (m_target && m_aimDiffToTarget > 0f && HasAmmo() && !IsCoolingDown()) ShootProjectile();
    }

    public int GetAmmo() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("ammo") : 0;

    public bool HasAmmo() => GetAmmo() > 0;

    public ItemDrop.ItemData GetAmmoItem()
    {
        string type = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("ammoType") : "";
        GameObject prefab = string.IsNullOrEmpty(type) || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(type);
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData : null;
    }

    public bool IsCoolingDown()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return false;
        return ZNet.instance.GetTimeSeconds() - m_nview.GetZDO().GetFloat("lastAttack") < m_attackCooldown;
    }

    // Looks again for the closest enemy when the timer runs out.
    public void UpdateTarget(float dt)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer > 0f) return;
        m_updateTargetTimer = m_target ? m_updateTargetIntervalNear : m_updateTargetIntervalFar;
        Vector3 eye = m_eye ? m_eye.transform.position : transform.position;
        m_target = m_targetEnemies
            ? BaseAI.FindClosestCreature(transform, eye, 0f, m_viewDistance, m_horizontalAngle * 2f, false, false, true)
            : null;
    }

    public void UpdateTurretRotation()
    {
        if (!m_target || !m_turretBody)
        {
            m_aimDiffToTarget = -1f;
            return;
        }
        Vector3 eye = m_eye ? m_eye.transform.position : transform.position;
        Vector3 direction = m_target.transform.position + Vector3.up - eye;
        if (direction.sqrMagnitude < 0.0001f) return;
        Quaternion wanted = Quaternion.LookRotation(direction.normalized);
        Transform body = m_turretBody.transform;
        m_lastRotation = body.rotation;
        body.rotation = Quaternion.RotateTowards(body.rotation, wanted, m_turnRate * Time.fixedDeltaTime);
        if (m_turretNeck) m_turretNeck.transform.rotation = m_baseNeckRotation * Quaternion.Euler(0f, body.rotation.eulerAngles.y, 0f);
        m_aimDiffToTarget = Quaternion.Angle(body.rotation, wanted) <= 4f ? 1f : -1f;
    }

    // One bolt of the loaded ammo leaves from the eye.
    public void ShootProjectile()
    {
        ItemDrop.ItemData ammo = GetAmmoItem();
        if (ammo == null || !HasAmmo()) return;
        m_lastAmmo = ammo;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("ammo", GetAmmo() - 1);
        zdo.Set("lastAttack", (float)(ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time));
        GameObject projectile = ammo.m_shared.m_attack.m_attackProjectile;
        if (projectile && m_eye) Instantiate(projectile, m_eye.transform.position, m_eye.transform.rotation);
    }

    public string GetHoverText() => m_name + " ( " + GetAmmo() + " / " + m_maxAmmo + " )";
}

public class Fermenter : MonoBehaviour
{
    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public bool m_exposed;
    public bool m_hasRoof = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Seconds since the content went in, or -1 with nothing in.
    public double GetFermentationTime()
    {
        if (!m_nview || !m_nview.IsValid() || !ZNet.instance) return -1.0;
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    public Status GetStatus()
    {
        if (!m_nview || !m_nview.IsValid() || string.IsNullOrEmpty(m_nview.GetZDO().GetString("Content"))) return Status.Empty;
        if (m_exposed) return Status.Exposed;
        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    public string GetHoverText() => m_name + " ( $piece_fermenter_" + GetStatus().ToString().ToLowerInvariant() + " )";

    // An empty fermenter takes one of the item from the user and starts fermenting it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (GetStatus() != Status.Empty || item?.m_dropPrefab == null || !ZNet.instance) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.GetZDO().Set("Content", item.m_dropPrefab.name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        return true;
    }
}

public class CookingStation : MonoBehaviour
{
    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = Array.Empty<Transform>();
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_requireFire = true;
    public bool m_useFuel;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateCooking();
    }

    // Each cooking slot counts time while the station is lit or fuelled; an item turns into its
    // result at the cook time and burns at twice that.
    private void UpdateCooking()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        bool lit = (m_requireFire && IsFireLit()) || (m_useFuel && GetFuel() > 0f);
        if (!lit) return;
        float dt = Time.deltaTime;
        if (m_useFuel) m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        for (int slot = 0; slot < m_slots.Length; slot++)
        {
            GetSlot(slot, out string itemName, out float cookedTime, out Status status, out bool everBurned);
            if (string.IsNullOrEmpty(itemName) || status == Status.Burnt) continue;
            ItemConversion conversion = GetItemConversion(itemName);
            cookedTime += dt;
            if (conversion == null)
            {
                SetSlot(slot, itemName, cookedTime, status, everBurned, 0L);
            }
            else if (status == Status.Done && cookedTime > conversion.m_cookTime * 2f)
            {
                SetSlot(slot, m_overCookedItem ? m_overCookedItem.name : itemName, cookedTime, Status.Burnt, true, 0L);
            }
            else if (status == Status.NotDone && cookedTime > conversion.m_cookTime && conversion.m_to)
            {
                SetSlot(slot, conversion.m_to.name, cookedTime, Status.Done, everBurned, 0L);
            }
            else
            {
                SetSlot(slot, itemName, cookedTime, status, everBurned, 0L);
            }
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool everBurned)
    {
        ZDO zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        itemName = zdo != null ? zdo.GetString("slot" + slot) : "";
        cookedTime = zdo != null ? zdo.GetFloat("slot" + slot) : 0f;
        status = zdo != null ? (Status)zdo.GetInt("slotstatus" + slot) : Status.NotDone;
        everBurned = zdo != null && zdo.GetBool("slotburned" + slot);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool everBurned, long cookStart = 0L)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, (int)status);
        zdo.Set("slotburned" + slot, everBurned);
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if ((conversion.m_from && conversion.m_from.name == itemName) || (conversion.m_to && conversion.m_to.name == itemName)) return conversion;
        }
        return null;
    }

    // Lit when a burning fire stands within two metres.
    public bool IsFireLit()
    {
        foreach (Fireplace fire in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
        {
            if (fire && fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= 2f) return true;
        }
        return false;
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f;

    private string HoverText() => m_name + (m_requireFire && !IsFireLit() ? " ( $piece_cooking_fire_needed )" : "");

    private string OnHoverFuelSwitch() => m_name + " ( $piece_fuel " + Mathf.CeilToInt(GetFuel()) + " / " + m_maxFuel + " )";

    public string GetHoverText() => HoverText();
}

/// <summary>
/// This class has no members here. The game's windmill turns with the wind and gives the power a
/// smelter reads.
/// </summary>
public class Windmill : MonoBehaviour { }

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 3;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_requiresRoof;
    public bool m_haveRoof = true;
    public bool m_blockedSmoke;
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateSmelter(Time.deltaTime);
    }

    // Time adds up while there is ore, fuel and (where needed) a roof; each full product time
    // takes one ore and its fuel and drops the result.
    private void UpdateSmelter(float dt)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetQueueSize() == 0 || (m_requiresRoof && !m_haveRoof) || m_blockedSmoke) return;
        if (m_maxFuel > 0 && GetFuel() < m_fuelPerProduct) return;
        ZDO zdo = m_nview.GetZDO();
        float time = zdo.GetFloat(ZDOVars.s_accTime) + dt;
        while (time >= m_secPerProduct && GetQueueSize() > 0 && (m_maxFuel == 0 || GetFuel() >= m_fuelPerProduct))
        {
            time -= m_secPerProduct;
            string ore = zdo.GetString("item0");
            RemoveOneOre();
            if (m_maxFuel > 0) zdo.Set("fuel", GetFuel() - m_fuelPerProduct);
            foreach (ItemConversion conversion in m_conversion)
            {
                if (conversion.m_from && conversion.m_to && conversion.m_from.name == ore)
                {
                    ItemDrop.DropItem(conversion.m_to.m_itemData, 1, transform.position + Vector3.up, Quaternion.identity);
                    break;
                }
            }
        }
        zdo.Set(ZDOVars.s_accTime, time);
    }

    private void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int queued = GetQueueSize();
        for (int i = 1; i < queued; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set("queued", queued - 1);
    }

    public int GetQueueSize() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt("queued") : 0;

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f;

    private string OnHoverAddOre() => m_name + " ( " + GetQueueSize() + " / " + m_maxOre + " )";

    private string OnHoverAddFuel() => m_name + " ( $piece_fuel " + Mathf.CeilToInt(GetFuel()) + " / " + m_maxFuel + " )";
}

public class ResourceRoot : MonoBehaviour
{
    public string m_name = "Root";
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 1f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float level = GetLevel();
        if (level < m_maxLevel) m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Min(m_maxLevel, level + m_regenPerSec * Time.deltaTime));
    }

    public float GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel) : m_maxLevel;

    public bool CanDrain(float amount) => GetLevel() >= amount;

    public bool Drain(float amount)
    {
        if (!CanDrain(amount)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() - amount);
        return true;
    }

    public string GetHoverText() => m_name + " ( " + Mathf.FloorToInt(GetLevel()) + " / " + Mathf.FloorToInt(m_maxLevel) + " )";
}

public class SapCollector : MonoBehaviour
{
    public string m_name = "Sap extractor";
    public float m_secPerUnit = 60f;
    public int m_maxLevel = 10;
    public ResourceRoot m_root;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Time adds up while the root can give; each full unit time drains the root by one.
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (GetLevel() >= m_maxLevel || !m_root || !m_root.CanDrain(1f)) return;
        ZDO zdo = m_nview.GetZDO();
        float product = zdo.GetFloat(ZDOVars.s_product) + Time.deltaTime;
        if (product >= m_secPerUnit && m_root.Drain(1f))
        {
            product -= m_secPerUnit;
            zdo.Set(ZDOVars.s_level, GetLevel() + 1);
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;

    public string GetHoverText() => m_name + " ( " + GetLevel() + " / " + m_maxLevel + " )";
}

public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 20f;
    public GameObject[] m_grownPrefabs = Array.Empty<GameObject>();
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public Status m_status;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_plantTime) == 0L) zdo.Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        if (zdo.GetInt(ZDOVars.s_seed) == 0) zdo.Set(ZDOVars.s_seed, UnityEngine.Random.Range(1, int.MaxValue));
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        m_status = WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(transform.position) & m_biome) == 0
            ? Status.WrongBiome
            : Status.Healthy;
        if (m_status == Status.Healthy && TimeSincePlanted() >= GetGrowTime()) Grow();
    }

    private double TimeSincePlanted() =>
        (ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks))).TotalSeconds;

    // Between the shortest and longest grow time, fixed by the plant's seed.
    public float GetGrowTime()
    {
        int seed = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_seed) : 0;
        return Mathf.Lerp(m_growTime, m_growTimeMax, (seed & 0xffff) / 65535f);
    }

    private void Grow()
    {
        if (m_grownPrefabs.Length > 0)
        {
            GameObject grown = m_grownPrefabs[m_nview.GetZDO().GetInt(ZDOVars.s_seed) % m_grownPrefabs.Length];
            if (grown) Instantiate(grown, transform.position, transform.rotation);
        }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => m_name + " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )";
}

public class Pickable : MonoBehaviour
{
    public string m_name = "Pickable";
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public float m_maxLevelBonusChance;
    public bool m_picked;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    }

    // Grows back once the respawn time has passed since it was picked.
    private void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        DateTime picked = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime));
        if ((ZNet.instance.GetTime() - picked).TotalMinutes >= m_respawnTimeMinutes) SetPicked(false);
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance) zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }

    // Drops the item (a level higher on the bonus chance) and marks the pickable as picked.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) return false;
        SetPicked(true);
        ItemDrop drop = m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (drop)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = m_itemPrefab;
            if (UnityEngine.Random.value < m_maxLevelBonusChance) item.m_quality += 1;
            ItemDrop.DropItem(item, m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        return true;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => m_picked ? "" : m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
}

public class MineRock : MonoBehaviour
{
    public string m_name = "Rock";
    public float m_health = 2f;
    public int m_minToolTier;
    public Collider[] m_hitAreas = Array.Empty<Collider>();
    public DropTable m_dropItems = new DropTable();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_health;

    public void Damage(HitData hit)
    {
        int index = hit.m_hitCollider ? Array.IndexOf(m_hitAreas, hit.m_hitCollider) : 0;
        RPC_Hit(0L, hit, Math.Max(0, index));
    }

    // Each area keeps its own health; a broken area drops its items and the rock goes once all
    // are broken.
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length || !hit.CheckToolTier(m_minToolTier)) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("Health" + hitAreaIndex, m_health);
        if (health <= 0f) return;
        // A rock takes a pickaxe's damage besides the rest.
        health -= hit.GetTotalDamage() + hit.m_damage.m_pickaxe;
        zdo.Set("Health" + hitAreaIndex, health);
        if (health > 0f) return;
        if (m_hitAreas[hitAreaIndex]) m_hitAreas[hitAreaIndex].gameObject.SetActive(false);
        foreach (ItemDrop.ItemData item in m_dropItems.GetDropListItems())
        {
            ItemDrop.DropItem(item, item.m_stack, hit.m_point, Quaternion.identity);
        }
        for (int i = 0; i < m_hitAreas.Length; i++)
        {
            if (zdo.GetFloat("Health" + i, m_health) > 0f) return;
        }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "Rock";
    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        }
        LoadHealth();
    }

    // Reads each area's health from the ZDO.
    public void LoadHealth()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = zdo.GetFloat("health" + i, m_health);
        }
    }

    public void Damage(HitData hit)
    {
        int index = 0;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            if (hit.m_hitCollider && m_hitAreas[i].m_collider == hit.m_hitCollider) index = i;
        }
        RPC_Damage(0L, hit, index);
    }

    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count || !hit.CheckToolTier(m_minToolTier)) return;
        LoadHealth();
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return;
        // A rock takes a pickaxe's damage besides the rest.
        area.m_health -= hit.GetTotalDamage() + hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set("health" + hitAreaIndex, area.m_health);
        if (area.m_health > 0f) return;
        if (area.m_collider) area.m_collider.gameObject.SetActive(false);
        foreach (ItemDrop.ItemData item in m_dropItems.GetDropListItems())
        {
            ItemDrop.DropItem(item, item.m_stack, hit.m_point, Quaternion.identity);
        }
        foreach (HitArea other in m_hitAreas)
        {
            if (other.m_health > 0f) return;
        }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier)) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        Vector3 at = transform.position;
        m_destroyedEffect.Create(at, transform.rotation);
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, at, transform.rotation);
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    // A felled tree leaves its stub and log behind.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier)) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        if (m_stubPrefab) Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || !hit.CheckToolTier(m_minToolTier)) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return;
        health -= hit.GetTotalDamage();
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        foreach (ItemDrop.ItemData item in m_dropWhenDestroyed.GetDropListItems())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position, Quaternion.identity);
        }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class WispSpawner : MonoBehaviour
{
    public enum Status
    {
        NoSpace,
        TooManyWisps,
        Daytime,
        Ok
    }

    public static List<WispSpawner> s_spawners = new List<WispSpawner>();

    public string m_name = "Wisp spawner";
    public float m_spawnInterval = 5f;
    public float m_spawnChance = 100f;
    public int m_maxSpawned = 3;
    public float m_maxSpawnedArea = 10f;
    public bool m_onlySpawnAtNight = true;
    public Transform m_spawnPoint;
    public GameObject m_wispPrefab;
    public ZNetView m_nview;

    private float m_lastSpawn;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_spawnPoint) m_spawnPoint = transform;
        s_spawners.Add(this);
    }

    private void OnDestroy()
    {
        s_spawners.Remove(this);
    }

    private void Update()
    {
        TrySpawn();
    }

    public void TrySpawn()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (Time.time - m_lastSpawn < m_spawnInterval) return;
        m_lastSpawn = Time.time;
        if (GetStatus() != Status.Ok || !m_wispPrefab || UnityEngine.Random.Range(0f, 100f) > m_spawnChance) return;
        Instantiate(m_wispPrefab, m_spawnPoint.position, Quaternion.identity);
    }

    public Status GetStatus()
    {
        if (m_onlySpawnAtNight && EnvMan.IsDay()) return Status.Daytime;
        if (LuredWisp.GetWispsInArea(m_spawnPoint ? m_spawnPoint.position : transform.position, m_maxSpawnedArea) >= m_maxSpawned) return Status.TooManyWisps;
        return Status.Ok;
    }

    // The closest spawner in range that may still spawn.
    public static WispSpawner GetBestSpawner(Vector3 p, float maxRange)
    {
        WispSpawner best = null;
        float bestDistance = float.MaxValue;
        foreach (WispSpawner spawner in s_spawners)
        {
            if (!spawner || !spawner.m_spawnPoint) continue;
            float distance = Vector3.Distance(spawner.m_spawnPoint.position, p);
            if (distance > maxRange || distance >= bestDistance) continue;
            Status status = spawner.GetStatus();
            if (status == Status.NoSpace || status == Status.TooManyWisps) continue;
            best = spawner;
            bestDistance = distance;
        }
        return best;
    }

    public string GetHoverText() => m_name + " ( $piece_wisplure_" + GetStatus().ToString().ToLowerInvariant() + " )";
}

public class LuredWisp : MonoBehaviour
{
    public static List<LuredWisp> m_wisps = new List<LuredWisp>();

    public float m_maxLureDistance = 20f;
    public float m_speed = 5f;
    public WispSpawner m_target;

    private void Awake()
    {
        m_wisps.Add(this);
    }

    private void OnDestroy()
    {
        m_wisps.Remove(this);
    }

    private void Update()
    {
        UpdateTarget();
        if (m_target && m_target.m_spawnPoint)
        {
            transform.position = Vector3.MoveTowards(transform.position, m_target.m_spawnPoint.position, m_speed * Time.deltaTime);
        }
    }

    public void UpdateTarget()
    {
        m_target = WispSpawner.GetBestSpawner(transform.position, m_maxLureDistance);
    }

    public static int GetWispsInArea(Vector3 p, float r)
    {
        int count = 0;
        foreach (LuredWisp wisp in m_wisps)
        {
            if (wisp && Vector3.Distance(wisp.transform.position, p) < r) count++;
        }
        return count;
    }
}

public class OfferingBowl : MonoBehaviour
{
    public string m_name = "Altar";
    public GameObject m_bossPrefab;
    public float m_spawnBossDelay = 5f;
    public float m_spawnBossMaxDistance = 40f;
    public Humanoid m_interactUser;

    private Vector3 m_bossSpawnPoint;
    private float m_spawnTimer = -1f;

    private void Update()
    {
        if (m_spawnTimer < 0f) return;
        m_spawnTimer -= Time.deltaTime;
        if (m_spawnTimer < 0f) DelayedSpawnBoss();
    }

    // The boss is summoned at the point after the delay.
    public void InitiateSpawnBoss(Vector3 point, bool removeItemsFromInventory)
    {
        m_bossSpawnPoint = point;
        m_spawnTimer = m_spawnBossDelay;
    }

    public void DelayedSpawnBoss()
    {
        m_spawnTimer = -1f;
        if (m_bossPrefab) Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity);
    }
}

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public Container m_container;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    private void Update()
    {
        UpdateDespawn();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("ownerName", ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    public bool IsOwner() => m_nview && m_nview.IsValid() && m_nview.IsOwner();

    // Takes everything into the character's inventory.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_container) return false;
        Inventory grave = m_container.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(grave.GetAllItems()))
        {
            if (character.GetInventory().AddItem(item)) grave.RemoveItem(item);
        }
        if (grave.NrOfItems() == 0) OnTakeAllSuccess();
        return true;
    }

    private void OnTakeAllSuccess()
    {
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$piece_tombstone_recovered");
    }

    // An empty grave goes away.
    private void UpdateDespawn()
    {
        if (!IsOwner() || !m_container || m_container.IsInUse() || m_container.GetInventory().NrOfItems() > 0) return;
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public string GetHoverText()
    {
        string owner = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName") : "";
        return owner + "\n" + m_text;
    }
}

public class TeleportWorld : MonoBehaviour
{
    public EffectList m_connected = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Moves the player to the linked portal.
    public void Teleport(Player player)
    {
        if (!m_nview || !m_nview.IsValid() || !player) return;
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        player.transform.position = target.GetPosition() + Vector3.up;
    }
}

/// <summary>
/// This class has no members here. The game's version moves a player between an entrance and its
/// linked exit.
/// </summary>
public class Teleport : MonoBehaviour { }

public class Bed : MonoBehaviour
{
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Claims the bed for the session that uses it.
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !m_nview || !m_nview.IsValid()) return false;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_owner, ZDOMan.GetSessionID());
        return true;
    }
}

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_currentShips = new List<Ship>();

    public List<Player> m_players = new List<Player>();

    private bool m_windControl = false;

    private void Awake()
    {
        s_currentShips.Add(this);
    }

    private void OnDestroy()
    {
        s_currentShips.Remove(this);
    }

    public static Ship GetLocalShip()
    {
        foreach (Ship ship in s_currentShips)
        {
            if (ship && Player.m_localPlayer && ship.m_players.Contains(Player.m_localPlayer)) return ship;
        }
        return null;
    }

    public bool IsWindControllActive() => m_windControl;
}

/// <summary>
/// This class has no members here. The game's cart can be attached to a player and pulled.
/// </summary>
public class Vagon : MonoBehaviour { }

/// <summary>
/// This class has no members here. The game's trader holds the items it sells and answers a
/// player's use.
/// </summary>
public class Trader : MonoBehaviour { }

public class ShieldGenerator : MonoBehaviour
{
    public float m_maxShieldRadius = 30f;
}

public class ShieldDomeImageEffect : MonoBehaviour
{
    public struct ShieldData
    {
        public Vector3 m_position;
        public float m_radius;
        public float m_fuel;
        public float m_lastHitTime;
    }

    public float m_drawDistance = 100f;

    // The domes drawn, by the shield each belongs to.
    public readonly Dictionary<ShieldGenerator, ShieldData> m_shields = new Dictionary<ShieldGenerator, ShieldData>();

    public void SetShieldData(ShieldGenerator shield, Vector3 position, float radius, float fuel, float lastHitTime)
    {
        m_shields[shield] = new ShieldData { m_position = position, m_radius = radius, m_fuel = fuel, m_lastHitTime = lastHitTime };
    }

    public void RemoveShield(ShieldGenerator shield)
    {
        m_shields.Remove(shield);
    }
}

public class LineConnect : MonoBehaviour
{
    public string m_linePeerID = "peer";
    public LineRenderer m_lineRenderer;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (!m_lineRenderer) m_lineRenderer = GetComponent<LineRenderer>();
    }

    // Draws the line from here to the peer object, or hides it when there is none.
    public void LateUpdate()
    {
        if (!m_lineRenderer) return;
        GameObject peer = m_nview && m_nview.IsValid() && ZNetScene.instance
            ? ZNetScene.instance.FindInstance(m_nview.GetZDO().GetZDOID(m_linePeerID))
            : null;
        m_lineRenderer.enabled = peer;
        if (!peer) return;
        m_lineRenderer.positionCount = 2;
        m_lineRenderer.SetPosition(0, transform.position);
        m_lineRenderer.SetPosition(1, peer.transform.position);
    }
}

public class StaticTarget : MonoBehaviour
{
    public Vector3 GetCenter()
    {
        Collider collider = GetComponentInChildren<Collider>();
        return collider ? collider.bounds.center : transform.position;
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public float m_speed = 0.1f;
    public float m_turns = 1f;
    public bool m_sliceLines;
    public GameObject m_prefab;
    public int m_mask;

    private readonly List<GameObject> m_segments = new List<GameObject>();
    private float m_angle;

    // The segments are spread over the turns of the circle and turn at the speed.
    private void Update()
    {
        if (!m_prefab) return;
        while (m_segments.Count < m_nrOfSegments) m_segments.Add(Instantiate(m_prefab, transform));
        while (m_segments.Count > m_nrOfSegments)
        {
            UnityEngine.Object.Destroy(m_segments[m_segments.Count - 1]);
            m_segments.RemoveAt(m_segments.Count - 1);
        }
        m_angle += m_speed * Time.deltaTime;
        for (int i = 0; i < m_segments.Count; i++)
        {
            float angle = m_angle + i * Mathf.PI * 2f * m_turns / Mathf.Max(1, m_segments.Count);
            m_segments[i].transform.position = transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * m_radius;
        }
    }
}

public class LightLod : MonoBehaviour
{
    public float m_baseRange = 10f;

    /// <summary>
    /// The range is always set to the base range here. The game's LightLod changes the light with
    /// its distance from the camera.
    /// </summary>
    private void Update()
    {
        Light light = GetComponent<Light>();
        if (light) light.range = m_baseRange;
    }
}

public class LightFlicker : MonoBehaviour
{
    public float m_baseIntensity = 1f;
    public float m_flickerIntensity = 0.1f;

    private void Update()
    {
        Light light = GetComponent<Light>();
        if (light) light.intensity = m_baseIntensity * (1f + UnityEngine.Random.Range(-m_flickerIntensity, m_flickerIntensity));
    }
}

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_canTurnOff;
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetBool("fuelSet"))
        {
            m_nview.GetZDO().Set("fuel", m_startFuel);
            m_nview.GetZDO().Set("fuelSet", true);
        }
    }

    // The owner burns the fuel down over time.
    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel > 0f && m_secPerFuel > 0f) m_nview.GetZDO().Set("fuel", Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f;

    public bool IsBurning() => GetFuel() > 0f && (!m_canTurnOff || m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true));

    public string GetHoverText() => m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + " / " + Mathf.CeilToInt(m_maxFuel) + " )";
}

public class HoverText : MonoBehaviour
{
    public string m_text = "";

    public string GetHoverText() => m_text;
}
