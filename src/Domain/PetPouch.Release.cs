using System;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// Where the held creatures sit when they are set down.
internal static partial class PetPouch
{
    private static System.Collections.Generic.List<Vector3> Spots(Player me, int count)
    {
        var center = me.transform.position;
        var mask = me.m_placeRayMask;
        // Facing angle in the XZ plane, measured from +x.
        var ahead = Mathf.Atan2(me.transform.forward.z, me.transform.forward.x);
        var spots = new System.Collections.Generic.List<Vector3>();
        foreach (var radius in Rings)
        {
            for (var n = 0; n < RingSpots && spots.Count < count; n++)
            {
                // Alternating to either side of the facing.
                var slot = (n + 1) / 2 * (n % 2 == 0 ? -1 : 1);
                var angle = ahead + slot * Mathf.PI * 2f / RingSpots;
                var probe = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (Stable(center, probe, mask, out var spot) && FarFrom(spots, spot))
                {
                    spots.Add(spot);
                }
            }

            // Outer rings are tried only when the inner ones could not fill every spot.
            if (spots.Count >= count)
            {
                break;
            }
        }

        // Whatever found no spot goes at the player's feet.
        while (spots.Count < count)
        {
            // These share one spot, so the Spread rule does not hold for them.
            spots.Add(center);
        }

        return spots;
    }

    // Ground the creature can stand on: upward-facing, level with its keeper, and dry.
    private static bool Stable(Vector3 here, Vector3 probe, int mask, out Vector3 spot)
    {
        spot = probe;
        // The ray runs from 2 above the player's height to 3 below. Normal y 0.8 limits slope to
        // about 37 degrees. The spot must be within 1.5 of the player's height, have no more than
        // 0.3 of liquid, be in sight of the player, and have 0.6-radius room 1.2 up.
        if (!Physics.Raycast(new Vector3(probe.x, here.y + 2f, probe.z), Vector3.down, out var hit, 5f, mask) ||
            hit.normal.y < 0.8f || Mathf.Abs(hit.point.y - here.y) > 1.5f ||
            Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All) > hit.point.y + 0.3f ||
            Physics.Linecast(here + Vector3.up, hit.point + Vector3.up, mask) ||
            Physics.CheckSphere(hit.point + Vector3.up * 1.2f, 0.6f, mask))
        {
            return false;
        }

        // Raised 0.1 so the spawn does not start inside the ground.
        spot = hit.point + Vector3.up * 0.1f;
        return true;
    }

    private static bool FarFrom(System.Collections.Generic.List<Vector3> spots, Vector3 spot)
    {
        foreach (var taken in spots)
        {
            if (Vector3.Distance(taken, spot) < Spread)
            {
                return false;
            }
        }

        return true;
    }

    // Not teleporting, and the area around the player has loaded.
    private static bool Settled(Player me)
    {
        // Releasing during a teleport or before the area loads could drop creatures into unloaded
        // ground.
        return !me.IsTeleporting() && ZNetScene.instance &&
               ZNetScene.instance.IsAreaReady(me.transform.position);
    }
}
