using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The Morgen-Pouch Rite's glow on the creatures an offering landed on: the game's own activation
/// burst (fx_GP_Activation) fitted to the creature — its glow and light copied onto the creature,
/// sized to its body, held as a single lasting particle whose violet pulses.
///
/// Everything here belongs to the local client: the creatures it sits on are this client's
/// ZNetScene instances.
/// </summary>
internal static class PouchAura
{
    private const string Feature = "Morgen-Pouch Rite";

    /// <summary>The burst's own parts: the glow and the light.</summary>
    private const string PrefabName = "fx_GP_Activation";
    private const string GlowPart = "gloria";
    private const string LightPart = "Point light";

    /// <summary>The aura's size per meter of the creature's body, so a big creature gets a
    /// bigger glow. MinSize/MaxSize clamp the fit.</summary>
    private const float SizePerMeter = 0.5319149f;
    private const float MinSize = 0.3f;
    private const float MaxSize = 3f;

    /// <summary>The glow's start size is scaled down further by this, so it reads as a faint
    /// mist around the creature rather than the burst's full flare.</summary>
    private const float GlowScale = 0.35f;

    /// <summary>The glow breathes: each glow's violet alpha cycles between GlowLow and GlowHigh
    /// over PulseSeconds. PulseSeconds also times the outline's weight swell (PouchOutline).</summary>
    private const float GlowLow = 0f;
    private const float GlowHigh = 0.14f;
    private const float PulseSeconds = 3f;

    /// <summary>The violet outline on seen creatures breathes on the same wave.</summary>
    private const float OutlineLow = 0f;
    private const float OutlineHigh = 0.1f;

    /// <summary>The particle's lifetime: one per glow, long enough that it never dies — the aura
    /// holds until it is destroyed.</summary>
    private const float GlowLifetime = 100000f;

    /// <summary>The burst's point light, dimmed and ranged to the creature's fit.</summary>
    private const float LightIntensity = 0.5f;
    private const float LightLow = 0f;
    private const float LightRange = 2f;

    private static GameObject _prefab;
    private static readonly ParticleSystem.Particle[] One = new ParticleSystem.Particle[1];
    private static readonly Color Violet = new Color(0.62f, 0.3f, 1f);
    private static bool _warned;

    /// <summary>
    /// The burst, fitted to the creature, or null if the burst prefab can't be found.
    /// </summary>
    internal static GameObject Make(Character creature)
    {
        GameObject prefab = Prefab();
        if (prefab == null) return null;
        // A 2 m body gives 2 × 0.532 ≈ 1.06; anything is held between 0.3 and 3.
        float size = Mathf.Clamp(Body(creature) * SizePerMeter, MinSize, MaxSize);
        GameObject aura = new GameObject("TempestRite_MorgenPouchAura");
        aura.transform.SetParent(creature.transform, false);
        // Set after parenting, in world space, so the aura sits at the creature's center whatever
        // its pivot.
        aura.transform.position = creature.GetCenterPoint();
        // The burst's two parts are copied onto the aura, cleaned of scripts and sound, and
        // fitted to the body.
        Transform glowPart = prefab.transform.Find(GlowPart);
        if (glowPart != null) Glow(Part(glowPart.gameObject, aura), size);
        Transform lightPart = prefab.transform.Find(LightPart);
        if (lightPart != null)
        {
            Light point = Part(lightPart.gameObject, aura).GetComponent<Light>();
            if (point != null)
            {
                point.color = Violet;
                point.intensity = LightIntensity;
                point.range = LightRange * size;
            }
        }
        return aura;
    }

    /// <summary>
    /// The creature's body size from its own capsule collider: the mean of its larger extent
    /// and its diameter, or twice its radius for creatures without a collider.
    /// </summary>
    private static float Body(Character creature)
    {
        CapsuleCollider collider = creature.m_collider;
        // The explicit null test catches a missing reference, and the Unity truth test catches a
        // destroyed collider.
        if (collider == null || !collider)
        {
            return 2f * creature.GetRadius();
        }
        // Only the x scale is used, so a capsule scaled unevenly is measured by its x axis alone.
        float scale = collider.transform.lossyScale.x;
        float diameter = 2f * collider.radius * scale;
        // Height 2, radius 0.5 at scale 1: (max(2, 1) + 1) / 2 = 1.5.
        return (Mathf.Max(collider.height * scale, diameter) + diameter) / 2f;
    }

