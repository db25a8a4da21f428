using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

// Return the weapon you threw.
//
// A thrown weapon flies back to the hand it was thrown from, is picked up,
// and is equipped again when the hands are free for it.
namespace LanleRel.TempestRite.Domain;

internal static class TendrilReturn
{
    private const string Feature = "Tendril-Draw Rite";

    // Distance: how close counts as caught, and how close counts at once
    // right after the throw.
    const float AtOnce     = 2.5f;
    const float CatchDistance = 0.8f;
    const float TurnRate = 14f;
    const float TrailPerMeter = 14f;
    const float TrailFade     = 1.5f;
    const float EquipWaitSeconds = 3f;
    const float GiveUpSeconds = 20f;   // never chase an item forever

    static readonly Color Green = new(0.55f, 1f, 0.45f);
    static readonly Color Pale  = new(0.85f, 1f, 0.8f);

    static readonly List<Flight> Flights = new();

    private sealed class Flight(
        ItemDrop item, float started, Vector3 shaft, Vector3 middle,
        ParticleSystem trail)
    {
        internal ItemDrop Item     { get; } = item;
        internal float Started     { get; } = started;
        internal Vector3 Shaft     { get; } = shaft;
        internal Vector3 Middle    { get; } = middle;
        internal ParticleSystem Trail { get; } = trail;
    }

    // A bow or crossbow shot by the local player may cost no ammunition,
    // by the configured chance.
    internal static bool SavesAmmo(Humanoid shooter, ItemDrop.ItemData weapon)
    {
        if (!shooter || shooter != Player.m_localPlayer) return false;
        if (weapon == null || !Blessings.IsActive(WeatherKind.TendrilDraw))
            return false;

        var skill = weapon.m_shared.m_skillType;
        if (skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows)
            return false;

        var chance = Mathf.Clamp01(PluginConfig.TendrilAmmoChance.Value);
        return chance > 0f && UnityEngine.Random.value < chance;
    }

    internal static bool Returns(
        Character thrower, ItemDrop.ItemData item) =>
        thrower && thrower == Player.m_localPlayer
        && item != null && item.IsWeapon()
        && Blessings.IsActive(WeatherKind.TendrilDraw);

    // --- Flight setup ---------------------------------------------------------

    internal static void Dropped(ItemDrop item)
    {
        if (!item) return;

        var body = item.GetComponent<Rigidbody>();
        if (body)
        {
            // Kinematic, with velocity cleared, so physics does not move the weapon while Fly
            // places it each frame.
            body.linearVelocity = Vector3.zero;
            body.isKinematic = true;
        }

        SetColliders(item, false);

        var (shaft, middle) = Shape(item);
        ParticleSystem trail = null;
        // A failed trail is reported, but the flight still starts without one.
        try { trail = Trail(item.transform.TransformPoint(middle)); }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }

