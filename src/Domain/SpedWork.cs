using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // one kind of work a weather kind speeds up: where it stands, how its prefab is read,
    // and how it is hurried.
    internal abstract class SpedWork
    {
        protected SpedWork(WeatherKind kind)
        {
            Kind = kind;
        }

        // the weather kind this work is sped by.
        internal WeatherKind Kind { get; }

        /// <summary>
        /// how many times faster than normal the work runs while its kind is active; 1 or less
        /// means no speedup.
        /// </summary>
        internal abstract float Speed { get; }
        /// <summary>
        /// only work that is actually sped can be owed lost time to make up.
        /// </summary>
        internal virtual bool CatchesUp => Speed > 1f;

        internal abstract bool ShowMotes { get; }
        internal virtual bool Glows(ZDO zdo, ZNetView view, bool busy)
        {
            return busy;
        }
        internal virtual int MotesEach => 1;
        internal virtual float MotesEvery => 4.5f;
        /// <summary>
        /// null where the prefab is not this work's; otherwise the height motes rise from it.
        /// </summary>
        internal abstract float? Takes(GameObject prefab);

        // the time, in seconds, the work's own state says it has been caught up to - none by default.
        internal virtual double? Since(ZDO zdo)
        {
            return null;
        }
        internal virtual Vector3 MotesAt(ZNetView view, Vector3 position)
        {
            var renderer = view.GetComponentInChildren<Renderer>();
            // the two null checks catch both a missing renderer and a destroyed one; either falls
            // back to half a unit above the spot.
            return renderer == null || !renderer ? position + Vector3.up * 0.5f : renderer.bounds.center;
        }
        internal abstract bool Busy(ZDO zdo, ZNetView view);
        /// <summary>
        /// seconds is extra time to add on top of the work's own clock, not the total elapsed.
        /// </summary>
        internal abstract void Hurry(ZDO zdo, ZNetView view, double seconds);
    }
}
