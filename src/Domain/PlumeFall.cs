using System;
using BepInEx.Logging;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The Plume-Ward Rite: while it runs, the local player's falls take only part of their damage
/// (PlumeWardFallDamage), and every softened landing sets off a puff of feathers in the Rite's color.
///
/// A fall that would still kill is saved outright: the damage is dropped, the Rite ends, and the
/// save shows as a shield burst dressed as feathers with a ring of puffs around it.
///
/// The landing is shown locally and sent to everyone nearby over a routed RPC.
/// </summary>
internal static class PlumeFall
{
    private const string Feature = "Plume-Ward Rite";

    /// <summary>One puff per fall, not one per hit of a tumbling cascade.</summary>
    private const float PuffEvery = 0.5f;

    /// <summary>Puffs spawn only where the blesser is seen.</summary>
    private const float ShowRange = 80f;

    // The save reuses a shield status effect's break burst (SE_Shield's m_breakEffects) and
    // re-dresses it in the Rite's color: its shards shrunk and feathered, a big puff on it, and
    // a ring of smaller puffs around it.
    private const float SavedSeconds = 6f;
    private const float SavedPuff = 2.8f;
    private const int SavedRing = 6;
    private const float SavedRingSpread = 1.3f;
    private const float SavedRingPuff = 1.3f;
    private const float ShardSize = 0.6f;

