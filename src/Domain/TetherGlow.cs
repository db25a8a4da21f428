using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The Tether-Lock glow: the harpoon in its holder's hand glows while they're tethered, and the rope it fires glows
/// along its length. Cosmetic and client-side. An effect that breaks is guarded off for good, and whatever is already
/// glowing is put back first.
/// </summary>
internal static class TetherGlow
{
    /// <summary>
    /// Base glow colour for the light, the added emission and the darker end of the spark colours;
    /// the pulse adds a multiple of it to each material's own emission.
    /// </summary>
    private static readonly Color Blue = new(0.25f, 0.6f, 1f);
    /// <summary>
    /// Pale end of the spark colours and the colour that tint-only materials and line colours are
    /// lerped towards.
    /// </summary>
    private static readonly Color Pale = new(0.7f, 0.9f, 1f);

    private const string Feature = "Tether-Lock glow";
    private const string Name = "TempestRite_TetherGlow";
    /// <summary>
    /// Seconds between the tethered and harpoon checks, so the blessing query runs at most four
    /// times a second per player or rope, while the pulse still updates every frame.
    /// </summary>
    private const float CheckEvery = 0.25f;
    private const float SparkRate = 14f;
    private const float LightIntensity = 0.9f;
    private const float LightRange = 2.2f;
    private const string Emission = "_EmissionColor";
    private const string Tint = "_Color";
    private const float GlowLow = 0.12f, GlowHigh = 0.25f;
    // The rope has its own, brighter glow and a spark rate that follows its length.
    private const float RopeGlowLow = 0.25f, RopeGlowHigh = 0.45f, RopeTint = 0.35f, RopeSparksPerMeter = 1.2f, RopeSparksMax = 25f;

    /// <summary>
    /// Everything lit for one player, kept so that Remove can put every renderer back and destroy
    /// every material copy it made.
    /// </summary>
    private sealed class Held
    {
        internal Player Player;
        internal float NextCheck;
        internal GameObject Item;       // the harpoon we lit up
        internal GameObject Glow;       // under the item's largest mesh
        internal Light Light;
        /// <summary>
        /// Each renderer paired with the material array it had before, restored as a whole in
        /// Remove.
        /// </summary>
        internal readonly List<(Renderer Renderer, Material[] Original)> Renderers = [];
        /// <summary>
        /// Only the copies that have emission, each with its own emission colour, so the pulse adds
        /// to that colour instead of replacing it.
        /// </summary>
        internal readonly List<(Material Material, Color Emission)> Copies = [];
        /// <summary>
        /// Every material copy made, emissive or tinted; all of them are destroyed in Remove.
        /// </summary>
        internal readonly List<Material> Made = [];
    }

    /// <summary>
    /// Keyed by the equipment visual; entries for destroyed visuals are only dropped by Prune, at
    /// most every ten seconds.
    /// </summary>
    private static readonly Dictionary<VisEquipment, Held> Players = [];
    /// <summary>
    /// Cached per item hash, whether true or false; cleared only with the session.
    /// </summary>
    private static readonly Dictionary<int, bool> Harpoons = [];
    private static readonly List<VisEquipment> Gone = [];
    private static float _nextPrune;

    /// <summary>
    /// Puts back everything that is lit and forgets all state. Each entry is wrapped in its own
    /// try, so one broken entry can't stop the rest from being restored.
    /// </summary>
    internal static void ClearSession()
    {
        foreach (var held in Players.Values)
            try { Remove(held); } catch (System.Exception) { }
        Players.Clear();
        Harpoons.Clear();
        foreach (var rope in Ropes.Values)
            try
            {
                Dim(rope);
                if (rope.Sparks) Object.Destroy(rope.Sparks.gameObject);
            }
            catch (System.Exception) { }
        Ropes.Clear();
    }

