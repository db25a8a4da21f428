using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The shield domes of a fight: each barrier has its own key, so its own dome and its own health.
/// </summary>
internal sealed class DomeSet
{
    private const float FindInterval = 1f;

    private readonly List<ShieldGenerator> _keys;
    private readonly string _name;
    private GameObject _holder;
    private ShieldDomeImageEffect _effect;
    /// <summary>
    /// Only retried while no effect is held; a miss waits FindInterval seconds before the next
    /// search.
    /// </summary>
    private float _nextFind;
    private int _used;
    /// <summary>
    /// _used counts keys drawn this pass, _shown those still drawn after the last End; End removes
    /// keys from _used up to _shown.
    /// </summary>
    private int _shown;

    public DomeSet(string name)
    {
        _name = name;
        _keys = new List<ShieldGenerator>();
    }

    /// <summary>
    /// Starts a pass over the barriers: each add reuses the lowest-numbered key that was already drawn, and the keys
    /// and their holder stand as they are.
    /// </summary>
    internal void Begin()
    {
        _used = 0;
    }

    internal void Add(Vector3 at, float radius, float fuel, float lastHit)
    {
        var effect = Effect();
        if (!effect)
        {
            return;
        }

        // Keys only grow: a longer pass adds one, a shorter pass leaves the extras for End to
        // remove.
        if (_used >= _keys.Count)
        {
            _keys.Add(NewKey());
        }

        effect.SetShieldData(_keys[_used++], at, radius, fuel, lastHit);
    }

    /// <summary>Takes down what the last pass did not use, and leaves the rest standing.</summary>
    internal void End()
    {
        if (_effect)
        {
            for (var i = _used; i < _shown && i < _keys.Count; ++i)
            {
                _effect.RemoveShield(_keys[i]);
            }
        }

        _shown = _used;
    }

    internal void Clear()
    {
        // With nothing shown this returns at once; otherwise End with nothing used removes every
        // dome.
        if (_shown == 0)
        {
            return;
        }

        _used = 0;
        End();
    }

    private ShieldDomeImageEffect Effect()
    {
        if (_effect)
        {
            return _effect;
        }

        // It exists only with the scene, so any that was drawn died with the old one.
        _shown = 0;

        if (Time.time < _nextFind)
        {
            return null;
        }

        _nextFind = Time.time + FindInterval;
        _effect = Object.FindFirstObjectByType<ShieldDomeImageEffect>();
        return _effect;
    }

    private ShieldGenerator NewKey()
    {
        if (!_holder)
        {
            _holder = new GameObject(_name);
            // Inactive, so the added ShieldGenerators serve only as keys without running; it
            // outlives scene loads while the effect is found anew.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }

        return _holder.AddComponent<ShieldGenerator>();
    }
}
