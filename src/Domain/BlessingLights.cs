using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using static LanleRel.TempestRite.Settings.Constants;
using Object = UnityEngine.Object;

namespace LanleRel.TempestRite.Domain;

/// The Luminary's gift — a warm light worn over every player who holds it.
///
/// One pair of lights per holder, per client: every client reads the same synced blessing and makes the same
/// lights; the lights themselves are not synced.
///
/// The main light sits above the player. A second, weaker fill light is kept between the player and the
/// camera every frame, so the side of the body the camera sees is lit too.
internal static class BlessingLights
{
    private const String Feature = "Luminary Rite";

    /// How often the holders are re-checked.
    private const  Single                  Interval   = 0.5f;
    /// <summary>
    /// A warm light, a little short of white in green and blue.
    /// </summary>
    private static readonly Color          Warm       = new(1f, 0.85f, 0.6f);
    /// The main light: its height over the player, its base strength and its shadow near plane.
    private const  Single                  GlowHeight = 1.6f;
    private const  Single                  GlowIntensity = 2f;
    private const  Single                  GlowShadowNear = 1.5f;
    /// The fill light: how far toward the camera and how high up it is placed.
    private const  Single                  FillDistance = 1.4f;
    private const  Single                  FillHeight = 1.5f;
    /// A short reach, so it lights the body rather than the ground around it.
    private const  Single                  FillRange = 2.5f;
    private const  Single                  FillIntensity = 1.6f;
    /// <summary>
    /// Keyed by player; entries are removed in `Refresh` once their player is destroyed.
    /// </summary>
    private static readonly Dictionary<Player, Glow>     Glows = [];
    private static readonly List<Player> Gone  = [];
    private static          Single                       _next;

    private sealed class Glow(GameObject holder, Light main, Light fill)
    {
        internal GameObject Holder { get; } = holder;
        internal Light      Main   { get; } = main;
        internal Light      Fill   { get; } = fill;
        /// <summary>
        /// Unity's overloaded checks, so a destroyed object counts as gone even though its
        /// reference is non-null.
        /// </summary>
        internal Boolean Alive => Holder && Main && Fill;
    }

    /// Start from empty — every light still standing is destroyed.
    internal static void ClearSession()
    {
        foreach (Glow glow in Glows.Values)
            if (glow.Holder)
                Object.Destroy(glow.Holder);

        Glows.Clear();
        _next = 0f;
    }

    /// One call a frame. The holders are re-checked on an interval; the lights are children of the player, so
    /// between checks they keep up with them.
    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
            return;

        try
        {
            if (Time.time >= _next)
            {
                _next = Time.time + Interval;
                Refresh();
            }

            // Every frame — the fill light follows the camera.
            if (Glows.Count > 0)
                PlaceFills();
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    /// The settings the lights take from the configuration. A fill strength of 0 switches the fill off.
    private static void Apply(Glow glow)
    {
        LightShadows shadows = PluginConfig.LuminaryShadows.IsOn()
            ? LightShadows.Soft
            : LightShadows.None;

        glow.Main.range            = PluginConfig.LuminaryRange.Value;
        glow.Main.intensity        = GlowIntensity * PluginConfig.LuminaryStrength.Value;
        glow.Main.shadows          = shadows;
        glow.Main.shadowNearPlane  = GlowShadowNear;

        Single fill = FillIntensity * PluginConfig.LuminaryBodyLight.Value;
        glow.Fill.intensity = fill;
        // Disabled at zero, so a light that gives nothing costs nothing to render.
        glow.Fill.enabled = fill > 0f;
    }

    private static void Style(Light light)
    {
        light.color = Warm;
        // Per-pixel lighting on every surface, so it isn't downgraded to vertex lighting among
        // many lights.
        light.renderMode = LightRenderMode.ForcePixel;
    }

    /// Reads every player and gives the lights to exactly those who hold the blessing. Makes them for a new
    /// holder, remakes them where they were destroyed, removes them from those who no longer hold it, and
    /// forgets players who are gone.
    private static void Refresh()
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player)
                continue;

            // Dead players lose the light at once, before their bit is cleared.
            Boolean carrying = !player.IsDead()
                && Blessings.Has(player, WeatherKind.Luminary);

            Glows.TryGetValue(player, out Glow? existing);
            if (carrying)
            {
                if (existing is null || !existing.Alive)
                {
                    // Part of the old pair may still stand; it goes before the new one is made.
                    if (existing is not null && existing.Holder)
                        Object.Destroy(existing.Holder);

                    Glows[player] = existing = Make(player);
                }
            }
            else if (existing is not null)
            {
                if (existing.Holder)
                    Object.Destroy(existing.Holder);

                Glows.Remove(player);
            }

            // Settings are read again on every check, so configuration changes show up within one
            // interval.
            if (carrying && existing is not null && existing.Alive)
                Apply(existing);
        }

        // Catches players destroyed since the last check, which `GetAllPlayers` no longer returns.
        Gone.Clear();
        foreach ((Player player, Glow glow) in Glows)
            if (!player || !glow.Alive)
                Gone.Add(player);

        foreach (Player player in Gone)
        {
            // Players come and go all session — the dictionary never forgets on its own.
            if (Glows.TryGetValue(player, out Glow? glow)
                && glow.Holder)
                Object.Destroy(glow.Holder);

            Glows.Remove(player);
        }
    }

    /// Every frame, for every lit player: the fill light goes toward the camera on the level plane,
    /// `FillDistance` from the player and `FillHeight` up. With the camera straight above, it goes in front
    /// of the player.
    private static void PlaceFills()
    {
        Camera? camera = Utils.GetMainCamera();
        if (!camera)
            return;

        Vector3 eye = camera.transform.position;

        foreach ((Player player, Glow glow) in Glows)
        {
            if (!player || !glow.Alive)
                continue;

            Vector3 body = player.transform.position;
            Vector3 toEye = eye - body;
            toEye.y = 0f;
            // Below 0.1 m of level distance the direction is unreliable, so the player's forward
            // direction is used.
            toEye = toEye.sqrMagnitude > 0.01f ? toEye.normalized : player.transform.forward;

            glow.Fill.transform.position = body + toEye * FillDistance + Vector3.up * FillHeight;
        }
    }

    /// The lights, under one holder that is a child of the player: the main light at `GlowHeight`, the fill
    /// light in front, moved every frame by `PlaceFills`.
    private static Glow Make(Player player)
    {
        GameObject holder = new("TempestRite_Luminary");
        holder.transform.SetParent(player.transform, false);

        GameObject mainObject = new("Glow");
        mainObject.transform.SetParent(holder.transform, false);
        mainObject.transform.localPosition = new Vector3(0f, GlowHeight, 0f);

        Light  main   = mainObject.AddComponent<Light>();
        main.type     = LightType.Point;
        Style(main);

        GameObject fillObject = new("Fill");
        fillObject.transform.SetParent(holder.transform, false);
        // Starting position only; `PlaceFills` moves it on the next frame.
        fillObject.transform.localPosition = new Vector3(0f, FillHeight, FillDistance);

        Light  fill    = fillObject.AddComponent<Light>();
        fill.type      = LightType.Point;
        fill.range     = FillRange;
        fill.shadows   = LightShadows.None;
        Style(fill);

        Glow glow = new(holder, main, fill);
        Apply(glow);

        return glow;
    }
}
