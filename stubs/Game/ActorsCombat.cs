// Stand-in for the game's combat pieces (HitData with its damage types, Attack, Aoe, Projectile, SpawnAbility, Skills): plain damage arithmetic and skill levels.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Models combat as plain arithmetic with no timing or animation: an Attack builds one HitData per
/// target from its weapon's damages, scales it by m_damageMultiplier, and hands it straight to
/// every living character within range, while projectile attacks spawn a Projectile that takes the
/// copied damage and moves each physics step under gravity and drag. The Projectile hits the first
/// character within the sum of that character's radius and its own m_rayRadius, or goes off with no
/// victim once m_ttl runs out, and in both cases it drops its spawn item and removes itself.
/// Resistances multiply each damage type on its own. Skills rise one level per whole accumulated
/// point, up to 100, and lose m_DeathLowerFactor of their level on death.
/// </summary>
public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    public enum HitType : byte
    {
        Undefined,
        Lava,
        HeatDamage,
        LavaDamage
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public float Apply(float damage, DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return damage * 0.5f;
                case DamageModifier.Weak: return damage * 1.5f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                case DamageModifier.VeryResistant: return damage * 0.25f;
                case DamageModifier.VeryWeak: return damage * 2f;
                case DamageModifier.SlightlyResistant: return damage * 0.75f;
                case DamageModifier.SlightlyWeak: return damage * 1.25f;
                default: return damage;
            }
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ignorePVP;
    public int m_toolTier;
    public float m_radius;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    protected Character m_attackerCharacter;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        float before = GetTotalDamage();
        m_damage.m_blunt = modifiers.Apply(m_damage.m_blunt, modifiers.m_blunt);
        m_damage.m_slash = modifiers.Apply(m_damage.m_slash, modifiers.m_slash);
        m_damage.m_pierce = modifiers.Apply(m_damage.m_pierce, modifiers.m_pierce);
        m_damage.m_chop = modifiers.Apply(m_damage.m_chop, modifiers.m_chop);
        m_damage.m_pickaxe = modifiers.Apply(m_damage.m_pickaxe, modifiers.m_pickaxe);
        m_damage.m_fire = modifiers.Apply(m_damage.m_fire, modifiers.m_fire);
        m_damage.m_frost = modifiers.Apply(m_damage.m_frost, modifiers.m_frost);
        m_damage.m_lightning = modifiers.Apply(m_damage.m_lightning, modifiers.m_lightning);
        m_damage.m_poison = modifiers.Apply(m_damage.m_poison, modifiers.m_poison);
        m_damage.m_spirit = modifiers.Apply(m_damage.m_spirit, modifiers.m_spirit);
        float after = GetTotalDamage();
        significantModifier = after == before ? DamageModifier.Normal
            : after <= 0f ? DamageModifier.Immune
            : after < before ? DamageModifier.Resistant
            : DamageModifier.Weak;
    }

    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false) =>
        (alwaysAllowTierZero && minToolTier == 0) || m_toolTier >= minToolTier;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker && attacker.m_nview && attacker.m_nview.IsValid() ? attacker.m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter) return m_attackerCharacter;
        if (m_attacker.IsNone()) return null;
        foreach (Character character in Character.GetAllCharacters())
            if (character && character.m_nview && character.m_nview.IsValid() && character.m_nview.GetZDO().m_uid == m_attacker)
                return character;
        return null;
    }
}

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Projectile,
        Area
    }

    public AttackType m_attackType;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public bool m_harvest;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_damageMultiplier = 1f;
    public string m_drawAnimationState = "";
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public float m_attackStartNoise = 10f;
    public bool m_consumeItem;
    public EffectList m_triggerEffect = new EffectList();

    internal Attack Clone() => (Attack)MemberwiseClone();

    // The swing is heard around the attacker; a projectile attack shoots its ammunition, or the
    // weapon itself when the attack throws it (it leaves the hand and flies, and lands where it hits).
    public void Update(float dt)
    {
        if (m_character == null || m_weapon == null) return;
        m_character.AddNoise(m_attackStartNoise);
        if (m_attackType == AttackType.Projectile)
        {
            ItemDrop.ItemData flying;
            if (m_consumeItem)
            {
                m_character.UnequipItem(m_weapon, false);
                m_character.GetInventory().RemoveItem(m_weapon);
                flying = m_weapon;
            }
            else if (UseAmmo(out m_ammoItem)) flying = m_ammoItem;
            else return;
            if (!m_attackProjectile) return;
            Transform origin = m_character.transform;
            GameObject shot = UnityEngine.Object.Instantiate(m_attackProjectile, origin.position + origin.forward + Vector3.up * m_attackHeight, origin.rotation);
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, origin.forward * m_projectileVel, -1f, MakeHit(shot.transform.position), m_weapon, flying);
            return;
        }
        if (m_attackType == AttackType.Area) DoAreaAttack();
        else DoMeleeAttack();
    }

    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        Inventory inventory = m_character.GetInventory();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
            ammoItem = item;
            break;
        }
        if (ammoItem == null) return false;
        inventory.RemoveItem(ammoItem, 1);
        return true;
    }

    public void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position + Vector3.up * m_attackHeight;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!target || target == m_character || target.IsDead()) continue;
            if (Vector3.Distance(origin, target.GetCenterPoint()) > m_attackRange + target.GetRadius()) continue;
            target.Damage(MakeHit(target.GetCenterPoint()));
        }
    }

    public void DoAreaAttack()
    {
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackRange;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!target || target == m_character || target.IsDead()) continue;
            if (Vector3.Distance(center, target.transform.position) > m_attackRange) continue;
            target.Damage(MakeHit(target.GetCenterPoint()));
        }
    }

    private HitData MakeHit(Vector3 point)
    {
        HitData hit = new HitData
        {
            m_damage = m_weapon.m_shared.m_damages,
            m_point = point,
            m_dir = m_character.transform.forward,
            m_skill = m_weapon.m_shared.m_skillType
        };
        hit.ApplyModifier(m_damageMultiplier);
        hit.SetAttacker(m_character);
        return hit;
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;

    private bool m_done;

    protected virtual void Update()
    {
        if (m_done) return;
        m_done = true;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!target || target.IsDead() || Vector3.Distance(transform.position, target.transform.position) > m_radius) continue;
            target.Damage(new HitData { m_damage = m_damage, m_point = target.GetCenterPoint() });
        }
    }
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public float m_rayRadius;
    public bool m_didHit;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public ItemDrop.ItemData m_weapon;
    public Character m_owner;
    public ZNetView m_nview;

    protected Vector3 m_vel;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) m_damage = hitData.m_damage;
        m_weapon = item;
        m_spawnItem = ammo;
    }

    public void FixedUpdate()
    {
        if (m_didHit || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel *= Mathf.Max(0f, 1f - m_drag * dt);
        transform.position += m_vel * dt;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            OnHit(null, transform.position, false, Vector3.up);
            return;
        }
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!target || target == m_owner || target.IsDead()) continue;
            if (Vector3.Distance(transform.position, target.GetCenterPoint()) > target.GetRadius() + m_rayRadius) continue;
            OnHit(target.m_collider, transform.position, false, -m_vel.normalized);
            return;
        }
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character victim = collider ? collider.GetComponentInParent<Character>() : null;
        if (victim)
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_hitCollider = collider };
            hit.SetAttacker(m_owner);
            victim.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        SpawnOnHit(victim ? victim.gameObject : null, collider);
        Character.RemoveObject(gameObject);
    }

    public void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnOnHit) Instantiate(m_spawnOnHit, transform.position, transform.rotation);
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 1, transform.position, transform.rotation);
    }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();
    public float m_spawnRadius = 3f;
    public Character m_owner;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        foreach (GameObject prefab in m_spawnPrefab)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
            GameObject spawned = Instantiate(prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            Character summon = spawned.GetComponent<Character>();
            if (summon) SetupAoe(summon, Vector3.zero, Vector3.up);
        }
    }

    public void SetupAoe(Character owner, Vector3 velocity, Vector3 hitPoint)
    {
        if (owner && m_owner && owner != m_owner) owner.m_faction = m_owner.GetFaction();
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Bows,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Crafting
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;

        public float GetLevelPercentage() => Mathf.Clamp01(m_level / 100f);
    }

    public float m_DeathLowerFactor = 0.25f;
    public Player m_player;

    protected readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    protected virtual void Awake()
    {
        m_player = GetComponent<Player>();
    }

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill skill))
        {
            skill = new Skill { m_type = type };
            m_skillData[type] = skill;
        }
        return skill;
    }

    public float GetSkillFactor(SkillType type) => GetSkill(type).GetLevelPercentage();

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        Skill skill = GetSkill(type);
        skill.m_accumulator += factor;
        while (skill.m_accumulator >= 1f && skill.m_level < 100f)
        {
            skill.m_accumulator -= 1f;
            skill.m_level = Mathf.Min(100f, skill.m_level + 1f);
        }
    }

    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }
}
