using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// In the Ragnarok and Hoard-Bane arenas the characters that matter to the
// fight can fall off the arena's ground or walk out past its edge. Each
// check, such a character is put back inside the ring; one that keeps
// falling out is given up on: slain in place, or, if it is a shielded
// Hoard-Bane character, reported lost so it is called again.
internal static class ArenaRescue
{
    private const string Feature = "Arena rescue";
    private const float CheckInterval = 1f;
    private const float FallDepth = 4f;    // threshold below the ring's ground
    /// <summary>
    /// Used only when no solid ground is found below the character.
    /// </summary>
    private const float LostDepth = 60f;   // no ground found: this far below the water
    private const float EdgeSlack = 3f;    // the character's own width over the ring's edge
    private const int PutBackTries = 3;    // then it is given up on
    /// <summary>
    /// Seconds a character must stay inside the ring before its put-back count resets.
    /// </summary>
    private const float StayedFor = 20f;   // back in the ring this long: the count starts over
    private const float BackWithin = 0.5f; // put back within half the radius
    private const int PointTries = 20;

    // After giving up, this long before it is reported lost.
    private const float DieWait = 4f;
    /// <summary>
    /// Large enough to slay any character in a single hit.
    /// </summary>
    private const float KillDamage = 1e10f;

    private sealed class Tracked
    {
        internal int Tries;
        internal float LastOut;
        internal bool Told;
        internal float GaveUpAt = -1f;
    }

    /// <summary>
    /// Keyed by ZDO id, so the count survives a new instance. Entries are removed only when a
    /// ClearSession happens or the arena ends.
    /// </summary>
    private static readonly Dictionary<ZDOID, Tracked> Seen = new();
    private static float _nextCheck;

