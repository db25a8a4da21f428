/*
 * Grants a weather request when the caller is an admin or the permission is set to Anyone.
 */
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain
{
    internal static class WeatherPermissions
    {
        internal static bool Allowed(WeatherPermission permission, bool isAdmin)
        {
            return isAdmin || permission == WeatherPermission.Anyone;
        }
    }
}
