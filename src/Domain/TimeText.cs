using System;

namespace LanleRel.TempestRite.Domain;

using Constants = LanleRel.TempestRite.Settings.Constants;

/// <summary>
/// How a countdown reads: seconds up to a minute (never below one), then whole minutes rounded up, then hours with
/// any minutes left over.
/// </summary>
internal static class TimeText
{
    internal static string Duration(float seconds)
    {
        // Rounded up and held at one at least, so 0.2 s reads as 1 and 59.1 s as 60.
        if (seconds < 60f)
            return string.Format(Constants.Messages.TimeSeconds, Math.Max(1, (int)Math.Ceiling(seconds)));
        // The 0.001 slack keeps float noise from adding a minute: 120 s gives 2, and 120.5 s gives
        // 3.
        var minutes = (int)Math.Ceiling(seconds / 60f - 0.001f);
        if (minutes < 60)
            return string.Format(Constants.Messages.TimeMinutes, minutes);
        // E.g. 3725 s gives 63 minutes, which reads as 1 hour and 3 minutes.
        var hours = minutes / 60;
        var remaining = minutes % 60;
        return remaining == 0
            ? string.Format(Constants.Messages.TimeHours, hours)
            : string.Format(Constants.Messages.TimeHoursMinutes, hours, remaining);
    }
}
