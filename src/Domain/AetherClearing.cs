using System;
using LanleRel.TempestRite.Common;
using UnityEngine;
using PluginConfig = LanleRel.TempestRite.Settings.PluginConfig;

namespace LanleRel.TempestRite.Domain;

// Aether-Clear Rite is the Wisplight's own work, bigger.
//
// The Wisplight clears Mistland on its own: its status effect stands a ball
// carrying a ParticleSystemForceField and a Demister. This rite stands the
// same kind of ball and hands it the same parameters, copied field for field
// from the prefab the Wisplight uses -- SE_Demister.m_ballPrefab -- so the
// cleared area follows the configured radius instead of the Wisplight's.
//
// The ball is a local effect: it is not networked.
internal static class AetherClearing
{
    private const string Feature = "Aether-Clear Rite";
    private const float Lift = 1.5f; // above the carrier
    /// <summary>
    /// The Wisplight's item prefab name in ObjectDB.
    /// </summary>
    private const string WisplightItem = "Demister"; // SE_Demister

    private static GameObject _ball;
    private static ParticleSystemForceField _field;
    private static ParticleSystemForceField _template;
    /// <summary>
    /// Set once the lookup has been tried, whether or not it found anything, so a failed lookup is
    /// not repeated every tick. It is reset only by ClearSession.
    /// </summary>
    private static bool _templateLooked;

    internal static void ClearSession()
    {
        Remove();
        _template = null;
        _templateLooked = false;
    }

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature)) return;
        try { Run(); }
        catch (Exception e)
        {
            PatchGuard.Fail(Feature, e);
            // After a failure the ball is removed, so a half-built or orphaned ball does not stay
            // in the world.
            Remove();
        }
    }

    private static void Run()
    {
        const WeatherKind kind = WeatherKind.AetherClear;
        var at = WeatherState.Position(kind);
        // The ball exists only while the rite is active and not suspended at its position;
        // otherwise it is torn down every tick.
        if (!WeatherState.IsActive(kind) || WeatherState.Suspended(kind, at))
        {
            Remove();
            return;
        }

        var radius = PluginConfig.Radius(kind);
        var center = at + Vector3.up * Lift;

        // If the ball was destroyed by something else, it is rebuilt here, not only on the first
        // tick.
        if (!_ball || !_field) Place(center);

        if (_ball.transform.position != center) _ball.transform.position = center;
        // The endRange is written only after it drifts, so changing the configured radius takes
        // effect on the next tick.
        if (!Mathf.Approximately(_field.endRange, radius)) _field.endRange = radius;
    }

    // One ball, made inactive, given what it needs, and only then switched
    // on -- so Awake picks up the copied setup.
    private static void Place(Vector3 center)
    {
        Remove();

        var ball = new GameObject("TempestRite_AetherClear") { transform = { position = center } };
        // The ball is inactive while components are added, so the Demister's Awake runs only after
        // the field has been copied.
        ball.SetActive(false);
        var field = ball.AddComponent<ParticleSystemForceField>();
        Copy(Template(), field);
        ball.AddComponent<Demister>();
        ball.SetActive(true);

        _ball = ball;
        _field = field;
    }

    private static void Remove()
    {
        if (_ball) UnityEngine.Object.Destroy(_ball);
        _ball = null;
        _field = null;
    }

    // The Wisplight's own force field, looked up once and copied from. Nothing
    // of the Wisplight is asked to cooperate: this is ObjectDB's template and
    // we only read it.
    private static ParticleSystemForceField Template()
    {
        if (_templateLooked) return _template;
        // With no ObjectDB yet, the flag stays false so the lookup is tried again on a later call.
        if (!ObjectDB.instance) return null;
        _templateLooked = true;

        var wisplight = ObjectDB.instance.GetItemPrefab(WisplightItem);
        if (wisplight && wisplight.GetComponent<ItemDrop>() is { } itemDrop
            && itemDrop.m_itemData.m_shared.m_equipStatusEffect is SE_Demister equipped
            && equipped.m_ballPrefab
            && equipped.m_ballPrefab.GetComponentInChildren<Demister>(true) is { } demister)
            _template = demister.GetComponent<ParticleSystemForceField>();

        if (!_template)
            Plugin.ModLogger.LogWarning(
                "Aether-Clear Rite: the Wisplight's force field wasn't found; mist already there only fades.");
        return _template;
    }

    // Field for field, so the copy behaves as the one it copies.
    private static void Copy(ParticleSystemForceField from, ParticleSystemForceField to)
    {
        if (!from)
        {
            // With no template, the field is a sphere starting at the centre and reaching out to
            // the endRange that Run sets. The other settings keep Unity's defaults.
            to.shape = ParticleSystemForceFieldShape.Sphere;
            to.startRange = 0;
            return;
        }

        to.shape = from.shape;
        to.startRange = from.startRange;
        to.length = from.length;
        to.directionX = from.directionX;
        to.directionY = from.directionY;
        to.directionZ = from.directionZ;
        to.gravity = from.gravity;
        to.gravityFocus = from.gravityFocus;
        to.rotationSpeed = from.rotationSpeed;
        to.rotationAttraction = from.rotationAttraction;
        to.rotationRandomness = from.rotationRandomness;
        to.drag = from.drag;
        to.multiplyDragByParticleSize = from.multiplyDragByParticleSize;
        to.multiplyDragByParticleVelocity = from.multiplyDragByParticleVelocity;
        to.vectorField = from.vectorField;
        to.vectorFieldSpeed = from.vectorFieldSpeed;
        to.vectorFieldAttraction = from.vectorFieldAttraction;
    }
}
