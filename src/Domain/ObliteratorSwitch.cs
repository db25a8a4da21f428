/*
 * Keeps an on/off flag for rites per incinerator container in its ZDO under a stable hashed key;
 * IsOn reads it and Toggle flips it through a ChestWrite for players allowed to change weather.
 */
using System.Collections.Generic;
using LanleRel.ChestKit.Data;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain;

internal static class ObliteratorSwitch
{
    private static readonly int Key = "LanleRel.TempestRite.RitesOn".GetStableHashCode();

    internal static bool IsOn(Incinerator incinerator)
        => incinerator && IsOn(incinerator.m_container);

    internal static bool IsOn(Container container)
    {
        // A missing container, network view or ZDO reads as off.
        var zdo = container && container.m_nview ? container.m_nview.GetZDO() : null;
        return zdo != null && zdo.GetBool(Key);
    }

    internal static IEnumerable<int> WritableKeys()
    {
        yield return Key;
    }

    internal static void Toggle(Container container)
    {
        if (!WeatherSync.LocalPlayerMayChange())
        {
            PlayerMessages.Warning(Constants.Messages.RefusedAdminsOnly);
            return;
        }
        using var write = ChestWrite.Begin(container);
        // No write begun means no toggle and no message.
        if (write == null) return;
        var on = !write.GetBool(Key);
        write.Set(Key, on);
        PlayerMessages.Center(on ? Constants.Messages.SwitchedOn : Constants.Messages.SwitchedOff);
    }
}