        Flights.Add(new Flight(
            item, Time.time, shaft, middle, trail));
    }

    // The axis of the asset and where its middle is, both taken off its
    // biggest mesh and given in the item's own frame.
    static (Vector3 shaft, Vector3 middle) Shape(ItemDrop item)
    {
        var root = item.transform;
        MeshFilter best = null;
        var most = 0f;
        foreach (var f in item.GetComponentsInChildren<MeshFilter>())
        {
            if (!f.sharedMesh) continue;
            // Meshes are ranked by the squared diagonal of their unscaled bounds.
            var sq = f.sharedMesh.bounds.size.sqrMagnitude;
            if (sq <= most) continue;
            most = sq;
            best = f;
        }
        // Without a mesh, the shaft is forward and the middle is the item's origin.
        if (!best) return (Vector3.forward, Vector3.zero);

        var box = best.sharedMesh.bounds;
        var size = Vector3.Scale(box.size, best.transform.lossyScale);
        // Picks the longest of the mesh's local axes after scaling. A size of (0.1, 1.2, 0.1)
        // gives up.
        var grid = size.x is { } x
                      && x >= size.y && x >= size.z ? Vector3.right
                 : size.y >= size.z ? Vector3.up : Vector3.forward;
        var world = best.transform.TransformDirection(grid).normalized;

        // The axis is turned to point away from the player.
        var held = Player.m_localPlayer;
        if (held && Vector3.Dot(world, root.position - held.transform.position)
                  < 0f) world = -world;

        return (root.InverseTransformDirection(world).normalized,
                root.InverseTransformPoint(best.transform.TransformPoint(box.center)));
    }

    // The trail is moved along with the weapon while it flies.
    static ParticleSystem Trail(Vector3 at)
    {
        var mat = DomainVisuals.EmberMaterial();
        if (!mat) return null;

        var node = new GameObject("TempestRite_TendrilTrail");
        node.transform.position = at;

        var ps = node.AddComponent<ParticleSystem>();
        // A newly added system may already be playing, and its duration can only be set while
        // stopped.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // Particles stay where they were laid down while the weapon moves on.
        var main = ps.main;
        main.loop = true;
        main.duration = 5f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
        main.startColor = new ParticleSystem.MinMaxGradient(Green, Pale);
        main.gravityModifier = -0.03f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 300;

        var emission = ps.emission;
        emission.rateOverTime = 10f;
        // Emits 14 particles for each metre the trail node is moved.
        emission.rateOverDistance = TrailPerMeter;

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.15f;

        var noise = ps.noise;
        noise.enabled = true;
        noise.strength = 0.15f;
        noise.frequency = CatchDistance;

        var fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.95f, 0.1f),
                    new GradientAlphaKey(0.5f, 0.6f),
                    new GradientAlphaKey(0f, 1f) });
        var clo = ps.colorOverLifetime;
        clo.enabled = true;
        clo.color = new ParticleSystem.MinMaxGradient(fade);

        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        sol.size = new ParticleSystem.MinMaxCurve(
            1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

        var r = node.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.sharedMaterial = mat;
        r.shadowCastingMode =
            UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        ps.Play();
        return ps;
    }

    static void EndTrail(Flight flight)
    {
        var t = flight.Trail;
        if (!t) return;
        // Existing particles are left to fade. Their lifetime is at most 1.1 s, under the 1.5 s
        // before the node is destroyed.
        t.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        UnityEngine.Object.Destroy(t.gameObject, TrailFade);
    }

    // True while this weapon is flying back.
    internal static bool IsReturning(ItemDrop item)
    {
        if (!item) return false;
        foreach (var flight in Flights)
            if (flight.Item == item) return true;
        return false;
    }

    // --- The flight -----------------------------------------------------------

    internal static void Update()
    {
        // Comes before the empty check so a pending equip is still handled after the last flight
        // ends.
        if (_toEquip != null) EquipCaught();

        if (Flights.Count == 0) return;
        if (PatchGuard.IsDisabled(Feature)) { LetAllGo(); return; }

        try { Fly(); }
        catch (Exception e)
        {
            PatchGuard.Fail(Feature, e);
            LetAllGo();
        }
    }

    static void Fly()
    {
        var held = Player.m_localPlayer;
        var gone = !held || held.IsDead();
        // Speed is floored at 1, so a zero or negative setting still brings the weapon back. At 1
        // and 60 fps the step is about 0.017 m.
        var step = Mathf.Max(1f, PluginConfig.TendrilReturnSpeed.Value)
                 * Time.deltaTime;

        // Walked backwards because flights are removed inside the loop; going forwards would skip
        // the entry after each removal.
        for (var i = Flights.Count - 1; i >= 0; i--)
        {
            var flight = Flights[i];
            var item = flight.Item;

            if (!item)
            {
                Flights.RemoveAt(i);
                EndTrail(flight);
                continue;
            }

            var zview = item.GetComponent<ZNetView>();
            if (!zview || !zview.IsValid())
            {
                Flights.RemoveAt(i);
                EndTrail(flight);
                continue;
            }

            // If the player is gone or dead, or the flight has run too long, the weapon is dropped
            // where it is, with its physics restored.
            if (gone || Time.time - flight.Started > GiveUpSeconds)
            {
                Flights.RemoveAt(i);
                EndTrail(flight);
                zview.ClaimOwnership();
                LetGo(item);
                continue;
            }

            // The item is moved from this client, so ownership is taken back whenever it has been
            // lost.
            if (!zview.IsOwner()) zview.ClaimOwnership();
            if (held.IsTeleporting())
            {
                // The flight waits until the player has arrived.
                continue;
            }

            var target = held.GetCenterPoint();
            var to = target - item.transform.position;
            var left = to.magnitude;

            // Within 0.1 s of the throw, anything up to 2.5 m counts as caught at once.
            var meet = left <= CatchDistance
                    || (left <= AtOnce
                        && Time.time - flight.Started < 0.1f);

            if (!meet)
            {
                // If this frame's step would cross the catch distance, the weapon counts as caught
                // instead of overshooting. With a speed of 10 and a 0.02 s frame, the step is 0.2,
                // so at 0.95 m left (0.15 beyond 0.8) it is caught.
                if (step >= left - CatchDistance)
                {
                    meet = true;
                }
                else
                {
                    var rb = item.transform;
                    rb.position = rb.position + to / left * step;

                    // Points away from the player, the way the shaft axis was flipped in Shape, so
                    // that end keeps facing away on the way back.
                    var toward = rb.position - target;
                    // Near the target this vector is close to zero and has no usable direction.
                    if (toward.sqrMagnitude > 0.0001f)
                    {
                        var aim = Quaternion.FromToRotation(
                            rb.TransformDirection(flight.Shaft),
                            toward.normalized) * rb.rotation;
                        // The blend factor 1 - e^(-14·dt) keeps the turn rate the same at any
                        // frame rate. At 60 fps it is about 0.21 per frame.
                        rb.rotation = Quaternion.Slerp(
                            rb.rotation, aim,
                            1f - Mathf.Exp(-TurnRate * Time.deltaTime));
                    }

                    if (flight.Trail)
                        flight.Trail.transform.position =
                            rb.TransformPoint(flight.Middle);
                }
            }

            if (meet)
            {
                Flights.RemoveAt(i);
                EndTrail(flight);

                item.transform.position = target;
                zview.ClaimOwnership();

                var stats = item.m_itemData;
                // Taken before Pickup, so whether to equip rests on the hands as they were at the
                // catch.
                var helpingHand = HandsFree(held);
                if (!held.Pickup(item.gameObject, true, false))
                {
                    // The pickup failed. The item is checked again, then set just above the player
                    // with physics back on so it drops there.
                    if (item)
                    {
                        item.transform.position =
                            held.transform.position + Vector3.up * 0.3f;
                        LetGo(item);
                    }
                }
                else if (helpingHand && !held.IsItemEquiped(stats))
                {
                    _toEquip = stats;
                    _toEquipUntil = Time.time + EquipWaitSeconds;
                }
            }
        }
    }

    static ItemDrop.ItemData _toEquip;
    static float _toEquipUntil;

    static void EquipCaught()
    {
        var player = Player.m_localPlayer;
        var item = _toEquip;

        // The pending equip is given up once the player is gone or dead, the window has passed,
        // the item has left the inventory, it is already equipped, or the hands are taken.
        if (!player || player.IsDead()
            || Time.time > _toEquipUntil
            || !player.GetInventory().ContainsItem(item)
            || player.IsItemEquiped(item) || !HandsFree(player))
        {
            _toEquip = null;
            return;
        }

        // Equipping only waits while attacking or dodging. It stays pending until the 3 s window
        // runs out.
        if (player.InAttack() || player.InDodge()) return;

        _toEquip = null;
        try { player.EquipItem(item, true); }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }

    static bool HandsFree(Player player)
    {
        return player.m_rightItem == null
            && player.m_hiddenRightItem == null
            && (player.m_leftItem == null || !player.m_leftItem.IsTwoHanded())
            && (player.m_hiddenLeftItem == null
                || !player.m_hiddenLeftItem.IsTwoHanded());
    }

    static void LetAllGo()
    {
        foreach (var flight in Flights)
        {
            EndTrail(flight);
            if (flight.Item) LetGo(flight.Item);
        }
        Flights.Clear();
    }

    static void LetGo(ItemDrop item)
    {
        SetColliders(item, true);
        var body = item.GetComponent<Rigidbody>();
        if (body) body.isKinematic = false;
    }

    // Children too; triggers are left alone.
    static void SetColliders(ItemDrop item, bool on)
    {
        // Includes inactive children.
        foreach (var c in item.GetComponentsInChildren<Collider>(true))
            if (!c.isTrigger) c.enabled = on;
    }
}
