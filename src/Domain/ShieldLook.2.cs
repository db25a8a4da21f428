using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>The shield held up around a boss that is energy-shielded, using the same effects as SE_Shield.</summary>
    internal static class ShieldLook
    {
        // How long a hit effect is left before it is destroyed.
        private const float HitSeconds = 3f;

        // Looked up in order; the first shield status effect found is used.
        private static readonly string[] Effects = { "GoblinShaman_shield", "Staff_shield" };

        private static SE_Shield _effect;
        private static bool _looked;

        private static readonly Dictionary<Character, GameObject[]> Shown = new();
        private static readonly List<Character> Gone = new();

        internal static void Clear()
        {
            foreach (var made in Shown.Values) Destroy(made);
            Shown.Clear();
        }

        internal static void Show(Character boss, bool shielded)
        {
            var has = Shown.TryGetValue(boss, out var made);
            // The state already matches, so repeated calls each frame create and destroy nothing.
            if (shielded == has) return;

            if (!shielded)
            {
                Destroy(made);
                Shown.Remove(boss);
                return;
            }

            var effect = Effect();
            // With no shield effect found, the boss is still recorded as shown with an empty set.
            // Later calls then do not retry, and removal still works.
            Shown[boss] = effect ? Make(effect.m_startEffects, boss, boss.GetCenterPoint(), attachAll: true) : System.Array.Empty<GameObject>();
        }

        /// <summary>
        /// Drops bosses that were destroyed or have died, since Show is never called for them with
        /// false.
        /// </summary>
        internal static void Prune()
        {
            Gone.Clear();
            // Removal waits for a second loop because Shown cannot change while its keys are being
            // enumerated.
            foreach (var boss in Shown.Keys)
                if (!boss || boss.IsDead()) Gone.Add(boss);

            foreach (var boss in Gone)
            {
                Destroy(Shown[boss]);
                Shown.Remove(boss);
            }
        }

        /// <summary>Played where a hit is turned away, and leaves no shield behind.</summary>
        internal static void Hit(Character boss, Vector3 at)
        {
            var effect = Effect();
            if (!effect) return;

            foreach (var made in Make(effect.m_hitEffects, boss, at, attachAll: false))
                if (made) Object.Destroy(made, HitSeconds);
        }

        private static SE_Shield Effect()
        {
            // A found effect is kept. If ObjectDB has gone since the last look, the cached value
            // is returned as it stands.
            if (_effect || (_looked && !ObjectDB.instance)) return _effect;
            if (!ObjectDB.instance) return null; // not set up, so no flare nor hits

            _looked = true;
            foreach (var name in Effects)
                if (ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) is SE_Shield shield) return _effect = shield;

            return null;
        }

        /// <summary>Copies the effects into the world, stripped of their networking and timed destruction.</summary>
        private static GameObject[] Make(EffectList effects, Character on, Vector3 at, bool attachAll)
        {
            var made = new List<GameObject>();
            // Used as the scale of copies whose entry asks for scaling, so the effect matches the
            // character's width.
            var size = on.GetRadius() * 2f;

            // Inactive so the network and timer parts can be stripped off before any of them wakes.
            var holder = new GameObject("TempestRite_Shield");
            holder.SetActive(false);

            try
            {
                foreach (var data in effects.m_effectPrefabs)
                {
                    if (!data.m_enabled || !data.m_prefab) continue;

                    // Created under the inactive holder at the hit point, with the character's
                    // rotation.
                    var copy = Object.Instantiate(data.m_prefab, at, on.transform.rotation, holder.transform);
                    Strip<ZSyncTransform>(copy);
                    Strip<ZNetView>(copy);
                    Strip<TimedDestruction>(copy);

                    if (data.m_scale) copy.transform.localScale = data.m_inheritParentScale ? on.transform.localScale * size : Vector3.one * size;
                    else if (data.m_inheritParentScale) copy.transform.localScale = on.transform.localScale;

                    // Shield copies always follow the boss. Hit copies follow it only where the
                    // entry asks to attach, and otherwise stay in the world. worldPositionStays
                    // keeps each copy where it was placed.
                    copy.transform.SetParent(attachAll || data.m_attach ? on.transform : null, worldPositionStays: true);
                    made.Add(copy);
                }
            }
            finally { Object.Destroy(holder); }

            return made.ToArray();
        }

        private static void Strip<T>(GameObject made) where T : Component
        {
            // DestroyImmediate so the components are gone before the copy is activated by its new
            // parent.
            foreach (var piece in made.GetComponentsInChildren<T>(true)) Object.DestroyImmediate(piece);
        }

        private static void Destroy(GameObject[] made)
        {
            foreach (var piece in made) if (piece) Object.Destroy(piece);
        }
    }
}