    /// <summary>
    /// Each glow's violet and light breathe between low and high on a shared wave, and the same
    /// wave swells the outline's weight (PouchOutline).
    /// </summary>
    internal static void Pulse(List<(Character Creature, GameObject Aura)> auras)
    {
        // A phase from 0 to 1 every 3 s, folded into a triangle and eased, so the glow peaks
        // halfway through and rests at 0 at each end.
        float phase = Time.time / PulseSeconds % 1f;
        float wave = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Abs(2f * phase - 1f));
        Color32 tint = (Color32)new Color(Violet.r, Violet.g, Violet.b, Mathf.Lerp(GlowLow, GlowHigh, wave));
        float intensity = LightIntensity * Mathf.Lerp(LightLow, 1f, wave);
        // The outline gets the same wave every call, so glow and outline always breathe together.
        PouchOutline.Show(auras, Mathf.Lerp(OutlineLow, OutlineHigh, wave));
        foreach ((Character creature, GameObject aura) in auras)
        {
            // Auras destroyed with their creature are skipped, though they are still passed to the
            // outline above.
            if (!aura) continue;
            foreach (Light light in aura.GetComponentsInChildren<Light>())
            {
                light.intensity = intensity;
            }
            foreach (ParticleSystem glow in aura.GetComponentsInChildren<ParticleSystem>())
            {
                // A particle cleared by anything outside this code is emitted again, so the aura
                // never stays empty.
                if (glow.GetParticles(One) == 0)
                {
                    glow.Emit(1);
                }
                if (glow.GetParticles(One) == 0) continue;
                One[0].startColor = tint;
                // Only the color is rewritten; size and position stay what the particle has.
                glow.SetParticles(One, 1);
            }
        }
    }

    /// <summary>A burst part, copied onto the aura without its scripts and audio sources.</summary>
    private static GameObject Part(GameObject part, GameObject aura)
    {
        GameObject copy = Object.Instantiate(part, aura.transform, false);
        copy.transform.localPosition = Vector3.zero;
        foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Destroy takes effect at the end of the frame, so the removed scripts may still get
            // this frame's Awake or OnEnable calls.
            Object.Destroy(script);
        }
        foreach (AudioSource source in copy.GetComponentsInChildren<AudioSource>(true))
        {
            Object.Destroy(source);
        }
        return copy;
    }

    /// <summary>The glow, leveled: one lasting particle, its start size multiplied by the
    /// creature's fit, no emission and no changes over its lifetime.</summary>
    private static void Glow(GameObject glow, float size)
    {
        foreach (ParticleSystem burst in glow.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only this system is stopped and replayed; children are leveled by their own pass of
            // this loop.
            burst.Stop(withChildren: false, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = burst.main;
            main.loop = true;
            main.playOnAwake = false;
            main.maxParticles = 1;
            // 100000 s of life means the one particle outlives any session in practice, so nothing
            // fades it out.
            main.startLifetime = GlowLifetime;
            main.startSpeed = 0f;
            // Local space makes the glow follow the creature rather than staying where it was
            // born.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Starts invisible; Pulse sets its color.
            main.startColor = new Color(Violet.r, Violet.g, Violet.b, GlowLow);
            main.startSizeMultiplier *= size * GlowScale;

            ParticleSystem.EmissionModule emission = burst.emission;
            emission.enabled = false;
            ParticleSystem.ColorOverLifetimeModule colors = burst.colorOverLifetime;
            colors.enabled = false;
            ParticleSystem.SizeOverLifetimeModule sizes = burst.sizeOverLifetime;
            sizes.enabled = false;
            burst.Play(withChildren: false);
            burst.Emit(1);
        }
    }

    private static GameObject Prefab()
    {
        // Cached after the first find; a failure isn't cached, so the lookup runs again next time
        // and only the warning is given once.
        if (_prefab) return _prefab;
        // ZNetScene's prefab index first, then the status effects' start effects.
        if (ZNetScene.instance != null)
        {
            GameObject hit = ZNetScene.instance.GetPrefab(PrefabName);
            if (hit != null) return _prefab = hit;
        }
        if (ObjectDB.instance != null)
        {
            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            {
                if (!effect) continue;
                EffectList.EffectData[] starts = effect.m_startEffects?.m_effectPrefabs;
                if (starts == null) continue;
                foreach (EffectList.EffectData entry in starts)
                {
                    if (entry.m_prefab && entry.m_prefab.name == PrefabName) return _prefab = entry.m_prefab;
                }
            }
        }
        if (!_warned)
        {
            _warned = true;
            Plugin.ModLogger.LogWarning("Morgen-Pouch Rite: no fx_GP_Activation found: marked creatures go without a glow.");
        }
        return null;
    }
}
