// Stand-in for the game's creature AI and husbandry (BaseAI, MonsterAI, AnimalAI, Tameable, Procreation, Growup, EggGrow, Sadle): targets, alert state and plain timers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage
    }

    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public float m_randomMoveRange = 4f;
    public bool m_avoidWater = true;
    public bool m_avoidLavaFlee = true;
    public float m_fleeInterval = 2f;
    public float m_fleeTargetUpdateTime;
    public float m_lastFlee;
    public Vector3 m_fleeTarget;
    public bool m_passiveAggresive;
    public bool m_aggravatable;
    public float m_timeSinceHurt = 99999f;
    public Vector3 m_spawnPoint;
    public Vector3 m_patrolPoint;
    public bool m_patrol;
    public Character m_character;
    public ZNetView m_nview;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    protected bool m_alerted;
    protected bool m_aggravated;
    protected bool m_huntPlayer;
    protected Vector3 m_moveTarget;
    protected bool m_moving;

    public static List<BaseAI> BaseAIInstances => s_instances;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        s_instances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_instances.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (m_character && m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        if (m_targetCreature && m_targetCreature.IsDead()) m_targetCreature = null;
        if (!m_targetStatic) m_targetStatic = null;
        return true;
    }

    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);
    public virtual void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravatable() => m_aggravatable;
    public void SetAggravated(bool aggro, AggravatedReason reason) => m_aggravated = aggro && m_aggravatable;
    public bool HuntPlayer() => m_huntPlayer;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;

    public void SetPatrolPoint()
    {
        m_patrol = true;
        m_patrolPoint = transform.position;
    }

    public virtual bool IsSleeping() => false;
    public bool HaveTarget() => m_targetCreature || m_targetStatic;
    /// <summary>
    /// Always true in this stub. The game asks its pathfinding whether a path to the target exists.
    /// </summary>
    public bool HavePath(Vector3 target) => true;

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        Alert();
    }

    public void StopMoving()
    {
        m_moving = false;
        if (m_character) m_character.StopMoving();
    }

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);
    }

    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        if (offset.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        m_moving = true;
        m_moveTarget = point;
        LookAt(point);
        if (m_character) m_character.SetMoveDir(offset.normalized);
        return false;
    }

    /// <summary>
    /// snapToGround is ignored in this stub. In the game, it moves the chosen point onto the ground
    /// height.
    /// </summary>
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        RandomMovementArroundPoint(dt, centerPoint, m_randomMoveRange, false);
    }

    public void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        if (!m_moving || Vector3.Distance(m_moveTarget, point) > distance)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * distance;
            Vector3 candidate = point + new Vector3(offset.x, 0f, offset.y);
            if (!IsValidRandomMovePoint(candidate)) return;
            m_moveTarget = candidate;
        }
        MoveTo(dt, m_moveTarget, 0.5f, run);
    }

    public bool IsValidRandomMovePoint(Vector3 point) => !float.IsNaN(point.x) && !float.IsNaN(point.z);

    public void IdleMovement(float dt)
    {
        Vector3 center = m_patrol ? m_patrolPoint : m_spawnPoint;
        RandomMovement(dt, center);
    }

    public Character FindEnemy()
    {
        Character closest = null;
        float best = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance > m_viewRange || distance >= best) continue;
            best = distance;
            closest = other;
        }
        return closest;
    }

    public StaticTarget FindClosestStaticPriorityTarget()
    {
        StaticTarget closest = null;
        float best = m_viewRange;
        foreach (StaticTarget target in FindObjectsOfType<StaticTarget>())
        {
            Piece piece = target.GetComponent<Piece>();
            if (!piece || !piece.IsPriorityTarget()) continue;
            float distance = Vector3.Distance(transform.position, target.transform.position);
            if (distance >= best) continue;
            best = distance;
            closest = target;
        }
        return closest;
    }

    public StaticTarget FindRandomStaticTarget(float maxDistance)
    {
        List<StaticTarget> near = new List<StaticTarget>();
        foreach (StaticTarget target in FindObjectsOfType<StaticTarget>())
            if (target.GetComponent<Piece>() is Piece piece && piece && piece.IsRandomTarget() && Vector3.Distance(transform.position, target.transform.position) < maxDistance)
                near.Add(target);
        return near.Count == 0 ? null : near[UnityEngine.Random.Range(0, near.Count)];
    }

    public bool CanSeeTarget(Character target) =>
        CanSeeTarget(transform, transform.position, m_viewRange, m_viewAngle, m_alerted, m_mistVision, target);

    /// <summary>
    /// In this stub, mistVision is ignored and no ray is cast, so walls and terrain never block
    /// sight. The game also requires a clear line to the target.
    /// </summary>
    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        if (!target) return false;
        Vector3 toTarget = target.GetCenterPoint() - eyePoint;
        if (toTarget.magnitude > viewRange) return false;
        float angle = alerted ? viewAngle * 2f : viewAngle;
        return Vector3.Angle(me.forward, toTarget) <= angle * 0.5f;
    }

    protected static bool CanHearTarget(Transform me, float hearRange, Character target) =>
        target && Vector3.Distance(me.position, target.transform.position) <= Mathf.Min(hearRange, target.m_noiseRange);

    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, Character target, bool passiveAggresive)
    {
        return CanHearTarget(me, hearRange, target) || CanSeeTarget(me, eyePoint, viewRange, viewAngle, alerted, mistVision, target);
    }

    public static Character FindClosestCreature(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle,
        bool alerted, bool mistVision, bool passiveAggresive)
    {
        Character self = me.GetComponent<Character>();
        Character closest = null;
        float best = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (!other || other == self || other.IsDead()) continue;
            if (self && !IsEnemy(self, other)) continue;
            if (!CanSenseTarget(me, eyePoint, hearRange, viewRange, viewAngle, alerted, mistVision, other, passiveAggresive)) continue;
            float distance = Vector3.Distance(eyePoint, other.transform.position);
            if (distance >= best) continue;
            best = distance;
            closest = other;
        }
        return closest;
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction sideA = SideOf(a);
        Character.Faction sideB = SideOf(b);
        if (sideA == Character.Faction.AnimalsVeg || sideB == Character.Faction.AnimalsVeg) return false;
        return sideA != sideB;
    }

    private static Character.Faction SideOf(Character character)
    {
        Character.Faction faction = character.GetFaction();
        return faction == Character.Faction.PlayerSpawned || character.IsTamed() ? Character.Faction.Players : faction;
    }
}

