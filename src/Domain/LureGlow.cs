using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Brightens the lights, flames and glowing materials of the objects marked with
/// <see cref="Keep"/> while a Primal Hearth is active, and puts each back exactly
/// as it was once it is no longer marked, the glow setting changes, or the
/// session ends.
/// </summary>
internal static class LureGlow
{
    private const string Feature = "Primal-Hearth glow";
    private const string Emission = "_EmissionColor";

    /// <summary>A material this dark has nothing to glow with, so it is not brightened.</summary>
    private const float Dark = 0.01f;

    /// <summary>How much brighter than usual, at least (never below 1).</summary>
    private static float Glow =>
        Mathf.Max(1f, PluginConfig.PrimalHearthGlow.Value);

    /// <summary>The objects currently brightened, and what each is being brightened by.</summary>
    private static readonly Dictionary<ZNetView, Bright> Showing = new();

    /// <summary>Which objects this pass marked to glow - see <see cref="Keep"/>.</summary>
    private static readonly HashSet<ZNetView> Kept = new();
    private static readonly List<ZNetView> Gone = new();

    /// <summary>Asks for <paramref name="view"/> to glow on the next sweep.</summary>
    internal static void Keep(ZNetView view) => Kept.Add(view);

    /// <summary>Puts every glow back at once.</summary>
    internal static void ClearSession()
    {
        foreach (var bright in Showing.Values)
        {
            try
            {
                Restore(bright);
            }
            catch (Exception)
            {
                // The object is gone or mid-destruction; nothing to put back.
            }
        }

        // Every entry is dropped even when its restore threw, so a dead object is never tried
        // again.
        Showing.Clear();
        Kept.Clear();
    }

