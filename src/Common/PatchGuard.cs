/*
 * Records feature names switched off after an exception, in one set shared by all callers and
 * never cleared here.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace LanleRel.TempestRite.Common
{
    internal static class PatchGuard
    {
        internal static bool IsDisabled(string feature) => Disabled.Contains(feature);

        /// <summary>Vanilla takes over from the next call; the failure goes in the log.</summary>
        internal static void Fail(string feature, Exception exception)
        {
            // Add is false for a name already disabled, so each feature logs only once.
            if (Disabled.Add(feature))
            {
                Plugin.ModLogger.LogError($"{feature} disabled after an unexpected error. Please report it with this log.\n{exception}");
            }
        }

        private static readonly HashSet<string> Disabled = new HashSet<string>();
    }
}