    /// <summary>
    /// Kept lit for as long as the wearer is tethered and the thing in their right hand is a harpoon; the glow goes
    /// when either stops being true.
    /// </summary>
    internal static void Follow(VisEquipment visual)
    {
        // Non-player visuals are never tracked, so creatures holding harpoons never glow.
        if (!visual.m_isPlayer || PatchGuard.IsDisabled(Feature)) return;

        try
        {
            Prune();
            if (!Players.TryGetValue(visual, out var held)) Players[visual] = held = new Held { Player = visual.GetComponent<Player>() };
            if (Time.time >= held.NextCheck)
            {
                held.NextCheck = Time.time + CheckEvery;
                var item = visual.m_rightItemInstance;
                // Any failed condition removes the glow, so dropping the harpoon or losing the
                // tether both clear it within one check interval.
                if (!item || !IsHarpoon(visual.m_currentRightItemHash) || !BlessingPerks.Tethered(held.Player)) Remove(held);
                else if (held.Item != item || !held.Glow) Attach(held, item);
            }
            // Breath runs from 0 to 1 with a period of about 2.5 seconds (2π/2.5).
            if (held.Glow) Pulse(held, 0.5f + 0.5f * Mathf.Sin(Time.time * 2.5f));
        }
        catch (System.Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
            // After a failure the feature is disabled by the guard, and everything already lit is
            // restored here so nothing stays brightened with no one to dim it.
            ClearSession();
        }
    }

    private static bool IsHarpoon(int hash)
    {
        // Asked once per item hash of its prefab and remembered; anything that can't be read counts as "not a harpoon".
        if (hash == 0) return false;
        if (Harpoons.TryGetValue(hash, out var known)) return known;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        // A harpoon is any item whose attack applies the harpooned status effect; a missing
        // ObjectDB or prefab gives false, and that false is also cached.
        known = drop && drop.m_itemData?.m_shared?.m_attackStatusEffect is SE_Harpooned;
        Harpoons[hash] = known;
        return known;
    }

