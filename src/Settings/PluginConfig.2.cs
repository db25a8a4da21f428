/*
 * Holds the plugin's settings as static BepInEx ConfigEntry fields, plus a table of per-rite
 * settings, and fills them in one pass in Build. Build first passes the ConfigFile and the
 * ServerSync ConfigSync to ConfigOptions.Initialize. It then creates each entry from its group
 * constant through ConfigOptions.Config, and for each rite kind it stores a WeatherConfig in a
 * dictionary keyed by WeatherKind. After Build, callers read values straight from the fields, or
 * ask For, IsEnabled and Radius about a kind. Text lists of prefab names become sets of stable
 * hashes through small per-list caches that parse again only when the text changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using ServerSync;
using UnityEngine;

namespace LanleRel.TempestRite.Settings;

/// <summary>
/// Static, so its state lasts as long as the process. Build must run before the fields are read:
/// until then each ConfigEntry field is null, the HoardBane arrays are empty, and For finds no
/// rite.
/// </summary>
internal static class PluginConfig
{
    /// <summary>
    /// The null! initializer only silences the nullable-reference warning; the field really holds
    /// null, so reading .Value before Build throws a NullReferenceException.
    /// </summary>
    internal static ConfigEntry<WeatherPermission> WhoCanChange = null!;
    internal static ConfigEntry<WeatherBiomes> AffectedBiomes = null!;
    /// <summary>
    /// Radius returns this for every kind whose Group() is RiteGroup.Domain, in place of any radius
    /// on that kind's own WeatherConfig.
    /// </summary>
    internal static ConfigEntry<float> DomainRadius = null!;
    internal static ConfigEntry<float> BlessingRange = null!;
    internal static ConfigEntry<Toggle> RequireModOnClients = null!;
    /// <summary>
    /// Build registers this with ServerSync as the locking entry, so its value decides whether
    /// synced settings are locked against changes from non-admin clients.
    /// </summary>
    internal static ConfigEntry<Toggle> AdminLocked = null!;

    /// <summary>
    /// Read in Build right after the SovereignWard rite is added.
    /// </summary>
    internal static ConfigEntry<Toggle> SovereignSanctuary = null!;

    /// <summary>
    /// Both are read in Build right after the HearthHaul rite is added.
    /// </summary>
    internal static ConfigEntry<float> HearthHaulCarryBonus = null!;
    internal static ConfigEntry<Toggle> HearthHaulFreeStamina = null!;

    internal static ConfigEntry<float> PlumeWardFallDamage = null!;

    internal static ConfigEntry<float> TaprootSpeedMultiplier = null!;
    internal static ConfigEntry<float> TaprootRootMultiplier = null!;

    internal static ConfigEntry<float> PrimalHearthSpawnMultiplier = null!;
    internal static ConfigEntry<float> PrimalHearthCapacityMultiplier = null!;

    internal static ConfigEntry<float> KindleRestingMultiplier = null!;
    internal static ConfigEntry<float> KindleRestedMultiplier = null!;

    internal static ConfigEntry<float> ScaldDamageMultiplier = null!;
    internal static ConfigEntry<float> ScaldTickSlowdown = null!;
    internal static ConfigEntry<float> ScaldLavaDamageMultiplier = null!;
    internal static ConfigEntry<float> ScaldLavaTickSlowdown = null!;

    internal static ConfigEntry<float> TetherStrengthMultiplier = null!;
    internal static ConfigEntry<float> TetherStaminaMultiplier = null!;
    internal static ConfigEntry<float> TetherReelMultiplier = null!;

    internal static ConfigEntry<float> StriderRegenMultiplier = null!;
    internal static ConfigEntry<float> StriderAttackStamina = null!;
    internal static ConfigEntry<float> StriderSecondaryStamina = null!;
    /// <summary>
    /// Raw text of a name list split on commas or semicolons; StriderSwappedPrefabs turns it into a
    /// set of hashes through StriderSwappedList.
    /// </summary>
    internal static ConfigEntry<string> StriderSwappedMounts = null!;

    internal static ConfigEntry<float> KindleHealthShare = null!;
    internal static ConfigEntry<float> KindleKnockbackRadius = null!;

    /// <summary>
    /// An int entry, unlike the float entries around it; the other three MorgenPouch values are
    /// read in Build next to it.
    /// </summary>
    internal static ConfigEntry<int> MorgenPouchCount = null!;
    internal static ConfigEntry<float> MorgenPouchRange = null!;
    internal static ConfigEntry<float> MorgenPouchReleaseCooldown = null!;
    internal static ConfigEntry<float> MorgenPouchCaptureCooldown = null!;

    internal static ConfigEntry<float> TendrilAmmoChance = null!;
    internal static ConfigEntry<float> TendrilReturnSpeed = null!;

    internal static ConfigEntry<Toggle> SentrySpareAnimals = null!;

    internal static ConfigEntry<float> UnmakingReturn = null!;
    internal static ConfigEntry<Toggle> UnmakingUpgradeMaterials = null!;

    internal static ConfigEntry<float> LuminaryRange = null!;
    internal static ConfigEntry<float> DrawRange = null!;

    internal static ConfigEntry<float> SkalCooldown = null!;

    internal static ConfigEntry<float> EldhrimnirFreeUse = null!;

    internal static ConfigEntry<float> RallyCallSeconds = null!;

    /// <summary>
    /// Read in Build between AbyssalSurge and NaturesRebound, without a rite of their own being
    /// added next to them.
    /// </summary>
    internal static ConfigEntry<float> SerpentMultiplier = null!;
    internal static ConfigEntry<float> FishMultiplier = null!;
    internal static ConfigEntry<float> BigFishMultiplier = null!;

    internal static ConfigEntry<float> VatBoilSpeedMultiplier = null!;
    internal static ConfigEntry<float> PitchBellowsSpeedMultiplier = null!;

    internal static ConfigEntry<float> KindredGrowthMultiplier = null!;
    internal static ConfigEntry<float> KindredCrowdMultiplier = null!;

    internal static ConfigEntry<float> HarrowSpurSpeedMultiplier = null!;
    internal static ConfigEntry<float> HarrowSpurCapMultiplier = null!;
    /// <summary>
    /// Parsed on demand by HarrowSpurExcludedPrefabs into a hash set; whitespace around names is
    /// ignored.
    /// </summary>
    internal static ConfigEntry<string> HarrowSpurExcluded = null!;

    internal static ConfigEntry<float> HushNoticeMultiplier = null!;

    internal static ConfigEntry<float> DraughtRecoveryMultiplier = null!;
    /// <summary>
    /// Declared among the Draught entries, but Build reads it after the SoulTether rite is added,
    /// not next to DraughtFlush.
    /// </summary>
    internal static ConfigEntry<float> TetherLeaveWithin = null!;
    internal static ConfigEntry<float> DraughtBuffMultiplier = null!;

    internal static ConfigEntry<float> ShroudDryingMultiplier = null!;

    internal static ConfigEntry<float> FoodFloor = null!;

    internal static ConfigEntry<float> LootMultiplier = null!;
    internal static ConfigEntry<float> OneExtraChance = null!;
    internal static ConfigEntry<float> TwoExtraChance = null!;

    internal static ConfigEntry<float> VeinSpread = null!;
    internal static ConfigEntry<float> VeinShatterAt = null!;
    /// <summary>
    /// Turned into hashes by VeinExcludedPrefabs through VeinList; empty pieces between separators
    /// are dropped.
    /// </summary>
    internal static ConfigEntry<string> VeinExcluded = null!;

    internal static ConfigEntry<float> DurabilityMultiplier = null!;

    internal static ConfigEntry<float> LuckMultiplier = null!;
    /// <summary>
    /// An int entry, read in Build right after LuckMultiplier for the FortunesBoon rite.
    /// </summary>
    internal static ConfigEntry<int> ForgeBreakPenalty = null!;

    /// <summary>
    /// Only Add writes to this, and only during Build. A WeatherKind never passed to Add has no key
    /// here, so For returns null for it and IsEnabled reports false.
    /// </summary>
    private static readonly Dictionary<WeatherKind, WeatherConfig> Rites = new();

    /// <summary>
    /// Must run before any field is read. ConfigOptions.Initialize gets the ConfigFile and
    /// ConfigSync before any ConfigOptions.Config call is made here. Calling Build again would
    /// replace every field and overwrite each rite in Rites.
    /// </summary>
    internal static void Build(ConfigFile config, ConfigSync configSync)
    {
        ConfigOptions.Initialize(config, configSync);

        WhoCanChange = ConfigOptions.Config(Constants.Groups.General.WhoCanChange);
        AffectedBiomes = ConfigOptions.Config(Constants.Groups.General.AffectedBiomes);
        DomainRadius = ConfigOptions.Config(Constants.Groups.General.DomainRadius);
        BlessingRange = ConfigOptions.Config(Constants.Groups.General.BlessingRange);
        RequireModOnClients = ConfigOptions.Config(Constants.Groups.General.RequireModOnClients);
        AdminLocked = ConfigOptions.Config(Constants.Groups.General.AdminLocked);
        // Has to follow the assignment above; before it, AdminLocked would still be null when
        // handed to ServerSync.
        configSync.AddLockingConfigEntry(AdminLocked);

        // Each Add builds a WeatherConfig from that rite's settings group. A kind left out of this
        // method never appears in Rites.
        Add(WeatherKind.Clear, Constants.Groups.Clear);
        Add(WeatherKind.Thunderstorm, Constants.Groups.Thunderstorm);
        Add(WeatherKind.Rain, Constants.Groups.Rain);
        Add(WeatherKind.Mist, Constants.Groups.Mist);
        Add(WeatherKind.Aurora, Constants.Groups.Aurora);
        Add(WeatherKind.Reset, Constants.Groups.Reset);
        Add(WeatherKind.PolarDay, Constants.Groups.PolarDay);
        Add(WeatherKind.PolarNight, Constants.Groups.PolarNight);
        Add(WeatherKind.GaleBreath, Constants.Groups.GaleBreath);
        Add(WeatherKind.SunFall, Constants.Groups.SunFall);
        Add(WeatherKind.NoMist, Constants.Groups.NoMist);
        Add(WeatherKind.Sootfall, Constants.Groups.Sootfall);
        Add(WeatherKind.AbyssalSurge, Constants.Groups.AbyssalSurge);

        SerpentMultiplier = ConfigOptions.Config(Constants.Groups.SerpentMultiplier);
        FishMultiplier = ConfigOptions.Config(Constants.Groups.FishMultiplier);
        BigFishMultiplier = ConfigOptions.Config(Constants.Groups.BigFishMultiplier);

        // Rite-specific entries are read right after their rite's Add call; PackwardExcluded and
        // CarrionExcluded are plain name lists parsed later by their *Prefabs methods.
        Add(WeatherKind.NaturesRebound, Constants.Groups.NaturesRebound);
        Add(WeatherKind.Packward, Constants.Groups.Packward);
        PackwardExcluded = ConfigOptions.Config(Constants.Groups.PackwardExcluded);
        PackwardFightSeconds = ConfigOptions.Config(Constants.Groups.PackwardFightSeconds);
        Add(WeatherKind.Carrion, Constants.Groups.Carrion);
        CarrionExcluded = ConfigOptions.Config(Constants.Groups.CarrionExcluded);
        CarrionSenses = ConfigOptions.Config(Constants.Groups.CarrionSenses);

        Add(WeatherKind.Verdant, Constants.Groups.Verdant);
        VerdantGrowthMultiplier = ConfigOptions.Config(Constants.Groups.VerdantGrowthMultiplier);

        Add(WeatherKind.VatBoil, Constants.Groups.VatBoil);
        VatBoilSpeedMultiplier = ConfigOptions.Config(Constants.Groups.VatBoilSpeedMultiplier);
        Add(WeatherKind.PitchBellows, Constants.Groups.PitchBellows);
        PitchBellowsSpeedMultiplier = ConfigOptions.Config(Constants.Groups.PitchBellowsSpeedMultiplier);
        Add(WeatherKind.Kindred, Constants.Groups.Kindred);
        KindredGrowthMultiplier = ConfigOptions.Config(Constants.Groups.KindredGrowthMultiplier);
        KindredCrowdMultiplier = ConfigOptions.Config(Constants.Groups.KindredCrowdMultiplier);
        Add(WeatherKind.HarrowSpur, Constants.Groups.HarrowSpur);
        HarrowSpurSpeedMultiplier = ConfigOptions.Config(Constants.Groups.HarrowSpurSpeedMultiplier);
        HarrowSpurCapMultiplier = ConfigOptions.Config(Constants.Groups.HarrowSpurCapMultiplier);
        HarrowSpurExcluded = ConfigOptions.Config(Constants.Groups.HarrowSpurExcluded);

        Add(WeatherKind.AmberMend, Constants.Groups.AmberMend);
        Add(WeatherKind.SovereignWard, Constants.Groups.SovereignWard);
        SovereignSanctuary = ConfigOptions.Config(Constants.Groups.SovereignSanctuary);
        Add(WeatherKind.HearthHaul, Constants.Groups.HearthHaul);
        HearthHaulCarryBonus = ConfigOptions.Config(Constants.Groups.HearthHaulCarryBonus);
        HearthHaulFreeStamina = ConfigOptions.Config(Constants.Groups.HearthHaulFreeStamina);
        Add(WeatherKind.AetherClear, Constants.Groups.AetherClear);

        Add(WeatherKind.ElderSprout, Constants.Groups.ElderSprout);
        Add(WeatherKind.SentrySight, Constants.Groups.SentrySight);
        SentrySpareAnimals = ConfigOptions.Config(Constants.Groups.SentrySpareAnimals);
        Add(WeatherKind.TaprootSurge, Constants.Groups.TaprootSurge);
        TaprootSpeedMultiplier = ConfigOptions.Config(Constants.Groups.TaprootSpeedMultiplier);
        TaprootRootMultiplier = ConfigOptions.Config(Constants.Groups.TaprootRootMultiplier);
        Add(WeatherKind.MantleAnchor, Constants.Groups.MantleAnchor);
        Add(WeatherKind.PrimalHearth, Constants.Groups.PrimalHearth);
        PrimalHearthSpawnMultiplier = ConfigOptions.Config(Constants.Groups.PrimalHearthSpawnMultiplier);
        PrimalHearthCapacityMultiplier = ConfigOptions.Config(Constants.Groups.PrimalHearthCapacityMultiplier);
        Add(WeatherKind.HearthKindle, Constants.Groups.HearthKindle);
        KindleRestingMultiplier = ConfigOptions.Config(Constants.Groups.KindleRestingMultiplier);
        KindleRestedMultiplier = ConfigOptions.Config(Constants.Groups.KindleRestedMultiplier);
        Add(WeatherKind.Unmaking, Constants.Groups.Unmaking);
        UnmakingReturn = ConfigOptions.Config(Constants.Groups.UnmakingReturn);
        UnmakingUpgradeMaterials = ConfigOptions.Config(Constants.Groups.UnmakingUpgradeMaterials);
        Add(WeatherKind.Grounding, Constants.Groups.Grounding);
        Add(WeatherKind.CryptDelver, Constants.Groups.CryptDelver);
        LootMultiplier = ConfigOptions.Config(Constants.Groups.LootMultiplier);
        OneExtraChance = ConfigOptions.Config(Constants.Groups.OneExtraChance);
        TwoExtraChance = ConfigOptions.Config(Constants.Groups.TwoExtraChance);
        Add(WeatherKind.GlacialSatiety, Constants.Groups.GlacialSatiety);
        FoodFloor = ConfigOptions.Config(Constants.Groups.FoodFloor);
        Add(WeatherKind.VeinShatter, Constants.Groups.VeinShatter);
        VeinSpread = ConfigOptions.Config(Constants.Groups.VeinSpread);
        VeinShatterAt = ConfigOptions.Config(Constants.Groups.VeinShatterAt);
        VeinExcluded = ConfigOptions.Config(Constants.Groups.VeinExcluded);

        Add(WeatherKind.CarapaceTemper, Constants.Groups.CarapaceTemper);
        DurabilityMultiplier = ConfigOptions.Config(Constants.Groups.DurabilityMultiplier);
        Add(WeatherKind.GraveBind, Constants.Groups.GraveBind);
        Add(WeatherKind.FortunesBoon, Constants.Groups.FortunesBoon);
        LuckMultiplier = ConfigOptions.Config(Constants.Groups.LuckMultiplier);
        ForgeBreakPenalty = ConfigOptions.Config(Constants.Groups.ForgeBreakPenalty);

        Add(WeatherKind.Luminary, Constants.Groups.Luminary);
        LuminaryRange = ConfigOptions.Config(Constants.Groups.LuminaryRange);
        Add(WeatherKind.AbyssalDraw, Constants.Groups.AbyssalDraw);
        DrawRange = ConfigOptions.Config(Constants.Groups.DrawRange);

        Add(WeatherKind.FairWind, Constants.Groups.FairWind);
        Add(WeatherKind.HushFelling, Constants.Groups.HushFelling);
        HushNoticeMultiplier = ConfigOptions.Config(Constants.Groups.HushNoticeMultiplier);

        Add(WeatherKind.DraughtFlush, Constants.Groups.DraughtFlush);
        DraughtRecoveryMultiplier = ConfigOptions.Config(Constants.Groups.DraughtRecoveryMultiplier);
        DraughtBuffMultiplier = ConfigOptions.Config(Constants.Groups.DraughtBuffMultiplier);

        Add(WeatherKind.SoulTether, Constants.Groups.SoulTether);
        TetherLeaveWithin = ConfigOptions.Config(Constants.Groups.TetherLeaveWithin);
        Add(WeatherKind.TundraShroud, Constants.Groups.TundraShroud);
        ShroudDryingMultiplier = ConfigOptions.Config(Constants.Groups.ShroudDryingMultiplier);
        Add(WeatherKind.ScaldDrift, Constants.Groups.ScaldDrift);
        ScaldDamageMultiplier = ConfigOptions.Config(Constants.Groups.ScaldDamageMultiplier);
        ScaldTickSlowdown = ConfigOptions.Config(Constants.Groups.ScaldTickSlowdown);
        ScaldLavaDamageMultiplier = ConfigOptions.Config(Constants.Groups.ScaldLavaDamageMultiplier);
        ScaldLavaTickSlowdown = ConfigOptions.Config(Constants.Groups.ScaldLavaTickSlowdown);
        Add(WeatherKind.TetherLock, Constants.Groups.TetherLock);
        TetherStrengthMultiplier = ConfigOptions.Config(Constants.Groups.TetherStrengthMultiplier);
        TetherStaminaMultiplier = ConfigOptions.Config(Constants.Groups.TetherStaminaMultiplier);
        TetherReelMultiplier = ConfigOptions.Config(Constants.Groups.TetherReelMultiplier);
        Add(WeatherKind.StriderGirth, Constants.Groups.StriderGirth);
        StriderRegenMultiplier = ConfigOptions.Config(Constants.Groups.StriderRegenMultiplier);
        StriderAttackStamina = ConfigOptions.Config(Constants.Groups.StriderAttackStamina);
        StriderSecondaryStamina = ConfigOptions.Config(Constants.Groups.StriderSecondaryStamina);
        StriderSwappedMounts = ConfigOptions.Config(Constants.Groups.StriderSwappedMounts);

        Add(WeatherKind.SecondKindle, Constants.Groups.SecondKindle);
        KindleHealthShare = ConfigOptions.Config(Constants.Groups.KindleHealthShare);
        KindleKnockbackRadius = ConfigOptions.Config(Constants.Groups.KindleKnockbackRadius);
        Add(WeatherKind.PlumeWard, Constants.Groups.PlumeWard);
        PlumeWardFallDamage = ConfigOptions.Config(Constants.Groups.PlumeWardFallDamage);

        Add(WeatherKind.MorgenPouch, Constants.Groups.MorgenPouch);
        MorgenPouchCount = ConfigOptions.Config(Constants.Groups.MorgenPouchCount);
        MorgenPouchRange = ConfigOptions.Config(Constants.Groups.MorgenPouchRange);
        MorgenPouchReleaseCooldown = ConfigOptions.Config(Constants.Groups.MorgenPouchReleaseCooldown);
        MorgenPouchCaptureCooldown = ConfigOptions.Config(Constants.Groups.MorgenPouchCaptureCooldown);
        Add(WeatherKind.TendrilDraw, Constants.Groups.TendrilDraw);
        TendrilAmmoChance = ConfigOptions.Config(Constants.Groups.TendrilAmmoChance);
        TendrilReturnSpeed = ConfigOptions.Config(Constants.Groups.TendrilReturnSpeed);
        Add(WeatherKind.Skal, Constants.Groups.Skal);
        SkalCooldown = ConfigOptions.Config(Constants.Groups.SkalCooldown);
        Add(WeatherKind.SkyCall, Constants.Groups.SkyCall);
        Add(WeatherKind.AnvilSpark, Constants.Groups.AnvilSpark);
        Add(WeatherKind.Eldhrimnir, Constants.Groups.Eldhrimnir);
        EldhrimnirFreeUse = ConfigOptions.Config(Constants.Groups.EldhrimnirFreeUse);
        Add(WeatherKind.RallyHorn, Constants.Groups.RallyHorn);
        RallyCallSeconds = ConfigOptions.Config(Constants.Groups.RallyCallSeconds);

        // Crimson's pause, spawn, reward and environment entries, along with BloodmoonBase, are
        // all read right after its Add call.
        Add(WeatherKind.Crimson, Constants.Groups.Crimson);
        CrimsonPause = ConfigOptions.Config(Constants.Groups.CrimsonPause);
        CrimsonSpawnMultiplier = ConfigOptions.Config(Constants.Groups.CrimsonSpawnMultiplier);
        CrimsonCatchUp = ConfigOptions.Config(Constants.Groups.CrimsonCatchUp);
        CrimsonRewardItem = ConfigOptions.Config(Constants.Groups.CrimsonRewardItem);
        CrimsonRewardPerKill = ConfigOptions.Config(Constants.Groups.CrimsonRewardPerKill);
        CrimsonRewardPerPlayer = ConfigOptions.Config(Constants.Groups.CrimsonRewardPerPlayer);
        CrimsonEnvironment = ConfigOptions.Config(Constants.Groups.CrimsonEnvironment);
        BloodmoonBase = ConfigOptions.Config(Constants.Groups.BloodmoonBase);

        // Ragnarok's boss, scaling, treasure and sky entries follow its Add in the same way.
        Add(WeatherKind.Ragnarok, Constants.Groups.Ragnarok);
        RagnarokBosses = ConfigOptions.Config(Constants.Groups.RagnarokBosses);
        RagnarokBossCount = ConfigOptions.Config(Constants.Groups.RagnarokBossCount);
        RagnarokPause = ConfigOptions.Config(Constants.Groups.RagnarokPause);
        RagnarokHealthMultiplier = ConfigOptions.Config(Constants.Groups.RagnarokHealthMultiplier);
        RagnarokDamageMultiplier = ConfigOptions.Config(Constants.Groups.RagnarokDamageMultiplier);
        RagnarokTreasure = ConfigOptions.Config(Constants.Groups.RagnarokTreasure);
        RagnarokTreasureRolls = ConfigOptions.Config(Constants.Groups.RagnarokTreasureRolls);
        RagnarokRewardPerPlayer = ConfigOptions.Config(Constants.Groups.RagnarokRewardPerPlayer);
        RagnarokEnvironment = ConfigOptions.Config(Constants.Groups.RagnarokEnvironment);
        RagnarokSkyBase = ConfigOptions.Config(Constants.Groups.RagnarokSkyBase);

        Add(WeatherKind.HoardBane, Constants.Groups.HoardBane);
        HoardBaneEliteRadius = ConfigOptions.Config(Constants.Groups.HoardBaneEliteRadius);
        HoardBaneHealthShare = ConfigOptions.Config(Constants.Groups.HoardBaneHealthShare);
        HoardBaneDamageShare = ConfigOptions.Config(Constants.Groups.HoardBaneDamageShare);
        // Array.ConvertAll calls ConfigOptions.Config<string> once for each element of the group
        // array, in order. The resulting array therefore has exactly as many entries as
        // Constants.Groups.HoardBaneCoins has elements, with matching indexes.
        HoardBaneCoins = Array.ConvertAll(Constants.Groups.HoardBaneCoins, ConfigOptions.Config<string>);
        HoardBaneTreasure = Array.ConvertAll(Constants.Groups.HoardBaneTreasure, ConfigOptions.Config<string>);
        // Same mapping for int entries; a caller that pairs HoardBaneTreasure with
        // HoardBaneTreasureRolls by index relies on both group arrays lining up.
        HoardBaneTreasureRolls = Array.ConvertAll(Constants.Groups.HoardBaneTreasureRolls, ConfigOptions.Config<int>);
        HoardBaneRewardPerPlayer = ConfigOptions.Config(Constants.Groups.HoardBaneRewardPerPlayer);
        HoardBaneIdols = ConfigOptions.Config(Constants.Groups.HoardBaneIdols);
        HoardBaneEnvironment = ConfigOptions.Config(Constants.Groups.HoardBaneEnvironment);
        HoardBaneSkyBase = ConfigOptions.Config(Constants.Groups.HoardBaneSkyBase);

        Add(WeatherKind.Sanctuary, Constants.Groups.Sanctuary);
        SanctuaryOnlyInside = ConfigOptions.Config(Constants.Groups.SanctuaryOnlyInside);

        // The Display group is read last. It mixes Toggle, KeyboardShortcut, Color and float
        // entries, and none of them is added to Rites.
        ShowStatus = ConfigOptions.Config(Constants.Groups.Display.ShowStatus);
        ShowLeverHint = ConfigOptions.Config(Constants.Groups.Display.ShowLeverHint);
        ShowHatchHint = ConfigOptions.Config(Constants.Groups.Display.ShowHatchHint);
        ShowItemHighlight = ConfigOptions.Config(Constants.Groups.Display.ShowItemHighlight);
        ShowExplanations = ConfigOptions.Config(Constants.Groups.Display.ShowExplanations);
        ShowMessages = ConfigOptions.Config(Constants.Groups.Display.ShowMessages);
        ShowRiteUnlocks = ConfigOptions.Config(Constants.Groups.Display.ShowRiteUnlocks);
        GraveReequip = ConfigOptions.Config(Constants.Groups.Display.GraveReequip);
        MorgenPouchShortcut = ConfigOptions.Config(Constants.Groups.Display.MorgenPouchShortcut);
        RallyCallShortcut = ConfigOptions.Config(Constants.Groups.Display.RallyCallShortcut);
        RallyRefuseShortcut = ConfigOptions.Config(Constants.Groups.Display.RallyRefuseShortcut);
        DomainBorderShortcut = ConfigOptions.Config(Constants.Groups.Display.DomainBorderShortcut);
        ShowBlessingLightning = ConfigOptions.Config(Constants.Groups.Display.ShowBlessingLightning);
        ShowCreatureIcons = ConfigOptions.Config(Constants.Groups.Display.ShowCreatureIcons);
        ShowDomainEffects = ConfigOptions.Config(Constants.Groups.Display.ShowDomainEffects);
        AlwaysShowDomainBorder = ConfigOptions.Config(Constants.Groups.Display.AlwaysShowDomainBorder);
        ShowVerdantSparkles = ConfigOptions.Config(Constants.Groups.Display.ShowVerdantSparkles);
        ShowVatBoilMotes = ConfigOptions.Config(Constants.Groups.Display.ShowVatBoilMotes);
        ShowPitchBellowsMotes = ConfigOptions.Config(Constants.Groups.Display.ShowPitchBellowsMotes);
        PitchBellowsFireTint = ConfigOptions.Config(Constants.Groups.Display.PitchBellowsFireTint);
        ShowKindredHearts = ConfigOptions.Config(Constants.Groups.Display.ShowKindredHearts);
        ShowHarrowSpurMotes = ConfigOptions.Config(Constants.Groups.Display.ShowHarrowSpurMotes);
        ShowHearthHaulFeathers = ConfigOptions.Config(Constants.Groups.Display.ShowHearthHaulFeathers);
        ShowSentrySightMotes = ConfigOptions.Config(Constants.Groups.Display.ShowSentrySightMotes);
        ShowTaprootSurgeMotes = ConfigOptions.Config(Constants.Groups.Display.ShowTaprootSurgeMotes);
        TaprootSurgeFireTint = ConfigOptions.Config(Constants.Groups.Display.TaprootSurgeFireTint);
        ShowMantleAnchorMotes = ConfigOptions.Config(Constants.Groups.Display.ShowMantleAnchorMotes);
        ShowPrimalHearthMotes = ConfigOptions.Config(Constants.Groups.Display.ShowPrimalHearthMotes);
        PrimalHearthGlow = ConfigOptions.Config(Constants.Groups.Display.PrimalHearthGlow);
        ShowHearthKindleMotes = ConfigOptions.Config(Constants.Groups.Display.ShowHearthKindleMotes);
        ShowPlumeWardDown = ConfigOptions.Config(Constants.Groups.Display.ShowPlumeWardDown);
        ShowMorgenPouchGlow = ConfigOptions.Config(Constants.Groups.Display.ShowMorgenPouchGlow);
        GraveBeacon = ConfigOptions.Config(Constants.Groups.Display.GraveBeacon);
        LuminaryStrength = ConfigOptions.Config(Constants.Groups.Display.LuminaryStrength);
        LuminaryBodyLight = ConfigOptions.Config(Constants.Groups.Display.LuminaryBodyLight);
        LuminaryShadows = ConfigOptions.Config(Constants.Groups.Display.LuminaryShadows);
        CrimsonBubble = ConfigOptions.Config(Constants.Groups.Display.CrimsonBubble);
        RagnarokBubble = ConfigOptions.Config(Constants.Groups.Display.RagnarokBubble);
        HoardBaneBubble = ConfigOptions.Config(Constants.Groups.Display.HoardBaneBubble);
    }

    /// <summary>
    /// Uses the indexer, not Dictionary.Add, so a second Add for the same kind replaces the earlier
    /// WeatherConfig instead of throwing.
    /// </summary>
    private static void Add(WeatherKind kind, RiteSettings group)
    {
        Rites[kind] = new WeatherConfig(group);
    }

    /// <summary>
    /// Returns null for a kind Build never added, or for any kind before Build has run, so callers
    /// must handle a missing rite.
    /// </summary>
    internal static WeatherConfig? For(WeatherKind kind)
    {
        return Rites.TryGetValue(kind, out WeatherConfig? config) ? config : null;
    }

    /// <summary>
    /// A missing rite counts as disabled. Otherwise the result is the IsOn state of the rite's
    /// Enabled entry, read at call time, so a changed setting takes effect without running Build
    /// again.
    /// </summary>
    internal static bool IsEnabled(WeatherKind kind)
    {
        WeatherConfig? config = For(kind);
        return config != null && config.Enabled.IsOn();
    }

    /// <summary>
    /// Example: a Domain-group kind returns DomainRadius.Value even if its own group has a radius.
    /// A non-Domain kind whose WeatherConfig has a null Radius short-circuits at ?. and falls to
    /// 0f. An unregistered kind also gives 0f.
    /// </summary>
    internal static float Radius(WeatherKind kind)
    {
        return kind.Group() == RiteGroup.Domain ? DomainRadius.Value : For(kind)?.Radius?.Value ?? 0f;
    }

    /// <summary>
    /// Reads the entry's current Value on every call. The StriderSwappedList cache parses again
    /// only when that text differs from the last text it saw, so repeated calls with unchanged
    /// config are cheap.
    /// </summary>
    internal static HashSet<int> StriderSwappedPrefabs()
    {
        return StriderSwappedList.Read(StriderSwappedMounts.Value);
    }

    /// <summary>
    /// Returns the shared set held by HarrowSpurList, not a copy.
    /// </summary>
    internal static HashSet<int> HarrowSpurExcludedPrefabs()
    {
        return HarrowSpurList.Read(HarrowSpurExcluded.Value);
    }

    /// <summary>
    /// Same caching as the other *Prefabs methods, backed by CarrionList.
    /// </summary>
    internal static HashSet<int> CarrionExcludedPrefabs()
    {
        return CarrionList.Read(CarrionExcluded.Value);
    }

    /// <summary>
    /// Backed by PackwardList; the set it returns is the cache's own instance.
    /// </summary>
    internal static HashSet<int> PackwardExcludedPrefabs()
    {
        return PackwardList.Read(PackwardExcluded.Value);
    }

    /// <summary>
    /// Backed by VeinList; an unchanged VeinExcluded text returns the same set without splitting
    /// again.
    /// </summary>
    internal static HashSet<int> VeinExcludedPrefabs()
    {
        return VeinList.Read(VeinExcluded.Value);
    }

    /// <summary>
    /// Caches one parsed name list. It keeps the last text it read and the hash set built from it,
    /// and returns the same set instance every time, clearing and refilling that set in place when
    /// the text changes.
    /// </summary>
    private sealed class PrefabList
    {
        /// <summary>
        /// Created once and never replaced; only Clear and Add change it, so every earlier caller
        /// keeps a reference to the current contents.
        /// </summary>
        private readonly HashSet<int> _hashes = new();
        /// <summary>
        /// Starts out null, so the first call with real text never matches and always parses.
        /// </summary>
        private string _text = null!;

        internal HashSet<int> Read(string text)
        {
            // String == compares contents, so an equal string from a fresh config read still hits
            // the cache and skips the split.
            if (text == _text)
            {
                return _hashes;
            }

            _text = text;
            // Clearing in place means a set handed out by an earlier Read now shows the new list,
            // not the old one.
            _hashes.Clear();
            // Example: "Boar; Wolf,,  " splits into "Boar", " Wolf" and "  "; the empty piece
            // between the two commas is removed by RemoveEmptyEntries, but the whitespace piece
            // survives until the check below.
            foreach (string name in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Skips pieces made only of whitespace, which RemoveEmptyEntries keeps because
                // they are not zero-length.
                if (name.Trim().Length > 0)
                {
                    // The hash is taken after trimming, so " Wolf" and "Wolf" give the same value,
                    // and a name listed twice adds only one entry to the set.
                    _hashes.Add(name.Trim().GetStableHashCode());
                }
            }

            return _hashes;
        }
    }

    /// <summary>
    /// Declared here but assigned in Build right after the Carrion rite is added; CarrionExcluded
    /// is the text that CarrionExcludedPrefabs parses.
    /// </summary>
    internal static ConfigEntry<float> CarrionSenses = null!;
    internal static ConfigEntry<string> CarrionExcluded = null!;

    /// <summary>
    /// Assigned in Build after the Packward rite is added; PackwardExcluded feeds
    /// PackwardExcludedPrefabs.
    /// </summary>
    internal static ConfigEntry<float> PackwardFightSeconds = null!;
    internal static ConfigEntry<string> PackwardExcluded = null!;

    internal static ConfigEntry<float> VerdantGrowthMultiplier = null!;

    /// <summary>
    /// Crimson entries mix float timings, string item and environment names, and an int per-kill
    /// reward; all are assigned in Build after the Crimson rite is added.
    /// </summary>
    internal static ConfigEntry<float> CrimsonPause = null!;
    internal static ConfigEntry<float> CrimsonSpawnMultiplier = null!;
    internal static ConfigEntry<float> CrimsonCatchUp = null!;
    internal static ConfigEntry<string> CrimsonEnvironment = null!;
    internal static ConfigEntry<string> BloodmoonBase = null!;

    internal static ConfigEntry<string> CrimsonRewardItem = null!;
    internal static ConfigEntry<int> CrimsonRewardPerKill = null!;
    internal static ConfigEntry<float> CrimsonRewardPerPlayer = null!;

    /// <summary>
    /// Assigned in Build in declaration order after the Ragnarok rite is added; RagnarokBossCount
    /// and RagnarokTreasureRolls are the int entries.
    /// </summary>
    internal static ConfigEntry<string> RagnarokBosses = null!;
    internal static ConfigEntry<int> RagnarokBossCount = null!;
    internal static ConfigEntry<float> RagnarokPause = null!;
    internal static ConfigEntry<float> RagnarokHealthMultiplier = null!;
    internal static ConfigEntry<float> RagnarokDamageMultiplier = null!;
    internal static ConfigEntry<string> RagnarokTreasure = null!;
    internal static ConfigEntry<int> RagnarokTreasureRolls = null!;
    internal static ConfigEntry<float> RagnarokRewardPerPlayer = null!;
    internal static ConfigEntry<string> RagnarokEnvironment = null!;
    internal static ConfigEntry<string> RagnarokSkyBase = null!;

    internal static ConfigEntry<float> HoardBaneEliteRadius = null!;
    internal static ConfigEntry<float> HoardBaneHealthShare = null!;
    internal static ConfigEntry<float> HoardBaneDamageShare = null!;
    /// <summary>
    /// These three start as empty arrays, not null, so looping over them before Build runs does
    /// nothing instead of throwing; Build swaps in arrays sized to the group constants.
    /// </summary>
    internal static ConfigEntry<string>[] HoardBaneCoins = Array.Empty<ConfigEntry<string>>();
    internal static ConfigEntry<string>[] HoardBaneTreasure = Array.Empty<ConfigEntry<string>>();
    internal static ConfigEntry<int>[] HoardBaneTreasureRolls = Array.Empty<ConfigEntry<int>>();
    internal static ConfigEntry<float> HoardBaneRewardPerPlayer = null!;
    internal static ConfigEntry<string> HoardBaneIdols = null!;
    internal static ConfigEntry<string> HoardBaneEnvironment = null!;
    internal static ConfigEntry<string> HoardBaneSkyBase = null!;

    /// <summary>
    /// Read in Build right after the Sanctuary rite is added.
    /// </summary>
    internal static ConfigEntry<Toggle> SanctuaryOnlyInside = null!;

    /// <summary>
    /// Filled from Constants.Groups.Display at the end of Build.
    /// </summary>
    internal static ConfigEntry<Toggle> ShowStatus = null!;
    internal static ConfigEntry<Toggle> ShowLeverHint = null!;
    internal static ConfigEntry<Toggle> ShowHatchHint = null!;
    internal static ConfigEntry<Toggle> ShowItemHighlight = null!;
    internal static ConfigEntry<Toggle> ShowExplanations = null!;
    internal static ConfigEntry<Toggle> ShowMessages = null!;
    internal static ConfigEntry<Toggle> ShowRiteUnlocks = null!;
    internal static ConfigEntry<Toggle> GraveReequip = null!;
    /// <summary>
    /// KeyboardShortcut is BepInEx's type for a key plus optional modifier keys; four shortcuts are
    /// read here.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> MorgenPouchShortcut = null!;
    internal static ConfigEntry<KeyboardShortcut> RallyCallShortcut = null!;
    internal static ConfigEntry<KeyboardShortcut> RallyRefuseShortcut = null!;
    internal static ConfigEntry<KeyboardShortcut> DomainBorderShortcut = null!;
    internal static ConfigEntry<Toggle> ShowBlessingLightning = null!;
    internal static ConfigEntry<Toggle> ShowCreatureIcons = null!;
    internal static ConfigEntry<Toggle> ShowDomainEffects = null!;
    internal static ConfigEntry<Toggle> AlwaysShowDomainBorder = null!;
    internal static ConfigEntry<Toggle> ShowVerdantSparkles = null!;
    internal static ConfigEntry<Toggle> ShowVatBoilMotes = null!;
    internal static ConfigEntry<Toggle> ShowPitchBellowsMotes = null!;
    /// <summary>
    /// A Color entry, read in Build right after ShowPitchBellowsMotes.
    /// </summary>
    internal static ConfigEntry<Color> PitchBellowsFireTint = null!;
    internal static ConfigEntry<Toggle> ShowKindredHearts = null!;
    internal static ConfigEntry<Toggle> ShowHarrowSpurMotes = null!;
    internal static ConfigEntry<Toggle> ShowHearthHaulFeathers = null!;
    internal static ConfigEntry<Toggle> ShowSentrySightMotes = null!;
    internal static ConfigEntry<Toggle> ShowTaprootSurgeMotes = null!;
    internal static ConfigEntry<Color> TaprootSurgeFireTint = null!;
    internal static ConfigEntry<Toggle> ShowMantleAnchorMotes = null!;
    internal static ConfigEntry<Toggle> ShowPrimalHearthMotes = null!;
    /// <summary>
    /// A float, unlike the Toggle entries around it.
    /// </summary>
    internal static ConfigEntry<float> PrimalHearthGlow = null!;
    internal static ConfigEntry<Toggle> ShowHearthKindleMotes = null!;
    internal static ConfigEntry<Toggle> ShowPlumeWardDown = null!;
    internal static ConfigEntry<Toggle> ShowMorgenPouchGlow = null!;
    internal static ConfigEntry<Toggle> GraveBeacon = null!;
    internal static ConfigEntry<float> LuminaryStrength = null!;
    internal static ConfigEntry<float> LuminaryBodyLight = null!;
    internal static ConfigEntry<Toggle> LuminaryShadows = null!;
    internal static ConfigEntry<Toggle> CrimsonBubble = null!;
    internal static ConfigEntry<Toggle> RagnarokBubble = null!;
    internal static ConfigEntry<Toggle> HoardBaneBubble = null!;

    /// <summary>
    /// One cache per list, so calls for different lists never replace each other's stored text or
    /// set. Each instance is created when the class is first touched, before Build can use it.
    /// </summary>
    private static readonly PrefabList StriderSwappedList = new();
    private static readonly PrefabList CarrionList = new();
    private static readonly PrefabList PackwardList = new();
    private static readonly PrefabList VeinList = new();
    private static readonly PrefabList HarrowSpurList = new();
}
