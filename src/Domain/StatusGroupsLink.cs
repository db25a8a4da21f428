/*
 * Places the rite statuses into tabs of the StatusGroups plugin when it is loaded, calling its API
 * by reflection. Register finds the plugin by GUID and looks up AddGroup and Assign on its API
 * type. It creates the Domain and World groups, then assigns every rite status, the rally call and
 * the arena preview to a group through the Groups table. Icons are set only if the API has
 * SetGroupIcon, and any exception is caught and logged as a warning.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// Optional. With StatusGroups installed, the rite statuses are placed in
// its groups; its API is found by reflection, so there is no hard
// reference to its assembly.
internal static class StatusGroupsLink
{
    internal const string StatusGroupsGuid = "LanleRel.StatusGroups";
    private const string ApiType = "LanleRel.StatusGroups.StatusGroupsApi";
    /// <summary>
    /// Buffs and Cooldowns are used only as Assign targets; Domain and World are the two groups
    /// created here.
    /// </summary>
    private const string Buffs = "Buffs";
    private const string Cooldowns = "Cooldowns";
    private const string Domain = "TempestRite Domain";
    private const string World = "TempestRite World";

    /// <summary>
    /// Register looks up every kind's group in this table, so each RiteGroup that
    /// WeatherKinds.Group returns needs an entry. Domain and Reckoning share one tab, as do the
    /// three world groups.
    /// </summary>
    private static readonly Dictionary<RiteGroup, string> Groups = new Dictionary<RiteGroup, string>
    {
        [RiteGroup.Blessings] = Buffs,
        [RiteGroup.Kinship] = Cooldowns,
        [RiteGroup.Domain] = Domain,
        [RiteGroup.Reckoning] = Domain,
        [RiteGroup.Atmospheric] = World,
        [RiteGroup.Celestial] = World,
        [RiteGroup.BiomeMastery] = World,
    };

    internal static void Register()
    {
        try
        {
            // The method returns quietly when the plugin is not loaded or has no live instance.
            if (!Chainloader.PluginInfos.TryGetValue(StatusGroupsGuid, out var info)
                || !info.Instance)
                return;
            // The type is looked up in the plugin's own assembly. A missing type leaves api null,
            // so both method lookups give null and the warning below is logged.
            var api = info.Instance.GetType().Assembly.GetType(ApiType);
            var addGroup = api?.GetMethod("AddGroup",
                new[] { typeof(string), typeof(Func<string>), typeof(int) });
            var assign = api?.GetMethod("Assign",
                new[] { typeof(string), typeof(string) });
            if (addGroup == null || assign == null)
            {
                Plugin.ModLogger.LogWarning(
                    "StatusGroups found, but not the calls TempestRite uses: rite statuses keep its default groups.");
                return;
            }
            // The group names are passed as delegates, so the text is read when the plugin calls
            // them rather than now. The Domain name joins the Domain and Reckoning group names
            // with an ampersand.
            addGroup.Invoke(null, new object[] { Domain, new Func<string>(() => WeatherKinds.GroupName(RiteGroup.Domain) + " & " +
                WeatherKinds.GroupName(RiteGroup.Reckoning)), 1000 });
            addGroup.Invoke(null, new object[] { World, new Func<string>(() => Constants.Messages.GroupWorldRites), 1100 });
            // Each kind is assigned by the same status name that StatusCommands uses.
            foreach (var kind in WeatherKinds.All)
                assign.Invoke(null, new object[] { StatusCommands.Name(kind), Groups[WeatherKinds.Group(kind)] });
            assign.Invoke(null, new object[] { StatusCommands.RallyCallName, Buffs });
            assign.Invoke(null, new object[] { StatusCommands.ArenaPreviewStatus, Domain });
            // Tab icons for the two groups, when the API offers them.
            var setIcon = api.GetMethod("SetGroupIcon",
                new[] { typeof(string), typeof(Func<Sprite>), typeof(bool) });
            // Without SetGroupIcon the groups are still created and filled, only without tab
            // icons.
            if (setIcon != null)
            {
                setIcon.Invoke(null, new object[] { Domain, new Func<Sprite>(() => WeatherIcons.Tab(RiteGroup.Domain)), true });
                setIcon.Invoke(null, new object[] { World, new Func<Sprite>(() => WeatherIcons.Tab(RiteGroup.Atmospheric)), true });
            }
            Plugin.ModLogger.LogInfo(
                "StatusGroups found: rite statuses are placed in its groups.");
        }
        catch (Exception ex)
        {
            Plugin.ModLogger.LogWarning(
                "Could not set up StatusGroups' rite groups: " + ex.Message);
        }
    }
}