public class MonsterAI : BaseAI
{
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public bool m_sleeping;
    public float m_updateTargetTimer;
    public float m_updateTargetIntervalNear = 2f;
    public float m_updateTargetIntervalFar = 6f;
    public float m_timeSinceSensedTargetCreature;

    public Character GetTargetCreature() => m_targetCreature;
    public StaticTarget GetStaticTarget() => m_targetStatic;
    public override bool IsSleeping() => m_sleeping;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (IsSleeping()) return true;
        UpdateTarget(dt);
        if (m_targetCreature)
        {
            MoveTo(dt, m_targetCreature.transform.position, m_character ? m_character.GetRadius() + 1f : 1.5f, true);
            return true;
        }
        if (m_targetStatic)
        {
            MoveTo(dt, m_targetStatic.transform.position, 2f, false);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    public void UpdateTarget(float dt)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature && (CanSeeTarget(m_targetCreature) || CanHearTarget(transform, m_hearRange, m_targetCreature)))
            m_timeSinceSensedTargetCreature = 0f;
        else
            m_timeSinceSensedTargetCreature += dt;
        if (m_updateTargetTimer > 0f) return;
        m_updateTargetTimer = m_targetCreature ? m_updateTargetIntervalNear : m_updateTargetIntervalFar;
        Character enemy = FindEnemy();
        if (enemy) m_targetCreature = enemy;
        if (!m_targetCreature && HuntPlayer()) m_targetStatic = FindClosestStaticPriorityTarget();
        if (!m_targetCreature && !m_targetStatic && IsAlerted()) m_targetStatic = FindRandomStaticTarget(m_viewRange);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        m_sleeping = false;
        if (attacker && !m_targetCreature) m_targetCreature = attacker;
    }
}

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_timeSinceHurt < m_timeToSafe)
        {
            Vector3 away = transform.position + (transform.position - m_fleeTarget).normalized * 10f;
            MoveTo(dt, away, 1f, true);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker) m_fleeTarget = attacker.transform.position;
    }
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public float m_fedDuration = 30f;
    public bool m_commandable;
    public float m_lastPetTime;
    public string m_maxSummonReached = "$hud_maxsummonsreached";

    protected float m_lastFedTime = -9999f;
    protected Character m_follow;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsHungry() => Time.time - m_lastFedTime > m_fedDuration;

    public string GetHoverText()
    {
        if (!m_character) return "";
        string text = m_character.GetHoverName();
        if (m_character.IsTamed()) text += IsHungry() ? " ( $hud_tamehungry )" : " ( $hud_tamehappy )";
        return text;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || hold || !m_character || !m_character.IsTamed()) return false;
        if (Time.time - m_lastPetTime > 1f)
        {
            m_lastPetTime = Time.time;
            if (m_commandable && user) RPC_Command(0L, user.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None, true);
            return true;
        }
        return false;
    }

    public void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = null;
        foreach (Player candidate in Player.GetAllPlayers())
            if (candidate && candidate.GetZDOID() == characterID) player = candidate;
        m_follow = m_follow ? null : player;
        // Whom it follows rides its ZDO, by the player's name.
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_follow, m_follow ? player.GetPlayerName() : "");
        if (player && message) player.Message(MessageHud.MessageType.Center, m_follow ? "$hud_tamefollow" : "$hud_tamestay", 0, null);
    }

    public void UnSummon()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) Character.RemoveObject(gameObject);
    }

    public void UnsummonMaxInstances(int maxInstances)
    {
        List<Tameable> summons = new List<Tameable>();
        foreach (Tameable other in FindObjectsOfType<Tameable>())
            if (other.m_character && m_character && other.m_character.m_name == m_character.m_name) summons.Add(other);
        for (int i = 0; i < summons.Count - maxInstances; i++)
            if (summons[i] && summons[i] != this) summons[i].UnSummon();
    }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public GameObject m_offspring;

    protected ZNetView m_nview;
    protected Character m_character;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        InvokeRepeating(nameof(Procreate), UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);
    }

    private bool IsPregnant() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    public void Procreate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_character || !m_character.IsTamed() || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        if (IsPregnant())
        {
            DateTime since = new DateTime(zdo.GetLong(ZDOVars.s_pregnant, 0L));
            if ((ZNet.instance.GetTime() - since).TotalSeconds <= m_pregnancyDuration) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            if (m_offspring)
            {
                GameObject young = Instantiate(m_offspring, transform.position + transform.forward, Quaternion.identity);
                Character child = young.GetComponent<Character>();
                if (child) child.SetTamed(true);
            }
            return;
        }
        int total = 0;
        foreach (Character other in Character.GetAllCharacters())
            if (other && other.m_name == m_character.m_name && Vector3.Distance(other.transform.position, transform.position) <= m_totalCheckRange)
                total++;
        if (total >= m_maxCreatures || UnityEngine.Random.value > m_pregnancyChance) return;
        zdo.Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    }
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(GrowUpdate), UnityEngine.Random.Range(10f, 15f), 10f);
    }

    public void GrowUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        long spawned = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
        if (spawned == 0L)
        {
            zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
            return;
        }
        if ((ZNet.instance.GetTime() - new DateTime(spawned)).TotalSeconds <= m_growTime) return;
        if (m_grownPrefab)
        {
            GameObject grown = Instantiate(m_grownPrefab, transform.position, transform.rotation);
            Character adult = grown.GetComponent<Character>();
            Character young = GetComponent<Character>();
            if (adult && young)
            {
                adult.SetTamed(young.IsTamed());
                adult.SetLevel(young.GetLevel());
            }
        }
        Character.RemoveObject(gameObject);
    }
}

