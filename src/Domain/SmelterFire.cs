using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// A lit Rite station's fire, coloured and hurried together.
//
// Each sweep, the fires asked for since the last one are tinted (and their animators sped up). A
// fire whose request changed or stopped coming gets its original colours and speeds back.
static class SmelterFire
{
    // The fires currently tinted, with what they showed before.
    static readonly Dictionary<ZNetView, Tinted> Showing = new Dictionary<ZNetView, Tinted>();

    // The tints asked for since the last sweep, with the recolour mode and the speed. Rebuilt
    // each sweep.
    static readonly Dictionary<ZNetView, (Color Tint, bool Recolor, float Speed)> Kept = new Dictionary<ZNetView, (Color, bool, float)>();

    const string Feature = "Rite station fire";

    // Colours less saturated than this are left alone by the hue shift.
    const float Gray = 0.12f;

    // A tint with no more alpha than this changes nothing.
    const float NoTint = 0.01f;

    static readonly List<ZNetView> Gone = new List<ZNetView>();

    /// <summary>
    /// Puts every tinted fire back and forgets both tables. A fire that fails to restore is
    /// skipped, so the rest still get their colours back.
    /// </summary>
    internal static void ClearSession()
    {
        foreach (var pair in Showing)
        {
            try { Restore(pair.Value); } catch (Exception) { }
        }

        Showing.Clear();
        Kept.Clear();
    }

    /// <summary>
    /// A later call for the same fire in one sweep replaces the earlier request.
    /// </summary>
    internal static void Keep(ZNetView view, Color tint, bool recolor, float speed)
    {
        Kept[view] = (tint, recolor, speed);
    }

    internal static void Sweep()
    {
        // While the feature is off, requests are dropped, so nothing piles up until it is on
        // again.
        if (PatchGuard.IsDisabled(Feature))
        {
            Kept.Clear();
            return;
        }

        try
        {
            // Restore the fires that are gone, were not kept this sweep, or are kept differently.
            Gone.Clear();
            foreach (var pair in Showing)
            {
                // A destroyed fire tests false here. It is still restored, because Restore checks
                // each part on its own.
                if (!pair.Key || !Kept.TryGetValue(pair.Key, out var give)
                    || pair.Value.Tint != give.Tint
                    || pair.Value.Recolor != give.Recolor
                    || !Mathf.Approximately(pair.Value.Speed, give.Speed))
                {
                    Gone.Add(pair.Key);
                }
            }

            // Gone is filled first because Showing cannot change while it is being looped over.
            foreach (var view in Gone)
            {
                Restore(Showing[view]);
                Showing.Remove(view);
            }

            foreach (var pair in Kept)
            {
                // A fire that is already showing the same request is left as it is, so its saved
                // originals are not overwritten with tinted values.
                if (!pair.Key || Showing.ContainsKey(pair.Key)) continue;
                // Only a fire that gets a visible tint or a hurry is touched at all.
                if (pair.Value.Tint.a > 0.01f || pair.Value.Speed > 1f)
                {
                    Showing[pair.Key] = Tint(pair.Key, pair.Value.Tint, pair.Value.Recolor, pair.Value.Speed);
                }
            }

            // Put back the hurried animator speed wherever it was changed since.
            foreach (var tinted in Showing.Values)
            {
                for (var i = 0; i < tinted.Animators.Length; i++)
                {
                    if (!tinted.Animators[i]) continue;
                    // Something else may have set the animator speed since the last sweep. The
                    // wanted speed is always the saved original times the hurry, e.g. 1.2 × 1.5 =
                    // 1.8, so it never compounds.
                    if (!Mathf.Approximately(tinted.Animators[i].speed, tinted.AnimatorSpeeds[i] * tinted.Speed))
                    {
                        tinted.Animators[i].speed = tinted.AnimatorSpeeds[i] * tinted.Speed;
                    }
                }
            }
        }
        catch (Exception failure)
        {
            PatchGuard.Fail(Feature, failure);
            // After a failure every fire is put back, rather than leaving some of them half
            // tinted.
            ClearSession();
        }
        finally
        {
            // Requests last for one sweep only; a fire has to be asked for again each time or it
            // gets restored.
            Kept.Clear();
        }
    }

    // Records each original value before changing it, so Restore can put it back.
    static Tinted Tint(ZNetView view, Color tint, bool recolor, float speed)
    {
        // Every ParticleSystem on the fire; smoke is left alone when recolouring.
        var systems = Array.FindAll(view.GetComponentsInChildren<ParticleSystem>(true),
            particles => !recolor || particles.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) < 0);
        var lights = view.GetComponentsInChildren<Light>(true);

        // Only a hurried fire has its animators sped up.
        var animators = speed > 1f ? view.GetComponentsInChildren<Animator>(true) : Array.Empty<Animator>();

        var tinted = new Tinted
        {
            Tint = tint,
            Recolor = recolor,
            Speed = speed,
            Animators = animators,
            AnimatorSpeeds = new float[animators.Length],
            Systems = systems,
            Start = new ParticleSystem.MinMaxGradient[systems.Length],
            OverLife = new ParticleSystem.MinMaxGradient[systems.Length],
            Lights = lights,
            LightColors = new Color[lights.Length]
        };

        for (var i = 0; i < systems.Length; i++)
        {
            // main is a struct view onto the ParticleSystem, so setting startColor on it writes
            // straight through to the system.
            var main = systems[i].main;
            tinted.Start[i] = main.startColor;
            main.startColor = Shift(main.startColor, tint, recolor);

            // colorOverLifetime multiplies startColor, so it is shifted too.
            var cycle = systems[i].colorOverLifetime;
            // The over-life colour is saved even when the module is disabled. Restore writes it
            // back only if the module is enabled at that time.
            tinted.OverLife[i] = cycle.color;
            if (cycle.enabled)
            {
                cycle.color = Shift(cycle.color, tint, recolor);
            }
        }