    // The landing's own sound (PlumeSound).
    private const float SoundVolume = 0.38f;
    private const float SoundRange = 40f;
    private static AudioClip _landClip;
    private static bool _landFailed;
    private static float _lastPuff;

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<Vector3, bool>("TempestRite_PlumeLanding", RPC_Landing);
    }

    /// <summary>
    /// Softens the local player's fall damage while the Rite is active; a fall that would still
    /// kill is saved and ends the Rite.
    /// </summary>
    internal static void Soften(Character character, ref float damage)
    {
        // Zero or negative damage is no fall worth softening and sets off no puff, so a harmless
        // landing never starts the half-second puff window.
        if (PatchGuard.IsDisabled(Feature) || damage <= 0f) return;
        try
        {
            // Only the local player's own falls are softened here; every other client softens its
            // own player and sends the landing itself.
            if (character == null || character != Player.m_localPlayer) return;
            if (!Blessings.IsActive(WeatherKind.PlumeWard)) return;
            // The setting is clamped to 0..1, so it can only reduce damage: 0.4 turns a 50-point
            // fall into 20, and any value above 1 leaves the full 50.
            damage *= Mathf.Clamp01(PluginConfig.PlumeWardFallDamage.Value);
            // The check runs on the already softened damage, so only a fall that kills even after
            // softening ends the Rite; a save is exactly health or more, never below it.
            bool fatal = damage >= character.GetHealth();
            if (fatal)
            {
                damage = 0f;
                // A fall that would have killed is saved, but the clasp is spent on the save:
                // the bonus ends with the life it bought.
                Blessings.End(WeatherKind.PlumeWard);
                PlayerMessages.Center(Constants.Messages.PlumeWardSaved);
            }
            else if (Time.time - _lastPuff < PuffEvery) return;
            // The window restarts on every shown landing, saves included, so a cascade of hits
            // within 0.5 s shows one puff.
            _lastPuff = Time.time;
            Vector3 at = character.transform.position;
            // Local first, then everyone else.
            Land(at, fatal);
            // Target 0 broadcasts to every peer; the sender is turned away on arrival, so the
            // local Land above is not repeated.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_PlumeLanding", at, fatal);
        }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }

    private static void RPC_Landing(long sender, Vector3 at, bool fatal)
    {
        // Dedicated servers have no one to show effects to, and this client's own landing has
        // already played locally.
        if (PatchGuard.IsDisabled(Feature) || ZNet.instance == null || ZNet.instance.IsDedicated() || sender == ZDOMan.GetSessionID()) return;
        try
        {
            Player local = Player.m_localPlayer;
            // Distance is checked against the receiving player, so only those within 80 m see or
            // hear it.
            if (local != null && Vector3.Distance(local.transform.position, at) < ShowRange) Land(at, fatal);
        }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }

    /// <summary>The landing's puffs (if shown) and sound; a saved fall also gets the shield burst.</summary>
    private static void Land(Vector3 at, bool fatal)
    {
        // The setting hides only the visuals; the sound, including the shield burst's sound on a
        // save, plays either way.
        bool show = PluginConfig.ShowPlumeWardDown.IsOn();
        Color color = DomainVisuals.RiteColor(WeatherKind.PlumeWard);
        if (fatal)
        {
            Saved(at, show);
            if (show)
            {
                DomainVisuals.Burst(WeatherKind.PlumeWard, at + Vector3.up * 0.4f, color, SavedPuff, true);
                for (int i = 0; i < SavedRing; i++)
                {
                    // Six puffs spaced 60 degrees apart on a 1.3 m circle at ground level.
                    float angle = i * Mathf.PI * 2f / SavedRing;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    DomainVisuals.Burst(WeatherKind.PlumeWard, at + direction * SavedRingSpread + Vector3.up * 0.2f, color, SavedRingPuff, true);
                }
            }
        }
        else if (show)
        {
            DomainVisuals.Burst(WeatherKind.PlumeWard, at + Vector3.up * 0.3f, color, 1.3f, true);
        }
        LandSound(at);
    }

    /// <summary>The clip is made once; if making it fails, the landings stay silent.</summary>
    private static void LandSound(Vector3 at)
    {
        // The flag is set before the attempt and cleared only on success, so a failed build is
        // never retried and every later landing stays silent.
        if (!_landClip && !_landFailed)
        {
            _landFailed = true;
            try
            {
                PlumeSound.Samples(out float[] left, out float[] right);
                _landClip = KinshipFx.MakeClip("TempestRite_PlumeLanding", left, right, PlumeSound.SampleRate);
                _landFailed = false;
            }
            catch (Exception e)
            {
                Plugin.ModLogger.LogWarning("The Plume-Ward Rite's landing sound could not be made, it lands silently: " + e.Message);
            }
        }
        if (!_landClip) return;
        GameObject holder = new GameObject("TempestRite_PlumeSound");
        holder.transform.position = at + Vector3.up * 0.5f;
        AudioSource source = holder.AddComponent<AudioSource>();
        source.outputAudioMixerGroup = KinshipFx.Mixer();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 6f;
        source.maxDistance = SoundRange;
        source.volume = SoundVolume;
        source.PlayOneShot(_landClip);
        // The holder is kept half a second past the clip so the one-shot is never cut off.
        Object.Destroy(holder, _landClip.length + 0.5f);
    }

    /// <summary>The shield's break burst at the save: feathered when shown, otherwise only heard.</summary>
    private static void Saved(Vector3 at, bool show)
    {
        SE_Shield shield = null;
        // The first SE_Shield found is used; with several, list order decides which break burst
        // plays.
        if (ObjectDB.instance)
        {
            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            {
                if (effect is SE_Shield found)
                {
                    shield = found;
                    break;
                }
            }
        }
        if (!shield)
        {
            Plugin.ModLogger.LogWarning("No shield status effect found: the Plume-Ward Rite saves without its breaking sound.");
            return;
        }
        foreach (EffectList.EffectData data in shield.m_breakEffects.m_effectPrefabs)
        {
            // Disabled or empty entries are skipped so the save plays what the shield itself would
            // play.
            if (!data.m_enabled || !data.m_prefab) continue;
            GameObject made = SpawnLocal(data.m_prefab, at + Vector3.up);
            if (!show)
            {
                // Renderers and lights are switched off rather than left out, so the prefab's
                // sound still plays unseen.
                foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (Light l in made.GetComponentsInChildren<Light>(true)) l.enabled = false;
            }
            else
            {
                Featherize(made);
            }
            // The prefab's own timeout is kept when it has one, so its sound isn't cut short;
            // otherwise 6 s.
            Object.Destroy(made, made.TryGetComponent(out TimedDestruction timed) ? timed.m_timeout : SavedSeconds);
        }
    }

    /// <summary>Recolors the burst to the Rite's color, shrinks its shards and draws them as feathers.</summary>
    private static void Featherize(GameObject made)
    {
        Color color = DomainVisuals.RiteColor(WeatherKind.PlumeWard);
        Material feather = DomainVisuals.FeatherMaterial();
        foreach (Light light in made.GetComponentsInChildren<Light>(true))
        {
            light.color = color;
        }
        foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Stopped and cleared first so no particle from before the recolor is seen, then
            // replayed at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            // A random color between the Rite's color and white for each shard gives some
            // variation in the feathers.
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.white);
            main.startSizeMultiplier *= ShardSize;
            ParticleSystem.ColorOverLifetimeModule overLifetime = system.colorOverLifetime;
            if (overLifetime.enabled)
            {
                // A colored lifetime gradient would multiply over the start color and tint it away
                // from the Rite's color.
                overLifetime.color = White(overLifetime.color);
            }
            // Without the feather material the shards keep their own look but still take the color
            // and size.
            if (feather && system.TryGetComponent(out ParticleSystemRenderer renderer))
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.material = feather;
                renderer.trailMaterial = feather;
            }
            system.Play(false);
        }
    }

    /// <summary>Keeps a gradient's fade but whitens its colors, so the start color shows through.</summary>
    private static ParticleSystem.MinMaxGradient White(ParticleSystem.MinMaxGradient gradient)
    {
        ParticleSystemGradientMode mode = gradient.mode;
        // Only gradient modes have alpha keys to keep; plain colors become white.
        Gradient source = mode == ParticleSystemGradientMode.Gradient || mode == ParticleSystemGradientMode.TwoGradients ? gradient.gradientMax : null;
        if (source == null) return new ParticleSystem.MinMaxGradient(Color.white);
        Gradient white = new Gradient { mode = source.mode };
        white.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, source.alphaKeys);
        return new ParticleSystem.MinMaxGradient(white);
    }

    private static GameObject SpawnLocal(GameObject prefab, Vector3 at)
    {
        // The flag stops the copy's ZNetView from registering a networked object, so the burst
        // exists on this client only; the finally clears it even when Instantiate throws.
        ZNetView.m_forceDisableInit = true;
        try { return Object.Instantiate(prefab, at, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
    }
}