public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed;

    protected ZNetView m_nview;
    protected ItemDrop m_item;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
        InvokeRepeating(nameof(GrowUpdate), UnityEngine.Random.Range(2.5f, 3.5f), 2.5f);
    }

    public void GrowUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !ZNet.instance) return;
        ZDO zdo = m_nview.GetZDO();
        float start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
        if (start <= 0f)
        {
            zdo.Set(ZDOVars.s_growStart, (float)ZNet.instance.GetTimeSeconds());
            return;
        }
        if (ZNet.instance.GetTimeSeconds() - start <= m_growTime) return;
        if (m_grownPrefab)
        {
            GameObject hatched = Instantiate(m_grownPrefab, transform.position, transform.rotation);
            Character chick = hatched.GetComponent<Character>();
            if (chick && m_tamed) chick.SetTamed(true);
        }
        Character.RemoveObject(gameObject);
    }

    public string GetHoverName() => m_item ? m_item.m_itemData.m_shared.m_name : name;

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        string text = GetHoverName();
        return m_nview.GetZDO().GetFloat(ZDOVars.s_growStart, 0f) > 0f ? text + " ( $item_chicken_egg_warm )" : text;
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public float m_staminaRegenDelay = 2f;
    public float m_staminaRegenTimer;
    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public Player m_user;

    protected float m_stamina;

    protected virtual void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character ? m_character.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_tambable = m_character ? m_character.GetComponent<Tameable>() : null;
        m_stamina = m_maxStamina;
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateStamina(Time.fixedDeltaTime);
    }

    public Character GetCharacter() => m_character;
    public bool IsLocalUser() => m_user && m_user == Player.m_localPlayer;

    // A player mounts: the saddle takes them as its rider and they steer it.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_user) return false;
        m_user = player;
        player.StartDoodadControl(this);
        return true;
    }
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void SetStamina(float stamina) => m_stamina = Mathf.Clamp(stamina, 0f, m_maxStamina);

    public void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        SetStamina(m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || !m_character || m_character.InAttack() || m_character.IsSwimming()) return;
        float rate = m_tambable && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
        SetStamina(m_stamina + rate * dt);
    }
}