        // The flame's own light too.
        for (var i = 0; i < lights.Length; i++)
        {
            tinted.LightColors[i] = lights[i].color;
            lights[i].color = Shift(lights[i].color, tint, recolor);
        }

        for (var i = 0; i < animators.Length; i++)
        {
            tinted.AnimatorSpeeds[i] = animators[i].speed;
            // Multiplies rather than sets, so each animator keeps its own relative speed.
            animators[i].speed *= speed;
        }

        return tinted;
    }

    static void Restore(Tinted tinted)
    {
        for (var i = 0; i < tinted.Systems.Length; i++)
        {
            var particles = tinted.Systems[i];
            if (!particles) continue;

            var main = particles.main;
            main.startColor = tinted.Start[i];

            var cycle = particles.colorOverLifetime;
            if (cycle.enabled)
            {
                cycle.color = tinted.OverLife[i];
            }
        }

        for (var i = 0; i < tinted.Lights.Length; i++)
        {
            if (tinted.Lights[i])
            {
                tinted.Lights[i].color = tinted.LightColors[i];
            }
        }

        for (var i = 0; i < tinted.Animators.Length; i++)
        {
            if (tinted.Animators[i])
            {
                tinted.Animators[i].speed = tinted.AnimatorSpeeds[i];
            }
        }
    }

    static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient gradient, Color tint, bool recolor)
    {
        switch (gradient.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Shift(gradient.color, tint, recolor));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(Shift(gradient.colorMin, tint, recolor), Shift(gradient.colorMax, tint, recolor));
            case ParticleSystemGradientMode.Gradient:
                return new ParticleSystem.MinMaxGradient(Shift(gradient.gradient, tint, recolor));
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(Shift(gradient.gradientMin, tint, recolor), Shift(gradient.gradientMax, tint, recolor));
            case ParticleSystemGradientMode.RandomColor:
                // RandomColor picks from a single gradient. The constructor sets Gradient mode, so
                // the mode is put back afterwards.
                var random = new ParticleSystem.MinMaxGradient(Shift(gradient.gradient, tint, recolor));
                random.mode = ParticleSystemGradientMode.RandomColor;
                return random;
            default:
                return gradient;
        }
    }

    static Gradient Shift(Gradient gradient, Color tint, bool recolor)
    {
        // A null gradient comes back as null, so an unset gradient stays unset.
        if (gradient == null) return gradient;

        var keys = gradient.colorKeys;
        for (var i = 0; i < keys.Length; i++)
        {
            keys[i].color = Shift(keys[i].color, tint, recolor);
        }

        // A new Gradient is built so the original, which is kept for Restore, is not changed.
        var copy = new Gradient { mode = gradient.mode };
        copy.SetKeys(keys, gradient.alphaKeys);
        return copy;
    }

    static Color Shift(Color original, Color tint, bool recolor)
    {
        if (!recolor)
        {
            return Shift(original, tint);
        }

        return Recolored(original, tint);
    }

    // Blends the colour itself toward the tint, by the tint's alpha, rather than only its hue.
    static Color Recolored(Color original, Color tint)
    {
        if (tint.a <= NoTint)
        {
            return original;
        }

        // The tint's alpha is the blend weight. For example, an alpha of 0.5 gives a colour
        // halfway between the original and the tint.
        var recolored = Color.Lerp(original, new Color(tint.r, tint.g, tint.b, original.a), Mathf.Clamp01(tint.a));

        // The original alpha is kept.
        recolored.a = original.a;
        return recolored;
    }

    // Shifts the colour's hue to the tint's, keeping its brightness and at least its saturation,
    // blended by the tint's alpha.
    //
    // Nothing with a saturation under 12% is touched. A translucent tint changes nothing either.
    internal static Color Shift(Color original, Color tint)
    {
        Color.RGBToHSV(original, out _, out var saturation, out var brightness);
        // A grey colour has no meaningful hue, so shifting it would give an arbitrary colour.
        if (saturation < Gray || tint.a <= NoTint) return original;

        Color.RGBToHSV(tint, out var tintHue, out var tintSaturation, out _);
        // The last argument is true to allow HDR output, so a bright emissive colour above 1 keeps
        // its brightness.
        var shifted = Color.HSVToRGB(tintHue, Mathf.Max(saturation, tintSaturation), brightness, true);

        var blend = Color.Lerp(original, shifted, Mathf.Clamp01(tint.a));

        // The lerp carries the tint's own alpha through, which isn't any fire's to keep.
        blend.a = original.a;
        return blend;
    }

    sealed class Tinted
    {
        internal Color Tint;
        internal bool Recolor;
        /// <summary>
        /// Starts at 1 because a speed of 1 leaves the animators untouched.
        /// </summary>
        internal float Speed = 1f;
        internal Animator[] Animators = Array.Empty<Animator>();
        internal float[] AnimatorSpeeds = Array.Empty<float>();
        internal ParticleSystem[] Systems = Array.Empty<ParticleSystem>();
        internal ParticleSystem.MinMaxGradient[] Start = Array.Empty<ParticleSystem.MinMaxGradient>();
        internal ParticleSystem.MinMaxGradient[] OverLife = Array.Empty<ParticleSystem.MinMaxGradient>();
        internal Light[] Lights = Array.Empty<Light>();
        internal Color[] LightColors = Array.Empty<Color>();
    }
}
