using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// A blessing's lightning: a local copy of the incinerator's lightning effect,
    /// stripped of damage, timed removal and networking so it is purely cosmetic.
    /// The thunder variant hides renderers and lights and keeps only the sound.
    /// </summary>
    internal static class BlessingLightning
    {
        private static GameObject _prefab;
        private const float Seconds = 6f;

        internal static void Strike(Vector3 position) => Make(position, false);

        /// <summary>Only the sound of a strike at the given spot.</summary>
        internal static void Thunder(Vector3 position) => Make(position, true);

        private static void Make(Vector3 position, bool soundOnly)
        {
            GameObject prefab = Prefab();
            if (!prefab) return;
            // An inactive parent keeps the copy inactive, so none of its components run before
            // they are stripped.
            GameObject parent = new GameObject("TempestRite_Strike");
            parent.SetActive(false);
            try
            {
                GameObject strike = Object.Instantiate(prefab, position, Quaternion.identity, parent.transform);
                // Damage, timed removal, physics and networking are removed before the copy ever becomes active.
                Strip<Aoe>(strike);
                Strip<TimedDestruction>(strike);
                Strip<ZSyncTransform>(strike);
                Strip<Rigidbody>(strike);
                Strip<ZNetView>(strike);
                if (soundOnly)
                {
                    foreach (Renderer renderer in strike.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                    foreach (Light light in strike.GetComponentsInChildren<Light>(true)) light.enabled = false;
                }
                // Detaching makes the copy active in the scene with only the cosmetic parts left;
                // it is then removed after six seconds.
                strike.transform.SetParent(null, true);
                Object.Destroy(strike, Seconds);
            }
            finally
            {
                // The parent is destroyed even if stripping throws. In the normal case the strike
                // has already left it.
                Object.Destroy(parent);
            }
        }

        private static void Strip<T>(GameObject strike) where T : Component
        {
            // DestroyImmediate because Destroy waits until the end of the frame, by which time the
            // copy would already be active.
            foreach (T component in strike.GetComponentsInChildren<T>(true)) Object.DestroyImmediate(component);
        }

        private static GameObject Prefab()
        {
            // Once found, the prefab is cached. A failed search returns null and is tried again on
            // the next strike.
            if (_prefab) return _prefab;
            if (!ZNetScene.instance) return null;
            foreach (GameObject candidate in ZNetScene.instance.m_prefabs)
            {
                if (!candidate) continue;
                Incinerator incinerator = candidate.GetComponent<Incinerator>();
                if ((object)incinerator != null && incinerator.m_lightingAOEs)
                {
                    _prefab = incinerator.m_lightingAOEs;
                    break;
                }
            }
            return _prefab;
        }
    }
}
