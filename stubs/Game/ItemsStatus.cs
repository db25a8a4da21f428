// Stand-in for the game's status effects (SEMan, StatusEffect, SE_Stats, SE_Rested, SE_Wet, SE_Cozy, SE_Shield, SE_Harpooned, SE_Demister): effects kept per character, ticked and expired.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();

    public Character m_character;

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// The net view is dropped, so effects here live only in this local list and reach no other
    /// peer, unlike the game's SEMan, which shares them through its ZNetView.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
            effect.UpdateStatusEffect(dt);
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect effect = m_statusEffects[i];
            if (!effect.IsDone()) continue;
            effect.Stop();
            m_statusEffects.RemoveAt(i);
        }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (nameHash == 0) return null;
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    public StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!statusEffect) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect added = statusEffect.Clone();
        m_statusEffects.Add(added);
        added.Setup(m_character);
        return added;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            StatusEffect effect = m_statusEffects[i];
            if (effect.NameHash() != nameHash) continue;
            effect.Stop();
            m_statusEffects.RemoveAt(i);
            return true;
        }
        return false;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.Stop();
        m_statusEffects.Clear();
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect.NameHash() == nameHash) return effect;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect effect in m_statusEffects)
            effect.ModifyFallDamage(baseDamage, ref damage);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public bool m_cooldownIcon;
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;

    private GameObject[] m_startEffectInstances = new GameObject[0];

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (character)
            m_startEffectInstances = m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
        foreach (GameObject made in m_startEffectInstances)
            if (made) Destroy(made);
        m_startEffectInstances = new GameObject[0];
    }

    public virtual void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int seconds = Mathf.CeilToInt(time);
        int minutes = seconds / 60;
        seconds %= 60;
        if (minutes > 0 || alwaysShowMinutes) return minutes + ":" + seconds.ToString("00");
        return sufix ? seconds + "s" : seconds.ToString();
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_character) return;
        float health = OverTime(m_healthOverTime, m_healthOverTimeDuration, dt);
        if (health > 0f) m_character.Heal(health, false);
        float stamina = OverTime(m_staminaOverTime, m_staminaOverTimeDuration, dt);
        if (stamina > 0f && m_character is Player player) player.SetStamina(player.GetStamina() + stamina);
    }

    // The part of an amount spread evenly over its duration (or over the whole effect) that falls in this tick.
    private float OverTime(float amount, float duration, float dt)
    {
        if (duration <= 0f) duration = m_ttl;
        if (amount <= 0f || duration <= 0f || m_time - dt >= duration) return 0f;
        return amount / duration * Mathf.Min(dt, duration - (m_time - dt));
    }
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
        if (character is Player player)
            player.Message(MessageHud.MessageType.Center, "$se_rested_start $se_rested_comfort:" + player.GetComfortLevel());
    }

    public override void ResetTime()
    {
        UpdateTTL();
    }

    public void UpdateTTL()
    {
        int comfort = m_character is Player player ? player.GetComfortLevel() : 1;
        float ttl = m_baseTTL + Mathf.Max(0, comfort - 1) * m_TTLPerComfortLevel;
        if (ttl <= m_ttl - m_time) return;
        m_ttl = ttl;
        m_time = 0f;
    }
}

public class SE_Wet : SE_Stats
{
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }
}

public class SE_Cozy : SE_Stats
{
    public float m_delay = 10f;

    private bool m_restedGiven;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_restedGiven || m_time < m_delay || !m_character) return;
        m_restedGiven = true;
        m_character.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
    }
}

/// <summary>
/// Only the effect lists remain, so this stub absorbs no damage and never breaks, unlike the game's
/// shield effect.
/// </summary>
public class SE_Shield : StatusEffect
{
    public EffectList m_breakEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
}

public class SE_Harpooned : StatusEffect
{
    public Character m_attacker;
    public float m_breakDistance = 20f;
    public float m_staminaDrain = 10f;
    public float m_pullSpeed = 5f;
    public float m_pullForce = 1f;

    private bool m_broken;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_broken || !m_character) return;
        if (!m_attacker)
        {
            m_broken = true;
            return;
        }
        Vector3 toAttacker = m_attacker.transform.position - m_character.transform.position;
        float distance = toAttacker.magnitude;
        if (distance > m_breakDistance)
        {
            m_broken = true;
            return;
        }
        if (m_attacker is Player player) player.UseStamina(m_staminaDrain * dt);
        float step = Mathf.Min(m_pullSpeed * m_pullForce * dt, distance);
        if (distance > 0f) m_character.transform.position += toAttacker / distance * step;
    }

    public override bool IsDone() => m_broken || base.IsDone();
}

/// <summary>
/// The ball prefab is never spawned here, unlike the game's demister effect, which creates it
/// around the character to push mist away.
/// </summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}
