using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>Hearth-Kindle: resting multipliers and the faster work of burning fires.</summary>
internal static class RestKindle
{
    /// <summary>
    /// Only the local player is reached, so each client applies the resting bonus to itself alone.
    /// </summary>
    internal static bool Reaches(Character character) => character && character == Player.m_localPlayer
        && WeatherState.Reaches(WeatherKind.HearthKindle, character.transform.position, 0f);

    // The multipliers are read each time rather than cached, so changing one of them in the
    // config takes effect straight away.
    internal static float Resting => Mathf.Max(1f, PluginConfig.KindleRestingMultiplier.Value);
    internal static float Rested => Mathf.Max(1f, PluginConfig.KindleRestedMultiplier.Value);

    internal static readonly SpedWork Work = new FireWork();

    /// <summary>
    /// A fireplace that gives heat works faster whilst it is burning.
    /// </summary>
    private sealed class FireWork(
            ) : SpedWork(WeatherKind.HearthKindle)
    {
        internal override float Speed => 1f;

        internal override bool ShowMotes => PluginConfig.ShowHearthKindleMotes.IsOn();

        internal override float? Takes(GameObject prefab)
        {
            if (!prefab.GetComponent<Fireplace>())
            {
                return null;
            }

            // Only a fireplace with a heat-giving area of its own is taken.
            foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                // The type is a flags value, so an area that mixes heat with other types still
                // counts.
                if ((area.m_type & EffectArea.Type.Heat) != 0)
                {
                    return 0.7f;
                }
            }

            return null;
        }

        internal override bool Busy(ZDO zdo, ZNetView view)
        {
            var fireplace = view.GetComponent<Fireplace>();
            // The explicit null test comes before Unity's overloaded check, which also treats a
            // destroyed component as false.
            return fireplace != null && fireplace && fireplace.IsBurning();
        }

        internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
        {
        }

        internal override Vector3 MotesAt(ZNetView view, Vector3 position) => position + (Vector3.up * 1.2f);
    }
}
