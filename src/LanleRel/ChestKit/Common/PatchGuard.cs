/*
 * Turns a feature off after its first failure. Fail records the feature and logs only once; later
 * failures stay silent, and IsDisabled lets callers skip the feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleRel.ChestKit.Common
{
    internal static class PatchGuard
    {
        private static readonly HashSet<string> Disabled = new();

        public static bool IsDisabled(string feature) => Disabled.Contains(feature);

        public static void Fail(string feature, System.Exception exception)
        {
            if (Disabled.Add(feature))
            {
                ChestKitCore.Logger?.LogError($"{feature} disabled after an unexpected error. Please report it with this log.\n{exception}");
            }
        }
    }
}