    internal static void ClearSession()
    {
        Seen.Clear();
        _nextCheck = 0;
    }

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature) || Time.time < _nextCheck) return;
        _nextCheck = Time.time + CheckInterval;
        try { Check(); }
        catch (System.Exception e) { PatchGuard.Fail(Feature, e); }
    }

    private static void Check()
    {
        var kind = IncursionArena.Kind;
        if (kind != WeatherKind.Ragnarok && kind != WeatherKind.HoardBane || !ZNetScene.instance)
        {
            Seen.Clear();
            return;
        }

        var center = WeatherState.Position(kind);
        var radius = Settings.PluginConfig.Radius(kind);
        foreach (var character in Character.GetAllCharacters())
        {
            if (!character || character.IsDead()) continue;
            var nview = character.m_nview;
            // Only the owner moves or slays a character, so two clients never rescue the same one
            // at once.
            if (!nview || !nview.IsValid() || !nview.IsOwner() || !Matters(character, kind)) continue;

            // The row, not the pointer: the spawn roll can make a new instance of
            // the same ZDO, which must not read as a new comer to bring back.
            var id = nview.GetZDO().m_uid;
            if (!Seen.TryGetValue(id, out var tracked)) Seen[id] = tracked = new Tracked();
            // Once a character has been given up on, it is never put back again for the rest of
            // the arena.
            if (tracked.GaveUpAt >= 0)
            {
                // Given up on: after a short wait, report it lost.
                if (!tracked.Told && Time.time - tracked.GaveUpAt >= DieWait)
                    TellLost(character, kind, tracked);
                continue;
            }

            if (!Out(character, center, radius))
            {
                // Back in the ring long enough: a later fall is a fall again.
                if (tracked.Tries > 0 && Time.time - tracked.LastOut >= StayedFor)
                    tracked.Tries = 0;
                continue;
            }

            tracked.LastOut = Time.time;
            // The fourth time out in a row (with PutBackTries at 3) is the one that leads to
            // giving up.
            if (++tracked.Tries <= PutBackTries)
            {
                Plugin.ModLogger.LogInfo(
                    $"{WeatherKinds.Name(kind)}: {character.name} fell out of the ring; put back ({tracked.Tries} of {PutBackTries}).");
                PutBack(character, center, radius);
                continue;
            }

            GiveUp(character, kind, center, radius, tracked);
        }
    }

    // Ragnarok's own boss; in Hoard-Bane the characters of the first two roles.
    private static bool Matters(Character character, WeatherKind kind) =>
        kind == WeatherKind.Ragnarok
            ? IncursionArena.IsRagnarokBoss(character)
            : HoardBaneArena.RoleOf(character) is 1 or 2;

    private static bool Out(Character character, Vector3 center, float radius)
    {
        var position = character.transform.position;
        // EdgeSlack adds 3 m, so with a radius of 30 a character counts as out past 33 m on the
        // horizontal plane.
        if (Utils.DistanceXZ(position, center) > radius + EdgeSlack) return true;

        // Below the ground right here: it fell off.
        var zone = ZoneSystem.instance;
        if (!zone) return false;
        return zone.GetSolidHeight(position, out var ground)
            ? position.y < ground - FallDepth
            : position.y < zone.m_waterLevel - LostDepth;
    }

    private static void TellLost(Character character, WeatherKind kind, Tracked tracked)
    {
        tracked.Told = true;
        var id = character.m_nview.GetZDO().m_uid;
        var routed = ZRoutedRpc.instance;
        routed?.InvokeRoutedRPC(kind == WeatherKind.Ragnarok
            ? "TempestRite_RagnarokLost" : "TempestRite_HoardBaneLost", id);
    }

    // Back onto the ring's ground, away from its rim. Its body's velocity is
    // stopped so it does not carry on the way it fell.
    private static void PutBack(Character character, Vector3 center, float radius)
    {
        var target = SafePoint(center, radius);
        character.transform.position = target;
        if (character.m_body) // not all Characters have a Rigidbody
        {
            character.m_body.position = target;
            // The rigidbody is moved as well, otherwise the physics step would put the character
            // back where it fell.
            character.m_body.linearVelocity = Vector3.zero;
        }
    }

    private static Vector3 SafePoint(Vector3 center, float radius)
    {
        var zone = ZoneSystem.instance;
        for (var t = 0; t < PointTries; t++)
        {
            // A random point within half the radius, for example 15 m for a 30 m ring. Points on
            // ground below the water level are rejected.
            var inside = Random.insideUnitCircle * (radius * BackWithin);
            var point = center + new Vector3(inside.x, 0, inside.y);
            if (zone && zone.GetSolidHeight(point, out var ground) && ground >= zone.m_waterLevel)
            {
                point.y = ground + 1f;
                return point;
            }
        }
        // After 20 failed tries the character goes 3 m north of the centre, at the ground height
        // or the centre's height, whichever is higher, plus 1 m.
        var fallback = center + Vector3.forward * 3f;
        fallback.y = (zone && zone.GetSolidHeight(fallback, out var top) ? Mathf.Max(top, center.y) : center.y) + 1f;
        return fallback;
    }

    // Given up on: slain in place. The blow counts as the local player's only
    // if they are alive inside the ring.
    private static void GiveUp(Character character, WeatherKind kind, Vector3 center, float radius,
        Tracked tracked)
    {
        // Set before anything else, so from now on the character is only waited on and reported,
        // never put back.
        tracked.GaveUpAt = Time.time;

        // A shielded Hoard-Bane character is not slain; it is reported lost
        // so it is called again.
        if (kind == WeatherKind.HoardBane && HoardBaneArena.IsShielded(character))
        {
            Plugin.ModLogger.LogWarning(
                $"Hoard-Bane Rite: {character.name} keeps falling out of the ring while shielded; it is called again.");
            TellLost(character, kind, tracked);
            return;
        }

        Plugin.ModLogger.LogWarning(
            $"{WeatherKinds.Name(kind)}: {character.name} keeps falling out of the ring; it is slain.");
        // Put back first, so the death and any drops happen inside the ring.
        PutBack(character, center, radius);
        if (HoardBaneArena.IsDormant(character))
        {
            // Clear the dormant flag before the blow.
            character.m_nview.GetZDO().Set(HoardBaneArena.Dormant, false);
        }

        var hit = new HitData { m_point = character.transform.position };
        hit.m_damage.m_damage = KillDamage;

        var player = Player.m_localPlayer;
        if (player && !player.IsDead()
            && Utils.DistanceXZ(player.transform.position, center) <= radius)
            hit.SetAttacker(player);

        character.Damage(hit);
    }
}
