/*
 * Helpers that read BepInEx Toggle values as booleans and flip them; any value other than On
 * counts as off.
 */
using BepInEx.Configuration;

namespace LanleRel.TempestRite.Common
{
    internal static class ToggleExtensions
    {
        internal static Toggle Not(this Toggle toggle) =>
            toggle == Toggle.On ? Toggle.Off : Toggle.On;

        internal static bool IsOn(this Toggle toggle) => toggle == Toggle.On;

        internal static bool IsOn(this ConfigEntry<Toggle> toggleConfig) => toggleConfig.Value.IsOn();
    }
}
