/*
 * Defines three SpedWork kinds for the Taproot Surge: sap collectors, the Eitr refinery and
 * resource roots. Each recognises its prefab by component, reports whether an instance is busy,
 * and pushes stored progress forward by a number of seconds. The collector advances its product
 * time, the refinery its accumulated time through StationWork's smelter helpers, and the root its
 * level. StationWork also reads IsRefinery and skips the refinery, so only RefineryWork takes it.
 */
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// The Taproot Surge: sap collectors, the Eitr refinery and resource roots
// work faster while the rite reaches them.
internal static class TaprootFlow
{
    // The refinery is Smelter-shaped, so StationWork leaves it to this rite.
    internal static bool IsRefinery(GameObject prefab) =>
        prefab.name == "eitrrefinery";

    /// <summary>
    /// Collectors and the refinery use TaprootSpeedMultiplier, while roots use
    /// TaprootRootMultiplier.
    /// </summary>
    internal static readonly SpedWork Extracting = new ExtractorWork();
    internal static readonly SpedWork Refining = new RefineryWork();
    internal static readonly SpedWork Refilling = new RootWork();

    private sealed class ExtractorWork : SpedWork
    {
        public ExtractorWork() : base(WeatherKind.TaprootSurge) { }
        internal override float Speed => PluginConfig.TaprootSpeedMultiplier.Value;
        internal override bool ShowMotes => PluginConfig.ShowTaprootSurgeMotes.IsOn();

        /// <summary>
        /// Only a SapCollector on the prefab's root object counts.
        /// </summary>
        internal override float? Takes(GameObject prefab) =>
            prefab.GetComponent<SapCollector>() ? 1f : null;

        // Every collector glows for the rite.
        internal override bool Glows(ZDO zdo, ZNetView view, bool busy) => true;

        /// <summary>
        /// Each read gives a fresh random interval between 3 and 8 seconds.
        /// </summary>
        internal override float MotesEvery => UnityEngine.Random.Range(3f, 8f);

        internal override bool Busy(ZDO zdo, ZNetView view)
        {
            var collector = view.GetComponent<SapCollector>();
            // The collector is busy while below its maximum level and its linked root exists and
            // reports CanDrain(1f).
            return collector != null && collector
                && collector.GetLevel() < collector.m_maxLevel
                && collector.m_root && collector.m_root.CanDrain(1f);
        }

        // The collector's product clock is pushed forward.
        internal override void Hurry(ZDO zdo, ZNetView view, double seconds) =>
            zdo.Set(ZDOVars.s_product,
                zdo.GetFloat(ZDOVars.s_product, 0f) + (float)seconds);

        // The centre of all enabled mesh renderers, or a little above the
        // position when there are none.
        internal override Vector3 MotesAt(ZNetView view, Vector3 position)
        {
            // The total stays null until the first enabled renderer, so the bounds start from a
            // real mesh instead of growing from the origin.
            Bounds? total = null;
            foreach (var mesh in view.GetComponentsInChildren<MeshRenderer>())
            {
                if (!mesh || !mesh.enabled) continue;
                if (total.HasValue)
                {
                    var bounds = total.Value;
                    // Bounds is a struct, so the copy is grown and then stored back.
                    bounds.Encapsulate(mesh.bounds);
                    total = bounds;
                }
                else
                {
                    total = mesh.bounds;
                }
            }
            // With no enabled mesh renderers, the motes sit half a unit above the position.
            return total?.center ?? position + Vector3.up * 0.5f;
        }
    }

    private sealed class RefineryWork : SpedWork
    {
        public RefineryWork() : base(WeatherKind.TaprootSurge) { }
        internal override float Speed => PluginConfig.TaprootSpeedMultiplier.Value;
        internal override bool ShowMotes => PluginConfig.ShowTaprootSurgeMotes.IsOn();

        /// <summary>
        /// Both the refinery name and a Smelter on the root object are required.
        /// </summary>
        internal override float? Takes(GameObject prefab) =>
            TaprootFlow.IsRefinery(prefab) && prefab.GetComponent<Smelter>() ? 1f : null;

        /// <summary>
        /// The refinery follows the same busy and push rules as smelters, including the MaxOwed
        /// cap.
        /// </summary>
        internal override bool Busy(ZDO zdo, ZNetView view) => StationWork.SmelterBusy(view);

        internal override void Hurry(ZDO zdo, ZNetView view, double seconds) =>
            StationWork.SmelterHurry(zdo, seconds);
    }

    private sealed class RootWork : SpedWork
    {
        public RootWork() : base(WeatherKind.TaprootSurge) { }
        internal override float Speed => PluginConfig.TaprootRootMultiplier.Value;
        internal override bool ShowMotes => PluginConfig.ShowTaprootSurgeMotes.IsOn();

        /// <summary>
        /// Children are searched, inactive ones included, so a ResourceRoot below the root object
        /// still counts.
        /// </summary>
        internal override float? Takes(GameObject prefab) =>
            prefab.GetComponentInChildren<ResourceRoot>(true) ? 1.2f : null;

        internal override bool Busy(ZDO zdo, ZNetView view)
        {
            var root = view.GetComponentInChildren<ResourceRoot>();
            // A root at its maximum level is idle.
            return root != null && root && root.GetLevel() < root.m_maxLevel;
        }

        // The root's level regrows by its regen rate, up to its maximum.
        internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
        {
            var root = view.GetComponentInChildren<ResourceRoot>();
            if (root == null || !root) return;
            // An unset level reads as the maximum, so a root that has never been written is
            // treated as full.
            var level = zdo.GetFloat(ZDOVars.s_level, root.m_maxLevel);
            // For example, level 50 with a regen rate of 0.5 per second and 30 seconds pushed
            // gives 65, capped at m_maxLevel.
            zdo.Set(ZDOVars.s_level,
                Mathf.Min(root.m_maxLevel, level + root.m_regenPerSec * (float)seconds));
        }

        /// <summary>
        /// The motes go a fixed two units above the position, with no renderer lookup.
        /// </summary>
        internal override Vector3 MotesAt(ZNetView view, Vector3 position) =>
            position + Vector3.up * 2f;
    }
}
