using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>Shows domes through Valheim's own shield dome image effect, one hidden shield generator per dome.</summary>
    internal sealed class DomeSet
    {
        /// <summary>
        /// Seconds between searches for the image effect while none is found, so a missing effect
        /// is not searched for every frame.
        /// </summary>
        private const float FindInterval = 1f;

        private string _name;
        private readonly List<ShieldGenerator> _keys;
        private GameObject _holder;
        private ShieldDomeImageEffect _effect;
        private float _nextFind;
        /// <summary>
        /// _used counts domes added since Begin; _shown counts domes the effect held after the last
        /// End. Keys are reused by index, so dome i always uses _keys[i].
        /// </summary>
        private int _used;
        private int _shown;

        public DomeSet(string name) { _name = name; _keys = new List<ShieldGenerator>(); }

        internal void Begin() => _used = 0;

        internal void Add(Vector3 at, float radius, float fuel, float lastHit)
        {
            var effect = Effect();
            if (!effect) return; // if the image effect is gone the domes cannot be shown, so do not make one up

            // The pool only grows. A new key is made only when this pass shows more domes than any
            // pass before.
            if (_used >= _keys.Count) _keys.Add(NewKey());
            effect.SetShieldData(_keys[_used++], at, radius, fuel, lastHit);
        }

        internal void End()
        {
            // A dome that was shown last time but not this time must be taken away, otherwise it stays on the screen.
            if (_effect)
                for (var i = _used; i < _shown && i < _keys.Count; i++) _effect.RemoveShield(_keys[i]);
            // This runs even without an effect, so the count matches what was asked for this pass.
            _shown = _used;
        }

        internal void Clear()
        {
            // Nothing is on screen, so there is nothing to remove.
            if (_shown == 0) return;
            _used = 0;
            End();
        }

        /// <summary>The effect is rebuilt when you leave the world, so a stale one must not be kept and the new one looked for.</summary>
        private ShieldDomeImageEffect Effect()
        {
            if (_effect) return _effect;

            // A new or missing effect holds none of our shields, so nothing counts as shown and
            // End must not remove keys from it.
            _shown = 0;
            if (Time.time < _nextFind) return null;
            _nextFind = Time.time + FindInterval;

            _effect = Object.FindFirstObjectByType<ShieldDomeImageEffect>();
            return _effect;
        }

        private ShieldGenerator NewKey()
        {
            if (!_holder)
            {
                _holder = new GameObject(_name);
                // This must happen before any AddComponent, because components on an inactive
                // object get no Awake or Update.
                _holder.SetActive(false); // kept inactive so the generators added to it never run
                Object.DontDestroyOnLoad(_holder);
            }
            return _holder.AddComponent<ShieldGenerator>();
        }
    }
}
