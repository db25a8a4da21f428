/*
 * Defines three SpedWork seats under the Taproot Surge weather; each one takes its prefabs in
 * Takes, gates in Busy and writes ZDO edits in Hurry. The collector adds seconds straight onto its
 * stored product. The refinery reuses StationWork's smelter gate and capped clock edit. The root
 * raises its level at its own regeneration rate. The Pitch Bellows smelter seat also calls
 * IsRefinery, which keeps the refinery from being taken there as well.
 */
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The Taproot Surge's three seats: HARVEST -- sap collectors fill faster; DISTILL --
    /// the eitr refinery's accumulated time is padded; REPLENISH -- a resource root's
    /// level regrows faster.
    /// </summary>
    internal static class TaprootFlow
    {
        // --- HARVEST: the sap collector ---------------------------------------------------

        internal static readonly SpedWork Extracting = new ExtractorWork();

        /// <summary>The collector's work seat: busy while its level is below the maximum and
        /// its root can still be drained.</summary>
        private sealed class ExtractorWork : SpedWork
        {
            public ExtractorWork() : base(WeatherKind.TaprootSurge) { }

            /// <summary>
            /// The collector shares this multiplier with the refinery; the root has a separate one.
            /// </summary>
            internal override float Speed => PluginConfig.TaprootSpeedMultiplier.Value;
            internal override bool ShowMotes => PluginConfig.ShowTaprootSurgeMotes.IsOn();

            internal override float? Takes(GameObject prefab) =>
                prefab.GetComponent<SapCollector>() ? 1f : (float?)null;

            // The glow is always carried, busy or not.
            internal override bool Glows(ZDO zdo, ZNetView view, bool busy) => true;

            // Motes at a random 3-8 second pace.
            internal override float MotesEvery => Random.Range(3f, 8f);

            internal override bool Busy(ZDO zdo, ZNetView view)
            {
                SapCollector collector = view.GetComponent<SapCollector>();
                // A collector with no root, or whose root cannot give 1 more, is not busy even
                // when it is below its maximum.
                return collector != null && collector && collector.GetLevel() < collector.m_maxLevel
                       && collector.m_root && collector.m_root.CanDrain(1f);
            }

            internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
            {
                // Reads the product as 0 when it is unset, then adds the accrued seconds without
                // scaling them.
                zdo.Set(ZDOVars.s_product, zdo.GetFloat(ZDOVars.s_product, 0f) + (float)seconds);
            }

            internal override Vector3 MotesAt(ZNetView view, Vector3 position)
            {
                // Over the whole collector: every enabled child renderer's bounds as one.
                Bounds? extent = null;
                foreach (MeshRenderer mesh in view.GetComponentsInChildren<MeshRenderer>())
                {
                    // Destroyed and disabled renderers are skipped, so hidden parts do not pull
                    // the center.
                    if (!mesh || !mesh.enabled) continue;
                    if (extent.HasValue)
                    {
                        // Bounds is a struct, so Value hands back a copy; it is grown and then
                        // stored back.
                        Bounds grown = extent.Value;
                        grown.Encapsulate(mesh.bounds);
                        extent = grown;
                    }
                    else extent = mesh.bounds;
                }
                // With no enabled renderer, the motes sit half a unit above the pivot.
                return extent.HasValue ? extent.Value.center : position + Vector3.up * 0.5f;
            }
        }

        // --- DISTILL: the eitr refinery ---------------------------------------------------

        /// <summary>Whether the prefab is the eitr refinery.</summary>
        internal static bool IsRefinery(GameObject prefab) => prefab.name == "eitrrefinery";

        internal static readonly SpedWork Refining = new RefineryWork();
        internal static readonly SpedWork Refilling = new RootWork();

        /// <summary>The refinery's work seat: the shared smelter gate and clock edit.</summary>
        private sealed class RefineryWork : SpedWork
        {
            public RefineryWork() : base(WeatherKind.TaprootSurge) { }

            internal override float Speed => PluginConfig.TaprootSpeedMultiplier.Value;
            internal override bool ShowMotes => PluginConfig.ShowTaprootSurgeMotes.IsOn();

            /// <summary>
            /// Needs both the refinery's name and a Smelter component.
            /// </summary>
            internal override float? Takes(GameObject prefab) =>
                IsRefinery(prefab) && prefab.GetComponent<Smelter>() ? 1f : (float?)null;

            internal override bool Busy(ZDO zdo, ZNetView view) => StationWork.SmelterBusy(view);

            internal override void Hurry(ZDO zdo, ZNetView view, double seconds) =>
                StationWork.SmelterHurry(zdo, seconds);
        }

        /// <summary>The resource root's regrowth, hurried by the root multiplier.</summary>
        private sealed class RootWork : SpedWork
        {
            public RootWork() : base(WeatherKind.TaprootSurge) { }

            internal override float Speed => PluginConfig.TaprootRootMultiplier.Value;
            internal override bool ShowMotes => PluginConfig.ShowTaprootSurgeMotes.IsOn();

            /// <summary>
            /// A ResourceRoot on any child, even an inactive one, qualifies the prefab.
            /// </summary>
            internal override float? Takes(GameObject prefab) =>
                prefab.GetComponentInChildren<ResourceRoot>(true) ? 1.2f : (float?)null;

            internal override bool Busy(ZDO zdo, ZNetView view)
            {
                // A full root waits.
                ResourceRoot root = view.GetComponentInChildren<ResourceRoot>();
                // Without the includeInactive flag, Busy and Hurry skip a root on an inactive
                // child. Such a prefab is taken but never busy.
                return root != null && root && root.GetLevel() < root.m_maxLevel;
            }

            internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
            {
                ResourceRoot root = view.GetComponentInChildren<ResourceRoot>();
                if (root == null || !root) return;

                // An unset level reads as the maximum, so an untouched root counts as full.
                float level = zdo.GetFloat(ZDOVars.s_level, root.m_maxLevel);
                // With max 100, level 90, regen 0.5 per second and 30 seconds, 90 + 15 = 105 is
                // stored as 100.
                zdo.Set(ZDOVars.s_level, Mathf.Min(root.m_maxLevel, level + root.m_regenPerSec * (float)seconds));
            }

            /// <summary>
            /// Motes sit a fixed 2 units above the pivot.
            /// </summary>
            internal override Vector3 MotesAt(ZNetView view, Vector3 position) =>
                position + Vector3.up * 2f;
        }
    }
}
