/*
 * Tests whether a Toggle, or a config entry holding one, is set to On.
 */
using BepInEx.Configuration;

namespace LanleRel.TempestRite.Common;

internal static class ToggleExtensions
{
    internal static bool IsOn(this Toggle toggle) => toggle == Toggle.On;

    /// <summary>
    /// Reads the entry's current value on each call, so a changed setting counts at once.
    /// </summary>
    internal static bool IsOn(this ConfigEntry<Toggle> toggleConfig) => toggleConfig.Value.IsOn();
}