    /// <summary>
    /// Puts out every glow no longer marked or brightened by a different amount,
    /// and brightens every marked object not yet glowing.
    /// </summary>
    internal static void Sweep()
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            Kept.Clear();
            return;
        }

        try
        {
            var glow = Glow;
            // A glow at or just above 1 would change nothing, so every current glow is let go and
            // nothing new is brightened this pass.
            if (glow <= 1.001f)
            {
                // No brightening configured: let go of everything already glowing.
                Kept.Clear();
            }

            // Anything destroyed, no longer marked, or glowing by a different amount is put back.
            Gone.Clear();
            // Stale keys are gathered into Gone first because a Dictionary cannot be changed while
            // it is being enumerated.
            foreach (var pair in Showing)
            {
                var view = pair.Key;
                // Destroyed views are caught here by Unity's null test, and a change of the glow
                // setting undoes every glow so each is rebuilt from its saved originals at the new
                // amount rather than stacked on the old one.
                if (!view || !Kept.Contains(view) || !Mathf.Approximately(pair.Value.Glow, glow))
                {
                    Gone.Add(view);
                }
            }

            foreach (var stale in Gone)
            {
                // Every stale entry is restored before it leaves the dictionary, since the saved
                // originals in Bright are the only record of the values to put back.
                Restore(Showing[stale]);
                Showing.Remove(stale);
            }

            // Everything marked and still alive that is not glowing yet is brightened.
            foreach (var view in Kept)
            {
                if (view && !Showing.ContainsKey(view))
                {
                    Showing[view] = Brighten(view, glow);
                }
            }
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
            // The failed feature is turned off by PatchGuard, so every glow is put back now rather
            // than left brightened with nothing left to undo it.
            ClearSession(); // Put back whatever this pass had already brightened before failing.
        }
        finally
        {
            // Kept only lives for one pass: whatever is not marked again before the next sweep
            // stops glowing, even when this pass failed or was skipped.
            Kept.Clear();
        }
    }

    /// <summary>Brightens <paramref name="view"/>'s lights, particles and emissive materials, remembering enough to restore each.</summary>
    /// <remarks>Where a light has a <c>LightFlicker</c> or <c>LightLod</c>, their base values are brightened too,
    /// since those components rewrite intensity and range from them every frame.</remarks>
    private static Bright Brighten(ZNetView view, float glow)
    {
        var lights = view.GetComponentsInChildren<Light>(true);
        var systems = view.GetComponentsInChildren<ParticleSystem>(true);

        var bright = new Bright
        {
            Glow = glow,
            Lights = lights,
            Intensities = new float[lights.Length],
            Ranges = new float[lights.Length],
            Flickers = new LightFlicker[lights.Length],
            Lods = new LightLod[lights.Length],
            Systems = systems,
            Rates = new float[systems.Length],
        };

        for (var index = 0; index < lights.Length; index++)
        {
            var light = lights[index];
            var flicker = light.GetComponent<LightFlicker>();
            var lod = light.GetComponent<LightLod>();

            // Unity's null test is kept as a real null here, so that a component destroyed later
            // is not mistaken for one still there when restoring.
            bright.Flickers[index] = flicker ? flicker : null;
            bright.Lods[index] = lod ? lod : null;

            // The saved value is the base the component works from, not the light's live value, so
            // restoring puts back the same number the brightening started from.
            bright.Intensities[index] = flicker ? flicker.m_baseIntensity : light.intensity;
            bright.Ranges[index] = lod ? lod.m_baseRange : light.range;

            if (flicker)
            {
                // LightFlicker rewrites intensity off this base value every frame.
                flicker.m_baseIntensity *= glow;
            }
            else
            {
                light.intensity *= glow;
            }

            if (lod)
            {
                // LightLod rewrites range off its own base every frame, too.
                lod.m_baseRange *= Mathf.Sqrt(glow);
            }

            // The live range is scaled too, so the change shows before LightLod next rewrites it.
            light.range *= Mathf.Sqrt(glow);
        }

        for (var index = 0; index < systems.Length; index++)
        {
            var emission = systems[index].emission;
            bright.Rates[index] = emission.rateOverTimeMultiplier;
            emission.rateOverTimeMultiplier *= glow;
        }

        // A new material per glowing renderer (never the game's own shared one),
        // which is put back on the original once the glow ends.
        foreach (var renderer in view.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are already brightened through their emission rate above.
            if (!renderer || renderer is ParticleSystemRenderer)
            {
                continue;
            }

            Material[] shared = renderer.sharedMaterials;
            Material[] copies = null;
            for (var slot = 0; slot < shared.Length; slot++)
            {
                var material = shared[slot];
                if (!material || !material.HasProperty(Emission))
                {
                    continue;
                }

                // A near-black emission has nothing to brighten.
                var color = material.GetColor(Emission);
                if (color.maxColorComponent < Dark)
                {
                    continue;
                }

                // The new material is a copy, so the shared material, and every other object using
                // it, is left untouched.
                var copy = new Material(material);
                // For example, an emission of (0.5, 0.2, 0) under a glow of 2 becomes (1.0, 0.4,
                // 0).
                copy.SetColor(Emission, color * glow);
                bright.Copies.Add(copy);

                // The array is copied only once a slot in it really changes, so renderers with
                // nothing to brighten keep their own array and are not recorded.
                copies ??= (Material[])shared.Clone();
                copies[slot] = copy;
            }

            if (copies != null)
            {
                bright.Renderers.Add((renderer, shared));
                // Assigning the whole array is needed because Unity hands out copies of
                // sharedMaterials, so changing one slot of the array would change nothing on the
                // renderer.
                renderer.sharedMaterials = copies;
            }
        }

        return bright;
    }

    /// <summary>Puts <paramref name="bright"/> back as it was found.</summary>
    private static void Restore(Bright bright)
    {
        // Any light destroyed since it was brightened is skipped, since there is nothing left to
        // restore on it.
        for (var index = 0; index < bright.Lights.Length; index++)
        {
            var light = bright.Lights[index];
            if (!light)
            {
                continue;
            }

            var flicker = bright.Flickers[index];
            if (flicker && flicker)
            {
                flicker.m_baseIntensity = bright.Intensities[index];
            }
            else
            {
                light.intensity = bright.Intensities[index];
            }

            var lod = bright.Lods[index];
            if (lod && lod)
            {
                lod.m_baseRange = bright.Ranges[index];
                // The live range is only lowered, never raised, and LightLod rebuilds it from the
                // restored base on its next update.
                light.range = Mathf.Min(light.range, bright.Ranges[index]);
            }
            else
            {
                light.range = bright.Ranges[index];
            }
        }

        for (var index = 0; index < bright.Systems.Length; index++)
        {
            if (bright.Systems[index])
            {
                var emission = bright.Systems[index].emission;
                emission.rateOverTimeMultiplier = bright.Rates[index];
            }
        }

        foreach (var (renderer, original) in bright.Renderers)
        {
            if (renderer)
            {
                renderer.sharedMaterials = original;
            }
        }

        // The copies are destroyed only after the renderers have their original materials back, so
        // no renderer is left showing a destroyed material.
        foreach (var material in bright.Copies)
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
    }

    /// <summary>One object's brightened lights, particles and materials, and how to put them back.</summary>
    private sealed class Bright
    {
        [UsedImplicitly]
        internal float Glow;

        [UsedImplicitly]
        internal Light[] Lights = Array.Empty<Light>();

        [UsedImplicitly]
        internal float[] Intensities = Array.Empty<float>();

        [UsedImplicitly]
        internal float[] Ranges = Array.Empty<float>();

        [UsedImplicitly]
        internal LightFlicker[] Flickers = Array.Empty<LightFlicker>();

        [UsedImplicitly]
        internal LightLod[] Lods = Array.Empty<LightLod>();

        [UsedImplicitly]
        internal readonly List<(Renderer Renderer, Material[] Shared)> Renderers = new();

        [UsedImplicitly]
        internal readonly List<Material> Copies = new();

        [UsedImplicitly]
        internal ParticleSystem[] Systems = Array.Empty<ParticleSystem>();

        [UsedImplicitly]
        internal float[] Rates = Array.Empty<float>();
    }
}
