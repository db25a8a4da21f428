using System;
using LanleRel.TempestRite.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanleRel.TempestRite.Domain;

/// The lightning strike the giving of a blessing brings down on a player. A local copy of the game's own
/// incinerator lightning (`Incinerator.m_lightingAOEs`), with its damage, timer and networking stripped, so
/// it is only an effect.
internal static class BlessingLightning
{
    /// <summary>
    /// How long the copy lives before it is destroyed, in seconds.
    /// </summary>
    private const Single Seconds = 6f;

    private static GameObject? _prefab;

    /// The strike itself, seen and heard.
    internal static void Strike(Vector3 position)
    {
        Make(position, false);
    }

    /// Only the sound of it — renderers and lights are switched off.
    internal static void Thunder(Vector3 position)
    {
        Make(position, true);
    }

    private static void Make(Vector3 position, Boolean soundOnly)
    {
        GameObject? prefab = Prefab();
        if (!prefab)
            return;

        // Made under an inactive holder, so nothing on the copy wakes before the parts below are stripped.
        GameObject holder = new("TempestRite_Strike");
        // Objects instantiated under an inactive parent don't run Awake, so the networking parts
        // are removed before they can register.
        holder.SetActive(false);
        try
        {
            // A copy of a Unity prefab, so the prefab itself is never changed.
            GameObject strike = Object.Instantiate(prefab, position, Quaternion.identity, holder.transform);

            // No damage area and no timer of the prefab's own; the copy is destroyed below.
            Strip<Aoe>(strike);
            Strip<TimedDestruction>(strike);

            // Not networked: no synced transform, body or view, so the copy stays a local effect.
            Strip<ZSyncTransform>(strike);
            Strip<Rigidbody>(strike);
            // The network view is removed last, after the parts that depend on it.
            Strip<ZNetView>(strike);

            if (soundOnly)
            {
                foreach (Renderer renderer in strike.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;

                foreach (Light light in strike.GetComponentsInChildren<Light>(true))
                    light.enabled = false;
            }

            // Unparented with its world position kept, so destroying the holder doesn't take the
            // strike with it.
            strike.transform.SetParent(null, true);
            Object.Destroy(strike, Seconds);
        }
        finally
        {
            // Runs even on a throw, so no inactive holder is left behind.
            Object.Destroy(holder);
        }
    }

    private static void Strip<T>(GameObject strike) where T : Component
    {
        foreach (T component in strike.GetComponentsInChildren<T>(true))
            Object.DestroyImmediate(component);
    }

    /// Borrowed from the game — the first incinerator among the scene's prefabs carries the lightning.
    private static GameObject? Prefab()
    {
        // The cached prefab is reused until Unity destroys it, and then looked up again.
        if (_prefab)
            return _prefab;

        // Before the scene exists nothing is cached, so a later call can still find the prefab.
        if (!ZNetScene.instance)
            return null;

        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab || prefab.GetComponent<Incinerator>() is not { } incinerator || !incinerator.m_lightingAOEs)
                continue;

            _prefab = incinerator.m_lightingAOEs;
            break;
        }

        return _prefab;
    }
}
