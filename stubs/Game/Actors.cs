// Stand-in for the game's characters (Character, Humanoid, Player, ZSyncAnimation, IDoodadController): health, level, faction, death, and the player's own state.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IDoodadController
{
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Boss,
        PlayerSpawned,
        TrainingDummy
    }

    private static readonly List<Character> s_characters = new List<Character>();
    public static readonly int s_encumbered = ZSyncAnimation.GetHash("encumbered");

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_lavaHeatLevel;
    public float m_heatLevelFirstDamageThreshold = 0.7f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public GameObject m_visual;
    public BaseAI m_baseAI;
    public ZSyncAnimation m_zanim;
    public bool m_tamed;

    internal float m_noiseRange;
    protected float m_heatTimer;

    protected SEMan m_seman;
    protected bool m_dead;
    protected int m_level = 1;
    protected float m_maxHealth;
    protected float m_currentHealth;
    protected Vector3 m_moveDir;
    protected Vector3 m_currentVel;
    protected Vector3 m_pushForce;
    protected float m_swimDepth;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (!m_zanim) m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        m_maxHealth = GetMaxHealthBase() * m_level;
        m_currentHealth = m_maxHealth;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_noiseRange = Mathf.Max(0f, m_noiseRange - dt * 5f);
        UpdateMotion(dt);
        UpdateHeatDamage(dt);
        UpdateHeatEffects(dt);
        m_seman.Update(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual Faction GetFaction() => m_faction;
    public virtual string GetHoverName() => m_name;
    public virtual string GetHoverText() => GetHoverName();

    public bool IsTamed()
    {
        ZDO zdo = m_nview && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, m_level);
        SetMaxHealth(GetMaxHealthBase() * m_level);
        SetHealth(GetMaxHealth());
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects) effects.SetupLevelVisualization(m_level);
    }

    public virtual float GetMaxHealthBase() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) => m_maxHealth = health;
    // The health lives in the character's ZDO, as the game keeps it.
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_maxHealth) : m_currentHealth;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, m_maxHealth);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
    }

    /// <summary>
    /// The showText flag is ignored in this stub. The game uses it to show the healed amount as
    /// floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);

    public virtual bool IsDead() => m_dead;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public float GetHeight() => 1.8f * transform.localScale.y;
    public float GetRadius() => 0.5f * transform.localScale.x;
    public Vector3 GetVelocity() => m_currentVel;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void StopMoving() => m_moveDir = Vector3.zero;

    public virtual bool IsEncumbered() => false;
    public virtual bool InAttack() => false;
    public bool IsSwimming() => m_swimDepth > 0f;
    /// <summary>
    /// Always false in this stub. In the game, a character that flies reports true here.
    /// </summary>
    public bool IsFlying() => false;
    public virtual bool IsAttached() => false;
    public bool InInterior() => InInterior(transform.position);
    public static bool InInterior(Transform me) => InInterior(me.position);
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    /// <summary>
    /// Always true in this stub, whereas the game tracks real ground contact. Because of that,
    /// UpdateGroundContact checks for a fall on every frame, and fall damage lands as soon as the
    /// player is more than 4 m below their recorded highest point.
    /// </summary>
    public virtual bool IsOnGround() => true;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public void AddNoise(float range)
    {
        m_noiseRange = Mathf.Max(m_noiseRange, range);
    }

    // Walks along the move direction, and slides with what is left of a push.
    public virtual void UpdateMotion(float dt)
    {
        // This stub moves the transform itself each physics step and never touches the Rigidbody.
        // The game moves characters through their Rigidbody.
        m_currentVel = m_moveDir * m_speed;
        transform.position += (m_currentVel + m_pushForce) * dt;
        m_pushForce *= Mathf.Max(0f, 1f - 5f * dt);
    }

    // A hit's push sets the character sliding along the hit's direction.
    public void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce <= 0f) return;
        m_pushForce += hit.m_dir * (hit.m_pushForce / 50f);
    }

    public void UpdateHeatDamage(float dt)
    {
        if (m_lavaHeatLevel < m_heatLevelFirstDamageThreshold)
        {
            m_heatTimer = 0f;
            return;
        }
        m_heatTimer += dt;
        if (m_heatTimer < 1f) return;
        m_heatTimer = 0f;
        HitData hit = new HitData();
        hit.m_damage.m_fire = GetMaxHealth() * 0.1f * m_lavaHeatLevel;
        hit.m_hitType = HitData.HitType.LavaDamage;
        hit.m_point = transform.position;
        Damage(hit);
    }

    public void UpdateHeatEffects(float dt)
    {
        if (m_lavaHeatLevel > 0f) m_lavaHeatLevel = Mathf.Max(0f, m_lavaHeatLevel - dt * 0.1f);
        // The local player's camera shimmers while the lava's heat is on them.
        if (this == Player.m_localPlayer && GameCamera.instance && GameCamera.instance.m_heatDistortImageEffect)
            GameCamera.instance.m_heatDistortImageEffect.enabled = m_lavaHeatLevel > 0f;
    }

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        Character attacker = hit.GetAttacker();
        if (m_baseAI) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        ApplyDamage(hit, true, true, mod);
        ApplyPushback(hit);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (triggerEffects && damage > 0f) m_hitEffects.Create(hit.m_point, Quaternion.identity);
        SetHealth(GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        foreach (GameObject spawned in m_deathEffects.Create(transform.position, transform.rotation))
        {
            Ragdoll ragdoll = spawned ? spawned.GetComponent<Ragdoll>() : null;
            if (ragdoll) ragdoll.Setup(m_currentVel, 0f, 0f, 0f, m_level);
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (!IsPlayer()) RemoveObject(gameObject);
    }

    internal static void RemoveObject(GameObject go)
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(go);
        else Destroy(go);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = Array.Empty<GameObject>();
    }

    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public int m_seed;
    public bool m_blocking;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public Attack m_currentAttack;

    public Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item);

    // What is held shows in the hand.
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        // In this stub every item goes to the right hand, whatever its type. The game picks the
        // slot (weapon hand, shield hand, armour and so on) from the item's type.
        m_rightItem = item;
        item.m_equipped = true;
        if (m_visEquipment) m_visEquipment.SetRightItem(item.m_dropPrefab ? item.m_dropPrefab.name : "");
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item)
        {
            m_rightItem = null;
            if (m_visEquipment) m_visEquipment.SetRightItem("");
        }
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }

    public override bool InAttack() => m_currentAttack != null;

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        // Here the whole attack runs inside this call, and both target and secondaryAttack are
        // ignored. In the game, an attack plays out over later frames through the animation, and a
        // secondary attack uses the weapon's secondary attack data.
        Attack attack = weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.Clone() : new Attack();
        attack.m_character = this;
        attack.m_weapon = weapon;
        m_currentAttack = attack;
        attack.Update(0f);
        m_currentAttack = null;
        // A player's swing wears the weapon.
        if (weapon.m_shared.m_useDurability && IsPlayer())
            weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
        return true;
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    public static bool m_enableAutoPickup = true;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_encumberedStaminaDrain = 10f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_staminaRegenTimer;
    public float m_guardianPowerCooldown;
    public StatusEffect m_guardianSE;
    public EffectList m_consumeItemEffects = new EffectList();
    public GameObject m_tombstone;
    public GameObject m_placementGhost;
    public int m_placeRayMask;
    public float m_maxAirAltitude;
    public float m_lastCombatTimer;
    public float m_queuedAttackTimer;
    public float m_queuedSecondAttackTimer;
    public float m_queuedDodgeTimer;
    public float m_attackDrawTime;
    public bool m_autoRun;
    public bool m_sleeping;
    public double m_wakeupTime;
    public int m_comfortLevel;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot;
    public float m_teleportTimer;
    public bool m_teleporting;
    public float m_autoPickupRange = 2f;
    public int m_autoPickupMask;

    protected Skills m_skills;
    private Skills OwnSkills => m_skills ? m_skills : m_skills = GetComponent<Skills>();
    protected float m_stamina;
    protected long m_playerID;
    protected string m_playerName = "";
    protected readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    protected readonly HashSet<string> m_uniques = new HashSet<string>();
    protected string m_emote = "";
    protected bool m_emoteOneshot;
    protected bool m_ghostMode;
    protected bool m_debugFly;
    protected bool m_godMode;
    protected IDoodadController m_doodadController;
    protected Piece m_hoveringPiece;
    protected bool m_attached;
    protected bool m_dodging;
    protected CraftingStation m_currentStation;
    protected bool m_carriesNoTeleportItems;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_autoPickupMask = LayerMask.GetMask("item");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_skills = GetComponent<Skills>();
        m_stamina = m_baseStamina;
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
        m_playerID = GetInstanceID();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        m_lastCombatTimer += dt;
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateEnvStatusEffects(dt);
        UpdateTeleport(dt);
        UpdateGroundContact(dt);
    }

    // On the ground, a landing more than 4 m below the highest point of the time in the air takes
    // fall damage, as the status effects leave it; the point then drops to the feet.
    public void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        if (!IsOnGround() || m_maxAirAltitude <= y + 4f) return;
        float damage = Mathf.Clamp01((m_maxAirAltitude - y - 4f) / 16f) * 100f;
        m_maxAirAltitude = y;
        m_seman.ModifyFallDamage(damage, ref damage);
        if (damage <= 0f) return;
        HitData hit = new HitData { m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = damage;
        Damage(hit);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (player && Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
            if (player && Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || !MessageHud.instance) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_baseStamina + SumFood(food => food.m_stamina);
    public void SetStamina(float stamina) => m_stamina = Mathf.Clamp(stamina, 0f, GetMaxStamina());

    public void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public virtual float GetMaxCarryWeight() => m_maxCarryWeight;

    public override bool IsEncumbered() => m_inventory != null && m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public void UpdateStats(float dt)
    {
        bool encumbered = IsEncumbered();
        m_zanim.SetBool(s_encumbered, encumbered);
        bool regenPaused = InAttack() | encumbered;
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (!regenPaused) SetStamina(m_stamina + m_staminaRegen * dt);
        if (encumbered) UseStamina(m_encumberedStaminaDrain * dt);
        SetMaxHealth(m_baseHP + SumFood(food => food.m_health));
    }

    // The weather wets a player and chills them while it is wet or cold; each keeps its effect fresh.
    public void UpdateEnvStatusEffects(float dt)
    {
        if (EnvMan.s_isWet) m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        if (EnvMan.s_isCold) m_seman.AddStatusEffect(SEMan.s_statusEffectCold, true);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
    }

    private float SumFood(Func<Food, float> value)
    {
        float sum = 0f;
        foreach (Food food in m_foods) sum += value(food);
        return sum;
    }

    public List<Food> GetFoods() => m_foods;

    public void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            Food food = m_foods[i];
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                continue;
            }
            // A food fades with the time it has left, down to half its full value.
            ItemDrop.ItemData.SharedData shared = food.m_item?.m_shared;
            if (shared == null || shared.m_foodBurnTime <= 0f) continue;
            float value = 0.5f + 0.5f * Mathf.Clamp01(food.m_time / shared.m_foodBurnTime);
            food.m_health = shared.m_food * value;
            food.m_stamina = shared.m_foodStamina * value;
            food.m_eitr = shared.m_foodEitr * value;
        }
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        foreach (Food eaten in m_foods)
            if (eaten.m_name == shared.m_name) return false;
        m_foods.Add(new Food
        {
            m_name = shared.m_name,
            m_item = item,
            m_time = shared.m_foodBurnTime,
            m_health = shared.m_food,
            m_stamina = shared.m_foodStamina,
            m_eitr = shared.m_foodEitr
        });
        return true;
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        bool food = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        if (food && !EatFood(item)) return false;
        if (shared.m_consumeStatusEffect) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        inventory?.RemoveItem(item, 1);
        return true;
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null) return;
        if (m_knownMaterial.Add(item.m_shared.m_name))
            Message(MessageHud.MessageType.TopLeft, "$msg_newitem: " + item.m_shared.m_name, 0, null);
    }

    public bool IsMaterialKnown(string materialName) => m_knownMaterial.Contains(materialName);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || IsDead()) return false;
        if (!m_inventory.AddItem(drop.m_itemData)) return false;
        AddKnownItem(drop.m_itemData);
        RemoveObject(go);
        return true;
    }

    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || InAttack() || IsAttached() || string.IsNullOrEmpty(emote)) return false;
        m_emote = emote;
        m_emoteOneshot = oneshot;
        return true;
    }

    public void StopEmote() => m_emote = "";
    public bool InEmote() => m_emote.Length > 0;

    public bool InGhostMode() => m_ghostMode;
    public bool InDebugFlyMode() => m_debugFly;
    public bool IsDebugFlying() => m_debugFly;
    public bool InGodMode() => m_godMode;
    /// <summary>
    /// Always false in this stub. In the game this is true while the player is in a cutscene.
    /// </summary>
    public bool InCutscene() => false;
    public bool InDodge() => m_dodging;
    public bool IsDrawingBow() => m_attackDrawTime > 0f;
    public bool CanMove() => !IsDead() && !m_sleeping && !InDodge();
    public bool IsSleeping() => m_sleeping;
    public bool IsSensed() => m_lastCombatTimer < 1f;
    public int GetComfortLevel() => m_comfortLevel;

    public override bool IsAttached() => m_attached || m_sleeping;
    public void AttachStop()
    {
        m_attached = false;
        m_sleeping = false;
    }
    /// <summary>
    /// Always false in this stub, even while the player is attached. The game reports true when the
    /// player is attached on a ship.
    /// </summary>
    public bool IsAttachedToShip() => false;

    public IDoodadController GetDoodadController() => m_doodadController;
    public void StartDoodadControl(IDoodadController controller) => m_doodadController = controller;
    public void StopDoodadControl() => m_doodadController = null;
    public bool IsRiding() => m_doodadController is Sadle;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool IsTeleporting() => m_teleporting;
    public bool IsTeleportable(bool message)
    {
        if (!m_carriesNoTeleportItems) return true;
        if (message) Message(MessageHud.MessageType.Center, "$msg_noteleport", 0, null);
        return false;
    }

    // A short hop moves the player at once; a distant teleport holds them while the destination loads (UpdateTeleport).
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportTimer = 0f;
        m_teleporting = distantTeleport;
        if (!distantTeleport) transform.SetPositionAndRotation(pos, rot);
        return true;
    }

    // The distant teleport: after a couple of seconds, once the area there is ready, the player is put at the target.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f || !ZNetScene.instance || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        m_teleporting = false;
    }

    public Piece GetHoveringPiece() => m_hoveringPiece;

    public bool TryPlacePiece(Piece piece)
    {
        if (!piece || !m_placementGhost) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece made = placed.GetComponent<Piece>();
        if (made) made.SetCreator(GetPlayerID());
    }

    public bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (!piece || !piece.m_canBeRemoved) return false;
        m_hoveringPiece = null;
        RemoveObject(piece.gameObject);
        return true;
    }

    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = repairPiece ? repairPiece : m_hoveringPiece;
        WearNTear wear = piece ? piece.GetComponent<WearNTear>() : null;
        if (wear) wear.Repair();
    }

    public float GetItemUpgradeChance()
    {
        return OwnSkills ? Mathf.Clamp01(0.5f + 0.5f * OwnSkills.GetSkillFactor(Skills.SkillType.Crafting)) : 0.5f;
    }

    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || !m_tombstone) return;
        GameObject grave = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        TombStone tombStone = grave.GetComponent<TombStone>();
        Container container = grave.GetComponent<Container>();
        if (container)
        {
            Inventory graveInventory = container.GetInventory();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
                if (graveInventory.AddItem(item)) m_inventory.RemoveItem(item);
        }
        if (tombStone) tombStone.Setup(m_playerName, m_playerID);
    }

    public override void OnDeath()
    {
        if (m_dead) return;
        base.OnDeath();
        if (OwnSkills) OwnSkills.OnDeath();
        CreateTombStone();
        m_foods.Clear();
        Message(MessageHud.MessageType.Center, "$msg_youdied", 0, null);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) return;
        m_moveDir = movedir;
        m_autoRun = autoRun;
        m_blocking = block || blockHold;
        if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
        m_dodging = dodge && m_stamina > 0f;
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private const int ZdoOffset = 438569;

    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);

    /// <summary>
    /// This stub only stores the value in a dictionary and drives no Animator. The game sets the
    /// matching Animator parameter.
    /// </summary>
    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZdoOffset + hash, value ? 1 : 0);
    }

    public bool GetBool(string name) => GetBool(GetHash(name));

    public bool GetBool(int hash) => m_bools.TryGetValue(hash, out bool value) && value;
}
