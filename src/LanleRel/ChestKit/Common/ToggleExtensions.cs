/*
 * Helpers to flip a Toggle and to read it, or a config entry holding one, as a bool. Not throws on
 * values other than On and Off.
 */
using System;

namespace LanleRel.ChestKit.Common
{
    internal static class ToggleExtensions
    {
        public static Toggle Not(this Toggle toggle) => toggle switch
        {
            Toggle.On => Toggle.Off,
            Toggle.Off => Toggle.On,
            _ => throw new NotImplementedException()
        };

        public static bool IsOn(this Toggle toggle) => toggle == Toggle.On;

        public static bool IsOn(this BepInEx.Configuration.ConfigEntry<Toggle> toggleConfig) => toggleConfig.Value.IsOn();
    }
}
