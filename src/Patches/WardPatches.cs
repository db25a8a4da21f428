/*
 * Makes player-built pieces, and players when the sanctuary setting is on, untouchable inside a
 * Sovereign Ward reach, and shows a blue shimmer with a ward sound where a protected piece is hit.
 * On the owning peer damage to protected pieces is skipped and a rate-limited flash RPC is
 * broadcast; each client near the point plays the sound and runs a short shimmer coroutine on the
 * piece. Hostile projectiles are tracked as they near the reach and destroyed once inside it. The
 * static dictionaries hold per-session state, cleared by ClearSession and swept once they reach
 * PruneAbove entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches;

internal static class WardPatches
{
    private static readonly Color WardBlue = new(0.30f, 0.60f, 1.00f);

    private const string Feature = "Sovereign Ward Rite";

    /// <summary>
    /// At most one glow per piece every 0.3 s; the shimmer rises over 0.06 s and fades over 0.6 s,
    /// and is only shown to players within 80 units.
    /// </summary>
    private const float GlowInterval = 0.3f;
    private const float GlowRise = 0.06f;
    private const float GlowFade = 0.6f;
    private const float GlowStrength = 1.5f;
    private const float GlowSeen = 80f;
    /// <summary>
    /// A projectile first seen already inside the reach flies on for 0.1 s before it crumbles;
    /// WatchMargin widens the reach check so projectiles are watched before they enter.
    /// </summary>
    private const float CrumbleAfter = 0.1f;
    private const float WatchMargin = 20f;
    /// <summary>
    /// Size at which each tracking dictionary is swept for stale entries before a new one is added.
    /// </summary>
    private const int PruneAbove = 128;

    private static readonly Dictionary<ZDOID, float> LastGlow = new();
    /// <summary>
    /// Faded, GlowGone and Gone collect keys to drop, because a dictionary cannot be changed while
    /// it is enumerated.
    /// </summary>
    private static readonly List<ZDOID> Faded = new();
    private static readonly Dictionary<WearNTear, Coroutine> Glowing = new();
    private static readonly List<WearNTear> GlowGone = new();
    private static readonly Dictionary<Projectile, float> Watched = new();
    private static readonly List<Projectile> Gone = new();

    /// <summary>
    /// Every ward check passes through here, so disabling the feature turns off all protection at
    /// once, the player sanctuary included.
    /// </summary>
    private static bool Warded(Vector3 position)
    {
        if (PatchGuard.IsDisabled(Feature)) return false;
        return WeatherState.Reaches(WeatherKind.SovereignWard, position, 0f);
    }

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<ZDOID, Vector3>("TempestRite_WardFlash", RPC_Glow);
    }

    /// <summary>
    /// The flash effect cache is not reset here, so WardFlash looks it up only once.
    /// </summary>
    internal static void ClearSession()
    {
        Watched.Clear();
        LastGlow.Clear();
        Glowing.Clear();
    }

    /// <summary>
    /// Only pieces with a Piece component placed by a player are protected; other WearNTear objects
    /// in the reach take damage as usual.
    /// </summary>
    private static bool Protects(WearNTear piece)
    {
        if (!Warded(piece.transform.position)) return false;
        Piece placed = piece.GetComponent<Piece>();
        return placed && placed.IsPlacedByPlayer();
    }

    private static void Glow(ZDOID piece, Vector3 point)
    {
        if (ZRoutedRpc.instance == null) return;
        float now = Time.time;
        // Hits on one piece at 10.0 s and 10.2 s send one flash; a hit at 10.35 s sends the next.
        if (LastGlow.TryGetValue(piece, out float last) && now - last < GlowInterval) return;
        // Entries older than the interval no longer block a flash, so dropping them changes
        // nothing but the dictionary's size.
        if (LastGlow.Count >= PruneAbove)
        {
            foreach (KeyValuePair<ZDOID, float> glow in LastGlow)
                if (now - glow.Value >= GlowInterval) Faded.Add(glow.Key);
            foreach (ZDOID piece2 in Faded) LastGlow.Remove(piece2);
            Faded.Clear();
        }

        LastGlow[piece] = now;
        // Target 0L sends the flash to every peer, so each client decides locally whether it is
        // close enough to show it.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_WardFlash", piece, point);
    }

    private static void RPC_Glow(long sender, ZDOID id, Vector3 point)
    {
        try
        {
            Player local = Player.m_localPlayer;
            if (!local || Vector3.Distance(local.transform.position, point) > GlowSeen) return;

            Sound(point);

            GameObject pieceObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            if (!pieceObject || !pieceObject.TryGetComponent(out WearNTear piece) || !piece) return;

            // A new hit restarts the shimmer: the running one is stopped before its reset, and the
            // new coroutine sets and later resets the same material values.
            if (Glowing.TryGetValue(piece, out Coroutine running) && running != null)
                piece.StopCoroutine(running);

            if (Glowing.Count >= PruneAbove)
            {
                foreach (WearNTear key in Glowing.Keys)
                    if (!key) GlowGone.Add(key);
                foreach (WearNTear key in GlowGone) Glowing.Remove(key);
                GlowGone.Clear();
            }

            Glowing[piece] = piece.StartCoroutine(Shimmer(piece));
        }
        catch (Exception e)
        {
            PatchGuard.Fail(Feature, e);
        }
    }

    private static IEnumerator Shimmer(WearNTear piece)
    {
        GameObject target = piece.gameObject;
        float start = Time.time;
        while (true)
        {
            float age = Time.time - start;
            if (age >= GlowRise + GlowFade) break;

            // Brightness rises linearly to 1, falls linearly to 0, then is squared: at age 0.03 s
            // it is 0.5 squared, 0.25, and at 0.36 s it is 1 − 0.3/0.6 = 0.5, again 0.25.
            float light = age < GlowRise
                ? age / GlowRise
                : 1f - (age - GlowRise) / GlowFade;
            light *= light;

            MaterialMan.instance.SetValue(target, ShaderProps._EmissionColor, WardBlue * (GlowStrength * light), false);
            MaterialMan.instance.SetValue(target, ShaderProps._Color,
                Color.Lerp(Color.white, WardBlue, GlowFade * light), false);
            yield return null;
        }

        // After 0.66 s the material overrides are cleared and the piece leaves Glowing.
        MaterialMan.instance.ResetValue(target, ShaderProps._Color);
        MaterialMan.instance.ResetValue(target, ShaderProps._EmissionColor);
        Glowing.Remove(piece);
    }

    private static void Sound(Vector3 point)
    {
        // Uses the ward stone's flash effect for its sound only: renderers and lights of each
        // spawned object are switched off, and objects holding no ZSFX are destroyed.
        EffectList flash = WardFlash();
        if (flash == null) return;
        foreach (GameObject effect in flash.Create(point, Quaternion.identity))
        {
            if (!effect) continue;
            foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (Light light in effect.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            if (!effect.GetComponentInChildren<ZSFX>(true))
                UnityEngine.Object.Destroy(effect);
        }
    }

    private static EffectList _flash;
    private static bool _flashLooked;

    private static EffectList WardFlash()
    {
        if (_flashLooked) return _flash;
        if (!ZNetScene.instance) return null;
        // Set before the search, so a missing prefab gives one warning and later calls return null
        // without retrying; before ZNetScene exists nothing is cached.
        _flashLooked = true;

        GameObject guardStone = ZNetScene.instance.GetPrefab("guard_stone");
        if (guardStone && guardStone.GetComponent<PrivateArea>() is { m_flashEffect: not null } area && area)
            _flash = area.m_flashEffect;
        else
            Plugin.ModLogger.LogWarning(
                "Sovereign Ward Rite: found no ward to take its sound from; hits on warded pieces will be silent.");
        return _flash;
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
    private static class Hits
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            try
            {
                ZNetView nview = __instance.m_nview;
                // Only the owner decides; other peers let the original run, and a piece already at
                // zero health is left to the game.
                if (!nview || !nview.IsValid() || !nview.IsOwner()) return true;
                if (nview.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) <= 0f
                    || !Protects(__instance))
                    return true;

                // Resistances are applied only to find the modifier for the floating text, which
                // shows 0 damage; the damage total just decides whether a glow is sent.
                hit.ApplyResistance(__instance.m_damages, out HitData.DamageModifier modifier);
                float damage = hit.GetTotalDamage();
                DamageText.instance.ShowText(modifier, hit.m_point, 0f, false);

                // A glow needs real damage, a piece that triggers wards and an attacker, so damage
                // with no attacker stays silent.
                if (damage > 0f && __instance.m_triggerPrivateArea && hit.GetAttacker())
                    Glow(nview.GetZDO().m_uid, hit.m_point);
                // Skipping the original means the piece's health is never reduced.
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    private static class Pieces
    {
        private static bool Prefix(WearNTear __instance, ref bool __result)
        {
            try
            {
                // Reporting false with the original skipped leaves a protected piece undamaged by
                // this path as well.
                if (!Protects(__instance)) return true;
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                return true;
            }
        }
    }

    private static void Watch(Projectile projectile, float shotInside)
    {
        if (Watched.Count >= PruneAbove)
        {
            // Destroyed projectiles and ones that already hit are dropped from the watch list.
            foreach (Projectile tracked in Watched.Keys)
                if (!tracked || tracked.m_didHit) Gone.Add(tracked);
            foreach (Projectile tracked in Gone) Watched.Remove(tracked);
            Gone.Clear();
        }

        Watched[projectile] = shotInside;
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
    private static class Projectiles
    {
        private static bool Prefix(Projectile __instance)
        {
            try
            {
                if (__instance.m_didHit || !__instance.m_nview || !__instance.m_nview.IsValid()
                    || !__instance.m_nview.IsOwner())
                    return true;
                if (PatchGuard.IsDisabled(Feature)) return true;

                Character owner = __instance.m_owner;
                // Projectiles from players and tamed creatures are never stopped; one with no
                // owner is treated as hostile.
                if (owner && (owner is Player || owner.IsTamed())) return true;

                Vector3 position = __instance.transform.position;
                bool tracked = Watched.TryGetValue(__instance, out float shotInside);
                // -1 marks a projectile seen outside the reach; it gets no grace time once it
                // enters.
                if (!Warded(position))
                {
                    if (tracked)
                        Watched[__instance] = -1f;
                    else if (WeatherState.Reaches(WeatherKind.SovereignWard, position, WatchMargin))
                        Watch(__instance, -1f);
                    return true;
                }

                // First seen inside without having been seen outside, as when fired within the
                // reach: its time is stored and it keeps flying for now.
                if (!tracked)
                {
                    Watch(__instance, Time.time);
                    return true;
                }

                // First seen inside at 10.00 s, it flies until 10.10 s and is destroyed on the
                // first physics step after that; one marked -1 is destroyed on its first step
                // inside.
                if (shotInside >= 0f && Time.time - shotInside < CrumbleAfter) return true;

                Watched.Remove(__instance);
                __instance.m_didHit = true;
                __instance.m_hitEffects.Create(position, Quaternion.identity);
                ZNetScene.instance.Destroy(__instance.gameObject);
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class SafePlayers
    {
        private static bool Prefix(Character __instance)
        {
            try
            {
                // Players are shielded only when SovereignSanctuary is on, and only by the peer
                // that owns them; returning false drops the incoming damage entirely.
                if (__instance is not Player || !PluginConfig.SovereignSanctuary.IsOn()) return true;
                if (!__instance.m_nview || !__instance.m_nview.IsOwner()) return true;
                return !Warded(__instance.transform.position);
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                return true;
            }
        }
    }
}