    /// <summary>
    /// Puts the glow on the harpoon: a child centred on its largest mesh carrying a small light and sparks, and
    /// brightened copies of the harpoon's own materials.
    /// </summary>
    private static void Attach(Held held, GameObject item)
    {
        // Clears any earlier glow first, so swapping from one harpoon to another never leaves
        // stale materials or a second glow object.
        Remove(held);
        held.Item = item;
        // The glow sits on the largest rendered mesh of the item.
        MeshFilter head = null;
        var longest = 0f;
        foreach (var filter in item.GetComponentsInChildren<MeshFilter>())
        {
            if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>()) continue;
            // Compared by squared diagonal of the local bounds, so it picks the biggest mesh and
            // needs no square root.
            var reach = filter.sharedMesh.bounds.size.sqrMagnitude;
            if (reach <= longest) continue;
            longest = reach;
            head = filter;
        }
        var part = head ? head.transform : item.transform;
        // With no usable mesh, a 0.3 m box at the item's origin is used.
        var bounds = head ? head.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.3f);

        var glow = new GameObject(Name);
        // A child of the part takes on the part's scale.
        glow.transform.SetParent(part, false);
        // The mesh bounds are in the part's local space, so the centre can be used as the local
        // position unchanged.
        glow.transform.localPosition = bounds.center;
        held.Glow = glow;
        Sparks(glow, bounds.size);

        held.Light = glow.AddComponent<Light>();
        held.Light.type = LightType.Point;
        held.Light.color = Blue;
        held.Light.range = LightRange;
        held.Light.intensity = LightIntensity;
        held.Light.shadows = LightShadows.None;

        Brighten(held, item);
    }

    /// <summary>
    /// Swaps the harpoon's materials for copies: one with emission has it switched on and pulsed, one with only a tint
    /// has blue folded into it, and one with neither is left as it was.
    /// </summary>
    private static void Brighten(Held held, GameObject item)
    {
        // Inactive children are included, so parts hidden at the moment are brightened too and
        // later restored.
        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            // Skip particle renderers and what belongs to the effect itself.
            if (!renderer || renderer is ParticleSystemRenderer || renderer.transform.IsChildOf(held.Glow.transform)) continue;
            var originals = renderer.sharedMaterials;
            // A clone, so the original array stays intact for Remove to put back.
            var lit = (Material[])originals.Clone();
            var changed = false;
            for (var i = 0; i < originals.Length; i++)
            {
                var original = originals[i];
                if (!original) continue;
                var copy = new Material(original);
                if (copy.HasProperty(Emission))
                {
                    copy.EnableKeyword("_EMISSION");
                    held.Copies.Add((copy, original.GetColor(Emission)));
                }
                else if (copy.HasProperty(Tint))
                    copy.SetColor(Tint, Color.Lerp(original.GetColor(Tint), Pale, 0.2f));
                else
                {
                    // A copy with neither property would change nothing, so it is discarded and
                    // that slot keeps the original.
                    Object.Destroy(copy);
                    continue;
                }
                held.Made.Add(copy);
                lit[i] = copy;
                changed = true;
            }
            // Renderers with nothing swapped are not recorded, so Remove only touches what was
            // actually changed.
            if (!changed) continue;
            held.Renderers.Add((renderer, originals));
            renderer.sharedMaterials = lit;
        }
    }

    private static void Pulse(Held held, float breath)
    {
        // The light ranges from 75% to 100% of LightIntensity, e.g. 0.675 to 0.9.
        if (held.Light) held.Light.intensity = LightIntensity * (0.75f + 0.25f * breath);
        var added = Blue * Mathf.Lerp(GlowLow, GlowHigh, breath);
        foreach (var (material, own) in held.Copies)
            if (material) material.SetColor(Emission, own + added);
    }

    // -- the rope ---------------------------------------------------------------------------------------

    private sealed class Rope
    {
        internal bool Fishing;
        internal bool Blessed;
        internal float NextCheck;
        /// <summary>
        /// Fractional sparks carried over between frames, so low rates still emit over time; reset
        /// to zero whenever the rope is dimmed.
        /// </summary>
        internal float Owed;
        internal LineRenderer Line;
        internal Material Original;      // the line's own material, put back when the glow goes
        internal Material Lit;           // its copy, ours to destroy
        internal bool Glows;             // the copy carries emission, so it's pulsed rather than tinted
        internal Color OwnEmission;      // what the line already glowed, added to rather than replaced
        internal Color StartColor, EndColor;   // its colours to start with, for a line that has no material to change
        /// <summary>
        /// True when the start and end colours were changed instead of a material; Dim restores
        /// them only in that case.
        /// </summary>
        internal bool Tinted;
        internal ParticleSystem Sparks;
    }

    private static readonly Dictionary<LineConnect, Rope> Ropes = [];
    private static readonly List<LineConnect> RopesGone = [];
    /// <summary>
    /// Shared scratch buffer, grown to the next power of two (a 33-point rope gives 64) and never
    /// shrunk.
    /// </summary>
    private static Vector3[] _points = new Vector3[32];

    /// <summary>
    /// A rope lit up while its peer player is tethered, and put back as it was otherwise. Fishing lines are never touched.
    /// </summary>
    internal static void FollowLine(LineConnect connect)
    {
        if (PatchGuard.IsDisabled(Feature)) return;

        try
        {
            Prune();
            var line = connect.m_lineRenderer;
            if (!line) return;
            // Whether a rope is a fishing line is decided once, when it is first seen.
            if (!Ropes.TryGetValue(connect, out var rope)) Ropes[connect] = rope = new Rope { Fishing = connect.GetComponentInParent<FishingFloat>() != null, Line = line };
            if (rope.Fishing) return;

            if (Time.time >= rope.NextCheck)
            {
                rope.NextCheck = Time.time + CheckEvery;
                rope.Blessed = BlessingPerks.Tethered(Peer(connect));
            }
            // Fewer than two points means no segment to place sparks on.
            if (!rope.Blessed || !line.enabled || line.positionCount < 2)
            {
                Dim(rope);
                rope.Owed = 0f;
                return;
            }
            // Lit only once; afterwards each frame just pulses it and emits sparks.
            if (!rope.Lit && !rope.Tinted) Light(rope, line);
            Shine(rope, line);
        }
        catch (System.Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
            ClearSession();
        }
    }

    private static Player Peer(LineConnect connect)
    {
        // With no valid network view or scene there is no peer, and a null player is passed to the
        // tethered check.
        var zdo = connect.m_nview && connect.m_nview.IsValid() ? connect.m_nview.GetZDO() : null;
        if (zdo == null || !ZNetScene.instance) return null;
        var peer = ZNetScene.instance.FindInstance(zdo.GetZDOID(connect.m_linePeerID));
        return peer ? peer.GetComponent<Player>() : null;
    }

    /// <summary>
    /// The line lights up through a copy of the material it already has: its emission is switched on and pulsed, or
    /// failing that blue is folded into its tint. A line with no usable material has its colours tinted instead.
    /// </summary>
    private static void Light(Rope rope, LineRenderer line)
    {
        var original = line.sharedMaterial;
        if (original)
        {
            var copy = new Material(original) { name = original.name + " (Tether-Lock)" };
            if (copy.HasProperty(Emission))
            {
                copy.EnableKeyword("_EMISSION");
                rope.Glows = true;
                rope.OwnEmission = original.GetColor(Emission);
            }
            else if (copy.HasProperty(Tint))
                copy.SetColor(Tint, Color.Lerp(original.GetColor(Tint), Pale, RopeTint));
            else
            {
                Object.Destroy(copy);
                copy = null;
            }
            if (copy)
            {
                rope.Original = original;
                rope.Lit = copy;
                line.sharedMaterial = copy;
            }
        }
        // Also reached when the line's material has neither property.
        if (!rope.Lit)
        {
            rope.StartColor = line.startColor;
            rope.EndColor = line.endColor;
            line.startColor = Color.Lerp(rope.StartColor, Pale, RopeTint);
            line.endColor = Color.Lerp(rope.EndColor, Pale, RopeTint);
            rope.Tinted = true;
        }

        if (rope.Sparks) return;
        var sparks = new GameObject("TempestRite_TetherRopeSparks");
        // Parented to the line, so the emitter is carried along with it.
        sparks.transform.SetParent(line.transform, false);
        // A rate of zero means the particle system emits nothing by itself; Shine emits every
        // spark by hand.
        rope.Sparks = Sparks(sparks, Vector3.zero, 0f);
        if (!rope.Sparks) return;
        // Each spark is placed on the line by hand, so the emitter shape is switched off.
        var shape = rope.Sparks.shape;
        shape.enabled = false;
        var main = rope.Sparks.main;
        main.maxParticles = 60;
        // Shine places each spark by world position, so the rope's sparks simulate in world space.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
    }

    private static void Dim(Rope rope)
    {
        var line = rope.Line;
        if (rope.Lit)
        {
            // The original is put back only if our copy is still on the line, so a material
            // something else set meanwhile isn't overwritten.
            if (line && line.sharedMaterial == rope.Lit) line.sharedMaterial = rope.Original;
            Object.Destroy(rope.Lit);
        }
        rope.Lit = null;
        rope.Original = null;
        rope.Glows = false;
        if (rope.Tinted && line)
        {
            line.startColor = rope.StartColor;
            line.endColor = rope.EndColor;
        }
        rope.Tinted = false;
    }

    private static void Shine(Rope rope, LineRenderer line)
    {
        if (rope.Glows && rope.Lit) rope.Lit.SetColor(Emission, rope.OwnEmission + Blue * Mathf.Lerp(RopeGlowLow, RopeGlowHigh, 0.5f + 0.5f * Mathf.Sin(Time.time * 2.5f)));
        if (!rope.Sparks) return;
        var points = line.positionCount;
        if (_points.Length < points) _points = new Vector3[Mathf.NextPowerOfTwo(points)];
        line.GetPositions(_points);
        // Into world space — not every line draws in it.
        if (!line.useWorldSpace)
            for (var i = 0; i < points; i++) _points[i] = line.transform.TransformPoint(_points[i]);
        // The spark rate comes from the rope's length, and each spark lands somewhere along a random segment.
        var length = 0f;
        for (var i = 1; i < points; i++) length += Vector3.Distance(_points[i - 1], _points[i]);
        // Sparks per second are length × 1.2 capped at 25, e.g. a 10 m rope gives 12 a second and
        // anything from about 21 m gives 25.
        rope.Owed += Mathf.Min(RopeSparksMax, length * RopeSparksPerMeter) * Time.deltaTime;
        while (rope.Owed >= 1f)
        {
            // Integer Range excludes the upper bound, so gap + 1 is always a valid point.
            var gap = Random.Range(0, points - 1);
            rope.Sparks.Emit(new ParticleSystem.EmitParams { position = Vector3.Lerp(_points[gap], _points[gap + 1], Random.value), velocity = Random.insideUnitSphere * 0.08f + Vector3.up * 0.05f, applyShapeToPosition = false }, 1);
            rope.Owed -= 1f;
        }
    }

    // -- the sparks -------------------------------------------------------------------------------------

    /// <summary>
    /// Sparks scattered through an emitter box of the given size, drawn with the shared ember material.
    /// </summary>
    private static ParticleSystem Sparks(GameObject glow, Vector3 size, float rate = 14f)
    {
        var material = DomainVisuals.EmberMaterial();
        // Returns null with no component added when the ember material isn't available; callers
        // check for that.
        if (!material) return null;
        var sparks = glow.AddComponent<ParticleSystem>();
        // Stopped before being configured, since some main-module settings can't be changed while
        // the system is playing.
        sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = sparks.main;
        main.loop = true;
        main.duration = 5f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.12f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
        main.startColor = new ParticleSystem.MinMaxGradient(Blue, Pale);
        main.gravityModifier = -0.02f;          // drifts up
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        // Shape scaling, so the emitter box follows the scale of the part it hangs from.
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.maxParticles = 40;
        var emission = sparks.emission;
        emission.rateOverTime = rate;
        var shape = sparks.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = size;
        // ...and a little noise, so they wander rather than rise in straight lines.
        var noise = sparks.noise;
        noise.enabled = true;
        noise.strength = 0.08f;
        noise.frequency = 0.6f;
        // fade in, hold, fade out
        var fade = new Gradient();
        fade.SetKeys(
            [new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)],
            [new GradientAlphaKey(0f, 0f), new GradientAlphaKey(LightIntensity, 0.15f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f)]);
        var lifetime = sparks.colorOverLifetime;
        lifetime.enabled = true;
        lifetime.color = new ParticleSystem.MinMaxGradient(fade);
        var renderer = glow.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        sparks.Play();
        return sparks;
    }

    /// <summary>
    /// Safe to call repeatedly: everything is nulled and cleared, so a second call does nothing.
    /// </summary>
    private static void Remove(Held held)
    {
        if (held.Glow) Object.Destroy(held.Glow);
        foreach (var (renderer, original) in held.Renderers)
            if (renderer) renderer.sharedMaterials = original;
        held.Renderers.Clear();
        foreach (var material in held.Made) if (material) Object.Destroy(material);
        held.Made.Clear();
        held.Copies.Clear();
        held.Glow = null;
        held.Light = null;
        held.Item = null;
    }

    private static void Prune()
    {
        // Runs at most every ten seconds. Destroyed Unity objects compare as null, which is how
        // stale keys are found.
        if (Time.time < _nextPrune) return;
        _nextPrune = Time.time + 10f;
        Gone.Clear();
        foreach (var visual in Players.Keys) if (!visual) Gone.Add(visual);
        foreach (var visual in Gone) Players.Remove(visual);
        // Ropes whose lines have since been destroyed are dropped too.
        RopesGone.Clear();
        foreach (var line in Ropes.Keys) if (!line) RopesGone.Add(line);
        foreach (var line in RopesGone) Ropes.Remove(line);
    }
}
