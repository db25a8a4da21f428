using System;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The Circle of Obliteration's incinerator: guards the one standing at the
/// active circle's centre, and raises a pulsing light beam above the circle.
/// </summary>
internal static class ObliteratorBastion
{
    private const string Feature = "Obliterator bastion";
    private const string BeamFeature = "Obliterator beam";

    private const float BeamHeight = 600f;
    private const float BeamWidth = 2.4f;

    /// <summary>Buried just under its stand, so none of it reads as floating.</summary>
    private const float BeamSink = 2f;

    /// <summary>How wide the brightness swings - a living pulse, not a flicker.</summary>
    private const float PulseLow = 0.7f;
    private const float PulsePeriod = 3f;
    private const float PulseHigh = 1f;

    /// <summary>The incinerator's prefab hash.</summary>
    private static readonly int Prefab = "incinerator".GetStableHashCode();

    /// <summary>
    /// Whether <paramref name="piece"/> is the incinerator standing at the centre
    /// of the active circle.
    /// </summary>
    internal static bool Guards(Component piece)
    {
        if (!piece || PatchGuard.IsDisabled(Feature))
        {
            return false;
        }

        try
        {
            var radius = IncursionArena.Kind;
            if (radius == WeatherKind.None)
            {
                return false;
            }

            // Only right at the circle's centre.
            if (Utils.DistanceXZ(piece.transform.position, WeatherState.Position(radius)) >= 2f)
            {
                return false;
            }

            var view = piece.GetComponentInParent<ZNetView>();
            // The prefab is checked by its networked hash, so only the incinerator itself is
            // guarded and not every piece standing near the centre.
            return view && view.IsValid() && view.GetZDO().GetPrefab() == Prefab;
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
            return false;
        }
    }

    private static LightBeam _beam;
    private static WeatherKind _beamKind;

    internal static void ClearSession()
    {
        HideBeam();
    }

    /// <summary>
    /// Keeps the beam standing over the active circle, pulsing and facing the
    /// camera, and takes it down when there is none.
    /// </summary>
    internal static void Update()
    {
        if (PatchGuard.IsDisabled(BeamFeature))
        {
            return;
        }

        try
        {
            var arena = IncursionArena.Kind;
            if (arena == WeatherKind.None || !Player.m_localPlayer)
            {
                HideBeam();
                return;
            }

            var at = WeatherState.Position(arena) + Vector3.down * BeamSink;

            // Raised again after it was lost, the circle changed, or it moved.
            if (_beam == null || !_beam.Alive || _beamKind != arena ||
                Vector3.Distance(_beam.At, at) > BeamSink)
            {
                HideBeam();
                var tint = IncursionArena.Tint(arena);
                _beam = LightBeam.Make("TempestRite_ObliteratorBeam", at, BeamHeight, BeamWidth,
                    Color.Lerp(tint, Color.white, PulseLow), tint);
                _beamKind = arena;
            }

            // The wave goes from 0 to 1 and back once every PulsePeriod, so brightness swings
            // between 0.7 and 1 every 3 seconds.
            var wave = 0.5f + 0.5f * Mathf.Sin(Time.time * (2f * Mathf.PI / PulsePeriod));
            _beam.SetBrightness(Mathf.Lerp(PulseLow, PulseHigh, wave));
            _beam.Face();
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(BeamFeature, ex);
            HideBeam();
        }
    }

    private static void HideBeam()
    {
        // The kind is reset along with the beam, so the next update always raises a new one.
        _beam?.Destroy();
        _beam = null;
        _beamKind = WeatherKind.None;
    }
}
