using System;
using System.Collections.Generic;

namespace LanleRel.TempestRite.Common;

/// <summary>Turns off a patched feature for the rest of the session once its code has thrown, and logs the error once.</summary>
internal static class PatchGuard
{
    /// <summary>Whether a feature's code has already thrown once.</summary>
    internal static bool IsDisabled(string feature) => Disabled.Contains(feature);

    /// <summary>Records that a feature's code just threw, which disables it for the rest of the session.
    /// <para>
    /// The error is logged the first time only.
    /// </para></summary>
    internal static void Fail(string feature, Exception exception)
    {
        // HashSet.Add returns false for a feature already recorded, so the error is logged once
        // per feature per session.
        if (Disabled.Add(feature))
        {
            Plugin.ModLogger.LogError(
                $"{feature} disabled after an unexpected error. Please report it with this log.\n{exception}");
        }
    }

    private static readonly HashSet<string> Disabled = [];
}
