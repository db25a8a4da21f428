using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The look of a boss's barrier, taken from a shield status effect: its start effects are shown on the character,
/// its hit effects where the barrier is struck.
/// </summary>
internal static class ShieldLook
{
    private const float HitSeconds = 3f;

    /// <summary>Either shield serves: the Goblin Shaman's, or the one of the staff.</summary>
    private static readonly string[] Effects = { "GoblinShaman_shield", "Staff_shield" };

    /// <summary>
    /// An empty array still counts as shown, so a boss shielded while no shield effect exists gets
    /// no bubble until it is unshielded and shielded again.
    /// </summary>
    private static readonly Dictionary<Character, GameObject[]> Shown = new();
    private static readonly List<Character> Gone = new();
    private static SE_Shield _effect;
    private static bool _looked;

    internal static void Clear()
    {
        foreach (var made in Shown.Values)
        {
            Destroy(made);
        }

        Shown.Clear();
    }

    internal static void Show(Character boss, bool shielded)
    {
        var isShown = Shown.TryGetValue(boss, out var made);

        if (shielded == isShown)
        {
            return;
        }

        if (!shielded)
        {
            Destroy(made);
            Shown.Remove(boss);
            return;
        }

        var effect = Effect();
        Shown[boss] = effect
            ? Make(effect.m_startEffects, boss, boss.GetCenterPoint(), true)
            : System.Array.Empty<GameObject>();
    }

    /// <summary>Takes down the bubble of every boss that is gone or dead.</summary>
    internal static void Prune()
    {
        // Bosses are gathered first because Shown cannot change while it is enumerated.
        Gone.Clear();

        foreach (var boss in Shown.Keys)
        {
            // The Unity null check also catches bosses that were destroyed.
            if (!boss || boss.IsDead())
            {
                Gone.Add(boss);
            }
        }

        foreach (var boss in Gone)
        {
            Destroy(Shown[boss]);
            Shown.Remove(boss);
        }
    }

    internal static void Hit(Character boss, Vector3 at)
    {
        var effect = Effect();
        if (!effect)
        {
            return;
        }

        // Nothing else takes these down, so they destroy themselves after a while.
        foreach (var made in Make(effect.m_hitEffects, boss, at, false))
        {
            if (made)
            {
                Object.Destroy(made, HitSeconds);
            }
        }
    }

    /// <summary>Null until the ObjectDB exists and holds one of the shields.</summary>
    private static SE_Shield Effect()
    {
        if (_effect || (_looked && !ObjectDB.instance))
        {
            return _effect;
        }

        if (!ObjectDB.instance)
        {
            return null;
        }

        // While the ObjectDB exists but holds neither shield, every call searches again.
        _looked = true;
        foreach (var name in Effects)
        {
            // Tried in array order, so the Goblin Shaman's shield wins when both exist.
            if (ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) is SE_Shield effect)
            {
                return _effect = effect;
            }
        }

        return null;
    }

    /// <summary>
    /// Instantiates the enabled prefabs of the given effects the way EffectList does, under an inactive throwaway
    /// parent, scaled to the character, with their networked and self-destroying parts taken off.
    /// </summary>
    private static GameObject[] Make(EffectList effects, Character on, Vector3 at, bool attachAll)
    {
        var made = new List<GameObject>();
        // Twice the character's radius, e.g. a radius of 0.5 scales a part to 1.
        var radius = on.GetRadius() * 2f;
        var parent = new GameObject("TempestRite_Shield");
        // The inactive parent keeps new copies from waking before their networked and timed parts
        // are stripped.
        parent.SetActive(false);
        try
        {
            foreach (var part in effects.m_effectPrefabs)
            {
                if (!part.m_enabled || !part.m_prefab)
                {
                    continue;
                }

                var effect = Object.Instantiate(part.m_prefab, at, on.transform.rotation, parent.transform);

                // These are local copies: nothing networked or timed stays on them.
                Strip<ZSyncTransform>(effect);
                Strip<ZNetView>(effect);
                Strip<TimedDestruction>(effect);

                if (part.m_scale)
                {
                    effect.transform.localScale = part.m_inheritParentScale
                        ? on.transform.localScale * radius
                        : Vector3.one * radius;
                }
                else if (part.m_inheritParentScale)
                {
                    effect.transform.localScale = on.transform.localScale;
                }

                // Leaving the throwaway parent keeps the world position; bubble parts always
                // follow the character, hit parts only where the prefab asks.
                effect.transform.SetParent(attachAll || part.m_attach ? on.transform : null, true);
                made.Add(effect);
            }
        }
        finally
        {
            // Destroyed even if instantiating fails; every copy in the result has already left it.
            Object.Destroy(parent);
        }

        return made.ToArray();
    }

    private static void Strip<T>(GameObject made) where T : Component
    {
        foreach (var component in made.GetComponentsInChildren<T>(true))
        {
            // Immediate, so the parts are gone before the copy turns active on leaving the
            // inactive parent.
            Object.DestroyImmediate(component);
        }
    }

    private static void Destroy(GameObject[] made)
    {
        foreach (var part in made)
        {
            if (part)
            {
                Object.Destroy(part);
            }
        }
    }
}
