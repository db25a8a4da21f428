/*
 * Creates the plugin's BepInEx configuration entries and keeps them in static fields for the rest
 * of the program to read. Build must run once before any field is read. It hands the ConfigFile
 * and ServerSync ConfigSync to ConfigOptions, binds the general entries and marks AdminLocked as
 * the sync lock. It then registers a WeatherConfig per rite in the Rites dictionary alongside that
 * rite's extra entries, binds the display entries, and closes with ConfigOptions.Finish. For,
 * IsEnabled, Radius and ArenaRadius answer rite queries from that dictionary, and the prefab-list
 * helpers turn comma- or semicolon-separated text into cached sets of prefab hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Common.Networking;
using LanleRel.TempestRite.Domain;
using ServerSync;
using UnityEngine;

namespace LanleRel.TempestRite.Settings;

/// <summary>
/// Static holder with no constructor logic: each ConfigEntry field is assigned only inside Build.
/// Until Build runs, the fields initialised with null! are null, and reading .Value from them
/// throws NullReferenceException.
/// </summary>
internal static class PluginConfig
{
    /// <summary>
    /// The null! initialisers only silence nullable warnings and hold no real value. Each of these
    /// fields becomes usable only after Build replaces it with the entry returned by
    /// ConfigOptions.Config for the matching Constants.Groups key.
    /// </summary>
    internal static ConfigEntry<WeatherPermission> WhoCanChange = null!;
    internal static ConfigEntry<WeatherBiomes> AffectedBiomes = null!;
    /// <summary>
    /// One radius shared by every rite whose WeatherKinds.Group is RiteGroup.Domain. Radius returns
    /// this value for those kinds and ignores any Radius entry on their own WeatherConfig.
    /// </summary>
    internal static ConfigEntry<float> DomainRadius = null!;
    internal static ConfigEntry<float> BlessingRange = null!;
    internal static ConfigEntry<Toggle> RequireModOnClients = null!;
    /// <summary>
    /// Build registers this entry with ServerSync through AddLockingConfigEntry, so this toggle,
    /// rather than an ordinary setting, is the lock ServerSync checks.
    /// </summary>
    internal static ConfigEntry<Toggle> AdminLocked = null!;
    internal static ConfigEntry<Toggle> SovereignSanctuary = null!;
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
    /// Raw text of a comma- or semicolon-separated prefab-name list. StriderSwappedPrefabs turns it
    /// into a hash set through its own PrefabList cache, so code that tests membership should call
    /// that method instead of reading this string.
    /// </summary>
    internal static ConfigEntry<string> StriderSwappedMounts = null!;
    internal static ConfigEntry<float> KindleHealthShare = null!;
    internal static ConfigEntry<float> KindleKnockbackRadius = null!;
    internal static ConfigEntry<int> MorgenPouchCount = null!;
    internal static ConfigEntry<float> MorgenPouchRange = null!;
    internal static ConfigEntry<float> MorgenPouchReleaseCooldown = null!;
    internal static ConfigEntry<float> MorgenPouchCaptureCooldown = null!;
    internal static ConfigEntry<float> TendrilAmmoChance = null!;
    internal static ConfigEntry<float> TendrilReturnSpeed = null!;
    internal static ConfigEntry<Toggle> SentrySpareAnimals = null!;
    internal static ConfigEntry<float> UnmakingReturn = null!;
    internal static ConfigEntry<float> LeySurveyRefusedSeconds = null!;
    internal static ConfigEntry<Toggle> UnmakingUpgradeMaterials = null!;
    internal static ConfigEntry<float> LuminaryRange = null!;
    internal static ConfigEntry<float> DrawRange = null!;
    internal static ConfigEntry<float> SkalCooldown = null!;
    internal static ConfigEntry<float> EldhrimnirFreeUse = null!;
    internal static ConfigEntry<float> RallyCallSeconds = null!;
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
    /// Raw exclusion text for Harrow Spur. HarrowSpurExcludedPrefabs parses it on demand, and the
    /// parse is redone only when this value's text changes.
    /// </summary>
    internal static ConfigEntry<string> HarrowSpurExcluded = null!;
    internal static ConfigEntry<float> HushNoticeMultiplier = null!;
    internal static ConfigEntry<float> DraughtRecoveryMultiplier = null!;
    internal static ConfigEntry<float> TetherLeaveWithin = null!;
    internal static ConfigEntry<float> DraughtBuffMultiplier = null!;
    internal static ConfigEntry<float> ShroudDryingMultiplier = null!;
    internal static ConfigEntry<float> FoodFloor = null!;
    internal static ConfigEntry<float> FoodDurationMultiplier = null!;
    internal static ConfigEntry<float> LootMultiplier = null!;
    internal static ConfigEntry<float> OneExtraChance = null!;
    internal static ConfigEntry<float> TwoExtraChance = null!;
    internal static ConfigEntry<float> VeinSpread = null!;
    internal static ConfigEntry<float> VeinShatterAt = null!;
    /// <summary>
    /// Raw exclusion text for Vein-Shatter, which VeinExcludedPrefabs reads through its own cache,
    /// VeinList.
    /// </summary>
    internal static ConfigEntry<string> VeinExcluded = null!;
    internal static ConfigEntry<float> DurabilityMultiplier = null!;
    internal static ConfigEntry<float> LuckMultiplier = null!;
    internal static ConfigEntry<int> ForgeBreakPenalty = null!;


    /// <summary>
    /// Holds one WeatherConfig per WeatherKind passed to Add in Build. A kind never added has no
    /// entry, so For returns null for it and IsEnabled returns false. Radius then falls back to
    /// zero unless the kind is LeySurvey or belongs to the Domain group.
    /// </summary>
    private static readonly Dictionary<WeatherKind, WeatherConfig> Rites = new();
    /// <summary>
    /// Carrion and Packward exclusion lists are stored as raw text here. CarrionExcludedPrefabs and
    /// PackwardExcludedPrefabs parse them into hash sets, each through its own PrefabList.
    /// </summary>
    internal static ConfigEntry<string> CarrionExcluded = null!;
    internal static ConfigEntry<float> CarrionSenses = null!;
    internal static ConfigEntry<string> PackwardExcluded = null!;
    internal static ConfigEntry<float> PackwardFightSeconds = null!;
    internal static ConfigEntry<float> VerdantGrowthMultiplier = null!;
    internal static ConfigEntry<float> CrimsonPause = null!;
    internal static ConfigEntry<float> CrimsonSpawnMultiplier = null!;
    internal static ConfigEntry<float> CrimsonCatchUp = null!;
    internal static ConfigEntry<string> CrimsonEnvironment = null!;
    internal static ConfigEntry<string> BloodmoonBase = null!;
    internal static ConfigEntry<string> CrimsonRewardItem = null!;
    internal static ConfigEntry<int> CrimsonRewardPerKill = null!;
    internal static ConfigEntry<float> CrimsonRewardPerPlayer = null!;
    internal static ConfigEntry<int> CrimsonMaxPlayers = null!;
    internal static ConfigEntry<string> RagnarokBosses = null!;
    internal static ConfigEntry<int> RagnarokBossCount = null!;
    internal static ConfigEntry<float> RagnarokPause = null!;
    internal static ConfigEntry<float> RagnarokHealthMultiplier = null!;
    internal static ConfigEntry<float> RagnarokDamageMultiplier = null!;
    internal static ConfigEntry<float> RagnarokRewardPerPlayer = null!;
    internal static ConfigEntry<int> RagnarokMaxPlayers = null!;
    internal static ConfigEntry<float> RagnarokLootPerStar = null!;
    /// <summary>
    /// Maps a boss name to its loot-tier entries, in the tier order of
    /// Constants.Groups.RagnarokBossLoot. The OrdinalIgnoreCase comparer lets a lookup for "bossA"
    /// find a key stored as "BOSSA". Build clears and refills this dictionary on every call.
    /// </summary>
    private static readonly Dictionary<string, ConfigEntry<string>[]> RagnarokBossLoot = new(StringComparer.OrdinalIgnoreCase);
    internal static ConfigEntry<string> RagnarokChests = null!;
    internal static ConfigEntry<string> RagnarokEnvironment = null!;
    internal static ConfigEntry<string> RagnarokSkyBase = null!;
    internal static ConfigEntry<float> HoardBaneEliteRadius = null!;
    internal static ConfigEntry<float> HoardBaneHealthShare = null!;
    internal static ConfigEntry<float> HoardBaneDamageShare = null!;
    /// <summary>
    /// These three arrays start empty instead of null!, so a loop over them before Build runs
    /// simply does nothing. Build replaces each array with one whose length and order match its
    /// Constants.Groups source array, element by element.
    /// </summary>
    internal static ConfigEntry<string>[] HoardBaneCoins = [];
    internal static ConfigEntry<string>[] HoardBaneTreasure = [];
    internal static ConfigEntry<int>[] HoardBaneTreasureRolls = [];
    internal static ConfigEntry<float> HoardBaneRewardPerPlayer = null!;
    internal static ConfigEntry<int> HoardBaneMaxPlayers = null!;
    internal static ConfigEntry<string> HoardBaneIdols = null!;
    internal static ConfigEntry<string> HoardBaneEnvironment = null!;
    internal static ConfigEntry<string> HoardBaneSkyBase = null!;


    /// <summary>
    /// Reads each tier entry's current Value at call time and returns them in a new array on every
    /// call, so later changes to the config show up on the next call. A boss name not present in
    /// the dictionary, compared case-insensitively, gives an empty array instead of null.
    /// </summary>
    internal static string[] RagnarokBossLootOf(string boss) =>
        RagnarokBossLoot.TryGetValue(boss, out var tiers) ? Array.ConvertAll(tiers, tier => tier.Value) : [];

    /// <summary>
    /// Bound at the very end of the rite section, directly after Sanctuary's Add call.
    /// </summary>
    internal static ConfigEntry<Toggle> SanctuaryOnlyInside = null!;

    /// <summary>
    /// Everything from here to HoardBaneShield comes from Constants.Groups.Display and is bound
    /// after all rites are registered.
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
    /// These use BepInEx's KeyboardShortcut type. Whatever reads them checks the key state against
    /// the entry's current Value.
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
    /// Stored as a UnityEngine Color entry, the same as TaprootSurgeFireTint below. The other
    /// display settings are toggles, floats or shortcuts.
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
    internal static ConfigEntry<float> PrimalHearthGlow = null!;
    internal static ConfigEntry<Toggle> ShowHearthKindleMotes = null!;
    internal static ConfigEntry<Toggle> ShowPlumeWardDown = null!;
    internal static ConfigEntry<Toggle> ShowMorgenPouchGlow = null!;
    internal static ConfigEntry<Toggle> GraveBeacon = null!;
    internal static ConfigEntry<float> LuminaryStrength = null!;
    internal static ConfigEntry<float> LuminaryBodyLight = null!;
    internal static ConfigEntry<Toggle> LuminaryShadows = null!;
    internal static ConfigEntry<Toggle> CrimsonShield = null!;
    internal static ConfigEntry<Toggle> RagnarokShield = null!;
    internal static ConfigEntry<Toggle> HoardBaneShield = null!;

    /// <summary>A comma-separated prefab-name list read into stable hashes, cached against the last-seen text.</summary>
    private sealed class PrefabList
    {
        /// <summary>
        /// The text that was last parsed. It starts as null, so the first Read with any non-null
        /// string goes past the equality check and parses that string.
        /// </summary>
        private string? _text;
        /// <summary>
        /// The same set instance is handed back on every call and is cleared and refilled in place
        /// when the text changes. A caller that keeps a reference will therefore see later
        /// contents, and any changes a caller makes to the set persist in the cache until the text
        /// changes.
        /// </summary>
        private readonly HashSet<int> _hashes = new();

        /// <summary>
        /// Splits on both ',' and ';' and drops empty pieces. Each remaining piece is trimmed, and
        /// the trimmed name is hashed with GetStableHashCode. For example, "A, B;;C" splits into
        /// "A", " B" and "C" and yields three hashes. A piece made only of spaces survives the
        /// split but trims to length zero and is skipped. A name that appears twice collapses to
        /// one hash in the set.
        /// </summary>
        internal HashSet<int> Read(string text)
        {
            // String equality compares by value, so unchanged text returns the cached set with no
            // splitting or hashing. That makes it cheap to call these helpers repeatedly.
            if (text == _text) return _hashes;
            _text = text;
            // The set is cleared before refilling so that names removed from the text also
            // disappear from the hash set, instead of being merged with the old contents.
            _hashes.Clear();
            foreach (var name in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
                if (name.Trim().Length > 0) _hashes.Add(name.Trim().GetStableHashCode());
            return _hashes;
        }
    }

    /// <summary>
    /// The order of steps matters. Initialize comes first and Finish comes last, and every Add call
    /// must precede any For, IsEnabled or Radius query. Calling Build again rebuilds the Rites and
    /// RagnarokBossLoot dictionaries and reassigns every field.
    /// </summary>
    internal static void Build(ConfigFile config, ConfigSync configSync)
    {
        // Must come before every ConfigOptions.Config call below, because it passes in the
        // ConfigFile and ConfigSync objects those calls are given nothing else about.
        ConfigOptions.Initialize(config, configSync);

        WhoCanChange = ConfigOptions.Config<WeatherPermission>(Constants.Groups.General.WhoCanChange);
        AffectedBiomes = ConfigOptions.Config<WeatherBiomes>(Constants.Groups.General.AffectedBiomes);
        DomainRadius = ConfigOptions.Config<float>(Constants.Groups.General.DomainRadius);
        BlessingRange = ConfigOptions.Config<float>(Constants.Groups.General.BlessingRange);
        RequireModOnClients = ConfigOptions.Config<Toggle>(Constants.Groups.General.RequireModOnClients);
        AdminLocked = ConfigOptions.Config<Toggle>(Constants.Groups.General.AdminLocked);
        // Uses the ServerSync API to register AdminLocked as the locking entry. Because of this,
        // the AdminLocked entry has to be created on the line above before it can be passed here.
        configSync.AddLockingConfigEntry(AdminLocked);

        // Each Add wraps the rite's RiteSettings group in a new WeatherConfig and stores it under
        // its kind. The rite-specific entries that follow some Add calls are separate static
        // fields, not members of that WeatherConfig.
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

        // These three multipliers sit between AbyssalSurge and NaturesRebound and have no Add call
        // of their own.
        SerpentMultiplier = ConfigOptions.Config<float>(Constants.Groups.SerpentMultiplier);
        FishMultiplier = ConfigOptions.Config<float>(Constants.Groups.FishMultiplier);
        BigFishMultiplier = ConfigOptions.Config<float>(Constants.Groups.BigFishMultiplier);

        Add(WeatherKind.NaturesRebound, Constants.Groups.NaturesRebound);

        Add(WeatherKind.Packward, Constants.Groups.Packward);
        PackwardExcluded = ConfigOptions.Config<string>(Constants.Groups.PackwardExcluded);
        PackwardFightSeconds = ConfigOptions.Config<float>(Constants.Groups.PackwardFightSeconds);

        Add(WeatherKind.Carrion, Constants.Groups.Carrion);
        CarrionExcluded = ConfigOptions.Config<string>(Constants.Groups.CarrionExcluded);
        CarrionSenses = ConfigOptions.Config<float>(Constants.Groups.CarrionSenses);

        Add(WeatherKind.Verdant, Constants.Groups.Verdant);
        VerdantGrowthMultiplier = ConfigOptions.Config<float>(Constants.Groups.VerdantGrowthMultiplier);

        Add(WeatherKind.VatBoil, Constants.Groups.VatBoil);
        VatBoilSpeedMultiplier = ConfigOptions.Config<float>(Constants.Groups.VatBoilSpeedMultiplier);

        Add(WeatherKind.PitchBellows, Constants.Groups.PitchBellows);
        PitchBellowsSpeedMultiplier = ConfigOptions.Config<float>(Constants.Groups.PitchBellowsSpeedMultiplier);

        Add(WeatherKind.Kindred, Constants.Groups.Kindred);
        KindredGrowthMultiplier = ConfigOptions.Config<float>(Constants.Groups.KindredGrowthMultiplier);
        KindredCrowdMultiplier = ConfigOptions.Config<float>(Constants.Groups.KindredCrowdMultiplier);

        Add(WeatherKind.HarrowSpur, Constants.Groups.HarrowSpur);
        HarrowSpurSpeedMultiplier = ConfigOptions.Config<float>(Constants.Groups.HarrowSpurSpeedMultiplier);
        HarrowSpurCapMultiplier = ConfigOptions.Config<float>(Constants.Groups.HarrowSpurCapMultiplier);
        HarrowSpurExcluded = ConfigOptions.Config<string>(Constants.Groups.HarrowSpurExcluded);

        Add(WeatherKind.AmberMend, Constants.Groups.AmberMend);
        Add(WeatherKind.SovereignWard, Constants.Groups.SovereignWard);
        SovereignSanctuary = ConfigOptions.Config<Toggle>(Constants.Groups.SovereignSanctuary);
        Add(WeatherKind.HearthHaul, Constants.Groups.HearthHaul);
        HearthHaulCarryBonus = ConfigOptions.Config<float>(Constants.Groups.HearthHaulCarryBonus);
        HearthHaulFreeStamina = ConfigOptions.Config<Toggle>(Constants.Groups.HearthHaulFreeStamina);
        Add(WeatherKind.AetherClear, Constants.Groups.AetherClear);
        Add(WeatherKind.ElderSprout, Constants.Groups.ElderSprout);
        Add(WeatherKind.SentrySight, Constants.Groups.SentrySight);
        SentrySpareAnimals = ConfigOptions.Config<Toggle>(Constants.Groups.SentrySpareAnimals);
        Add(WeatherKind.TaprootSurge, Constants.Groups.TaprootSurge);
        TaprootSpeedMultiplier = ConfigOptions.Config<float>(Constants.Groups.TaprootSpeedMultiplier);
        TaprootRootMultiplier = ConfigOptions.Config<float>(Constants.Groups.TaprootRootMultiplier);
        Add(WeatherKind.MantleAnchor, Constants.Groups.MantleAnchor);
        Add(WeatherKind.PrimalHearth, Constants.Groups.PrimalHearth);
        PrimalHearthSpawnMultiplier = ConfigOptions.Config<float>(Constants.Groups.PrimalHearthSpawnMultiplier);
        PrimalHearthCapacityMultiplier = ConfigOptions.Config<float>(Constants.Groups.PrimalHearthCapacityMultiplier);
        Add(WeatherKind.HearthKindle, Constants.Groups.HearthKindle);
        KindleRestingMultiplier = ConfigOptions.Config<float>(Constants.Groups.KindleRestingMultiplier);
        KindleRestedMultiplier = ConfigOptions.Config<float>(Constants.Groups.KindleRestedMultiplier);
        Add(WeatherKind.Unmaking, Constants.Groups.Unmaking);
        UnmakingReturn = ConfigOptions.Config<float>(Constants.Groups.UnmakingReturn);
        UnmakingUpgradeMaterials = ConfigOptions.Config<Toggle>(Constants.Groups.UnmakingUpgradeMaterials);

        Add(WeatherKind.LeySurvey, Constants.Groups.LeySurvey);
        LeySurveyRefusedSeconds = ConfigOptions.Config<float>(Constants.Groups.LeySurveyRefusedSeconds);
        Add(WeatherKind.Grounding, Constants.Groups.Grounding);
        Add(WeatherKind.CryptDelver, Constants.Groups.CryptDelver);
        LootMultiplier = ConfigOptions.Config<float>(Constants.Groups.LootMultiplier);
        OneExtraChance = ConfigOptions.Config<float>(Constants.Groups.OneExtraChance);
        TwoExtraChance = ConfigOptions.Config<float>(Constants.Groups.TwoExtraChance);
        Add(WeatherKind.GlacialSatiety, Constants.Groups.GlacialSatiety);
        FoodFloor = ConfigOptions.Config<float>(Constants.Groups.FoodFloor);
        FoodDurationMultiplier = ConfigOptions.Config<float>(Constants.Groups.FoodDurationMultiplier);
        Add(WeatherKind.VeinShatter, Constants.Groups.VeinShatter);
        VeinSpread = ConfigOptions.Config<float>(Constants.Groups.VeinSpread);
        VeinShatterAt = ConfigOptions.Config<float>(Constants.Groups.VeinShatterAt);
        VeinExcluded = ConfigOptions.Config<string>(Constants.Groups.VeinExcluded);
        Add(WeatherKind.CarapaceTemper, Constants.Groups.CarapaceTemper);
        DurabilityMultiplier = ConfigOptions.Config<float>(Constants.Groups.DurabilityMultiplier);
        Add(WeatherKind.GraveBind, Constants.Groups.GraveBind);
        Add(WeatherKind.FortunesBoon, Constants.Groups.FortunesBoon);
        LuckMultiplier = ConfigOptions.Config<float>(Constants.Groups.LuckMultiplier);
        ForgeBreakPenalty = ConfigOptions.Config<int>(Constants.Groups.ForgeBreakPenalty);
        Add(WeatherKind.Luminary, Constants.Groups.Luminary);
        LuminaryRange = ConfigOptions.Config<float>(Constants.Groups.LuminaryRange);
        Add(WeatherKind.AbyssalDraw, Constants.Groups.AbyssalDraw);
        DrawRange = ConfigOptions.Config<float>(Constants.Groups.DrawRange);
        Add(WeatherKind.FairWind, Constants.Groups.FairWind);
        Add(WeatherKind.HushFelling, Constants.Groups.HushFelling);
        HushNoticeMultiplier = ConfigOptions.Config<float>(Constants.Groups.HushNoticeMultiplier);
        Add(WeatherKind.DraughtFlush, Constants.Groups.DraughtFlush);
        DraughtRecoveryMultiplier = ConfigOptions.Config<float>(Constants.Groups.DraughtRecoveryMultiplier);
        DraughtBuffMultiplier = ConfigOptions.Config<float>(Constants.Groups.DraughtBuffMultiplier);
        Add(WeatherKind.SoulTether, Constants.Groups.SoulTether);
        TetherLeaveWithin = ConfigOptions.Config<float>(Constants.Groups.TetherLeaveWithin);
        Add(WeatherKind.TundraShroud, Constants.Groups.TundraShroud);
        ShroudDryingMultiplier = ConfigOptions.Config<float>(Constants.Groups.ShroudDryingMultiplier);
        Add(WeatherKind.ScaldDrift, Constants.Groups.ScaldDrift);
        ScaldDamageMultiplier = ConfigOptions.Config<float>(Constants.Groups.ScaldDamageMultiplier);
        ScaldTickSlowdown = ConfigOptions.Config<float>(Constants.Groups.ScaldTickSlowdown);
        ScaldLavaDamageMultiplier = ConfigOptions.Config<float>(Constants.Groups.ScaldLavaDamageMultiplier);
        ScaldLavaTickSlowdown = ConfigOptions.Config<float>(Constants.Groups.ScaldLavaTickSlowdown);
        Add(WeatherKind.TetherLock, Constants.Groups.TetherLock);
        TetherStrengthMultiplier = ConfigOptions.Config<float>(Constants.Groups.TetherStrengthMultiplier);
        TetherStaminaMultiplier = ConfigOptions.Config<float>(Constants.Groups.TetherStaminaMultiplier);
        TetherReelMultiplier = ConfigOptions.Config<float>(Constants.Groups.TetherReelMultiplier);
        Add(WeatherKind.StriderGirth, Constants.Groups.StriderGirth);
        StriderRegenMultiplier = ConfigOptions.Config<float>(Constants.Groups.StriderRegenMultiplier);
        StriderAttackStamina = ConfigOptions.Config<float>(Constants.Groups.StriderAttackStamina);
        StriderSecondaryStamina = ConfigOptions.Config<float>(Constants.Groups.StriderSecondaryStamina);
        StriderSwappedMounts = ConfigOptions.Config<string>(Constants.Groups.StriderSwappedMounts);
        Add(WeatherKind.SecondKindle, Constants.Groups.SecondKindle);
        KindleHealthShare = ConfigOptions.Config<float>(Constants.Groups.KindleHealthShare);
        KindleKnockbackRadius = ConfigOptions.Config<float>(Constants.Groups.KindleKnockbackRadius);
        Add(WeatherKind.PlumeWard, Constants.Groups.PlumeWard);
        PlumeWardFallDamage = ConfigOptions.Config<float>(Constants.Groups.PlumeWardFallDamage);
        Add(WeatherKind.MorgenPouch, Constants.Groups.MorgenPouch);
        MorgenPouchCount = ConfigOptions.Config<int>(Constants.Groups.MorgenPouchCount);
        MorgenPouchRange = ConfigOptions.Config<float>(Constants.Groups.MorgenPouchRange);
        MorgenPouchReleaseCooldown = ConfigOptions.Config<float>(Constants.Groups.MorgenPouchReleaseCooldown);
        MorgenPouchCaptureCooldown = ConfigOptions.Config<float>(Constants.Groups.MorgenPouchCaptureCooldown);
        Add(WeatherKind.TendrilDraw, Constants.Groups.TendrilDraw);
        TendrilAmmoChance = ConfigOptions.Config<float>(Constants.Groups.TendrilAmmoChance);
        TendrilReturnSpeed = ConfigOptions.Config<float>(Constants.Groups.TendrilReturnSpeed);
        Add(WeatherKind.Skal, Constants.Groups.Skal);
        SkalCooldown = ConfigOptions.Config<float>(Constants.Groups.SkalCooldown);
        Add(WeatherKind.SkyCall, Constants.Groups.SkyCall);
        Add(WeatherKind.AnvilSpark, Constants.Groups.AnvilSpark);
        Add(WeatherKind.Eldhrimnir, Constants.Groups.Eldhrimnir);
        EldhrimnirFreeUse = ConfigOptions.Config<float>(Constants.Groups.EldhrimnirFreeUse);
        Add(WeatherKind.RallyHorn, Constants.Groups.RallyHorn);
        RallyCallSeconds = ConfigOptions.Config<float>(Constants.Groups.RallyCallSeconds);

        Add(WeatherKind.Crimson, Constants.Groups.Crimson);
        CrimsonPause = ConfigOptions.Config<float>(Constants.Groups.CrimsonPause);
        CrimsonSpawnMultiplier = ConfigOptions.Config<float>(Constants.Groups.CrimsonSpawnMultiplier);
        CrimsonCatchUp = ConfigOptions.Config<float>(Constants.Groups.CrimsonCatchUp);
        CrimsonRewardItem = ConfigOptions.Config<string>(Constants.Groups.CrimsonRewardItem);
        CrimsonRewardPerKill = ConfigOptions.Config<int>(Constants.Groups.CrimsonRewardPerKill);
        CrimsonRewardPerPlayer = ConfigOptions.Config<float>(Constants.Groups.CrimsonRewardPerPlayer);
        CrimsonMaxPlayers = ConfigOptions.Config<int>(Constants.Groups.CrimsonMaxPlayers);
        CrimsonEnvironment = ConfigOptions.Config<string>(Constants.Groups.CrimsonEnvironment);
        BloodmoonBase = ConfigOptions.Config<string>(Constants.Groups.BloodmoonBase);

        Add(WeatherKind.Ragnarok, Constants.Groups.Ragnarok);
        RagnarokBosses = ConfigOptions.Config<string>(Constants.Groups.RagnarokBosses);
        RagnarokBossCount = ConfigOptions.Config<int>(Constants.Groups.RagnarokBossCount);
        RagnarokPause = ConfigOptions.Config<float>(Constants.Groups.RagnarokPause);
        RagnarokHealthMultiplier = ConfigOptions.Config<float>(Constants.Groups.RagnarokHealthMultiplier);
        RagnarokDamageMultiplier = ConfigOptions.Config<float>(Constants.Groups.RagnarokDamageMultiplier);
        RagnarokRewardPerPlayer = ConfigOptions.Config<float>(Constants.Groups.RagnarokRewardPerPlayer);
        RagnarokMaxPlayers = ConfigOptions.Config<int>(Constants.Groups.RagnarokMaxPlayers);
        RagnarokLootPerStar = ConfigOptions.Config<float>(Constants.Groups.RagnarokLootPerStar);
        // The dictionary is cleared first so that a second Build does not keep bosses that are no
        // longer listed in the constants. Every remaining key is overwritten in the loop below.
        RagnarokBossLoot.Clear();
        // Deconstructs each constant into a boss name and its tier groups. Each tier group becomes
        // one string entry, so a boss with three tiers gets a three-element array.
        foreach (var (boss, tiers) in Constants.Groups.RagnarokBossLoot)
            RagnarokBossLoot[boss] = Array.ConvertAll(tiers, tier => ConfigOptions.Config<string>(tier));
        RagnarokChests = ConfigOptions.Config<string>(Constants.Groups.RagnarokChests);
        RagnarokEnvironment = ConfigOptions.Config<string>(Constants.Groups.RagnarokEnvironment);
        RagnarokSkyBase = ConfigOptions.Config<string>(Constants.Groups.RagnarokSkyBase);

        Add(WeatherKind.HoardBane, Constants.Groups.HoardBane);
        HoardBaneEliteRadius = ConfigOptions.Config<float>(Constants.Groups.HoardBaneEliteRadius);
        HoardBaneHealthShare = ConfigOptions.Config<float>(Constants.Groups.HoardBaneHealthShare);
        HoardBaneDamageShare = ConfigOptions.Config<float>(Constants.Groups.HoardBaneDamageShare);
        // Passes ConfigOptions.Config as a method group, which binds one entry per constant
        // element. The coin, treasure and roll arrays therefore keep the same lengths and order as
        // their Constants.Groups sources.
        HoardBaneCoins = Array.ConvertAll(Constants.Groups.HoardBaneCoins, ConfigOptions.Config<string>);
        HoardBaneTreasure = Array.ConvertAll(Constants.Groups.HoardBaneTreasure, ConfigOptions.Config<string>);
        HoardBaneTreasureRolls = Array.ConvertAll(Constants.Groups.HoardBaneTreasureRolls, ConfigOptions.Config<int>);
        HoardBaneRewardPerPlayer = ConfigOptions.Config<float>(Constants.Groups.HoardBaneRewardPerPlayer);
        HoardBaneMaxPlayers = ConfigOptions.Config<int>(Constants.Groups.HoardBaneMaxPlayers);
        HoardBaneIdols = ConfigOptions.Config<string>(Constants.Groups.HoardBaneIdols);
        HoardBaneEnvironment = ConfigOptions.Config<string>(Constants.Groups.HoardBaneEnvironment);
        HoardBaneSkyBase = ConfigOptions.Config<string>(Constants.Groups.HoardBaneSkyBase);
        Add(WeatherKind.Sanctuary, Constants.Groups.Sanctuary);
        SanctuaryOnlyInside = ConfigOptions.Config<Toggle>(Constants.Groups.SanctuaryOnlyInside);

        ShowStatus = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowStatus);
        ShowLeverHint = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowLeverHint);
        ShowHatchHint = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowHatchHint);
        ShowItemHighlight = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowItemHighlight);
        ShowExplanations = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowExplanations);
        ShowMessages = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowMessages);
        ShowRiteUnlocks = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowRiteUnlocks);
        GraveReequip = ConfigOptions.Config<Toggle>(Constants.Groups.Display.GraveReequip);
        MorgenPouchShortcut = ConfigOptions.Config<KeyboardShortcut>(Constants.Groups.Display.MorgenPouchShortcut);
        RallyCallShortcut = ConfigOptions.Config<KeyboardShortcut>(Constants.Groups.Display.RallyCallShortcut);
        RallyRefuseShortcut = ConfigOptions.Config<KeyboardShortcut>(Constants.Groups.Display.RallyRefuseShortcut);
        DomainBorderShortcut = ConfigOptions.Config<KeyboardShortcut>(Constants.Groups.Display.DomainBorderShortcut);
        ShowBlessingLightning = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowBlessingLightning);
        ShowCreatureIcons = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowCreatureIcons);
        ShowDomainEffects = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowDomainEffects);
        AlwaysShowDomainBorder = ConfigOptions.Config<Toggle>(Constants.Groups.Display.AlwaysShowDomainBorder);
        ShowVerdantSparkles = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowVerdantSparkles);
        ShowVatBoilMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowVatBoilMotes);
        ShowPitchBellowsMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowPitchBellowsMotes);
        PitchBellowsFireTint = ConfigOptions.Config<Color>(Constants.Groups.Display.PitchBellowsFireTint);
        ShowKindredHearts = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowKindredHearts);
        ShowHarrowSpurMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowHarrowSpurMotes);
        ShowHearthHaulFeathers = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowHearthHaulFeathers);
        ShowSentrySightMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowSentrySightMotes);
        ShowTaprootSurgeMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowTaprootSurgeMotes);
        TaprootSurgeFireTint = ConfigOptions.Config<Color>(Constants.Groups.Display.TaprootSurgeFireTint);
        ShowMantleAnchorMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowMantleAnchorMotes);
        ShowPrimalHearthMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowPrimalHearthMotes);
        PrimalHearthGlow = ConfigOptions.Config<float>(Constants.Groups.Display.PrimalHearthGlow);
        ShowHearthKindleMotes = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowHearthKindleMotes);
        ShowPlumeWardDown = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowPlumeWardDown);
        ShowMorgenPouchGlow = ConfigOptions.Config<Toggle>(Constants.Groups.Display.ShowMorgenPouchGlow);
        GraveBeacon = ConfigOptions.Config<Toggle>(Constants.Groups.Display.GraveBeacon);
        LuminaryStrength = ConfigOptions.Config<float>(Constants.Groups.Display.LuminaryStrength);
        LuminaryBodyLight = ConfigOptions.Config<float>(Constants.Groups.Display.LuminaryBodyLight);
        LuminaryShadows = ConfigOptions.Config<Toggle>(Constants.Groups.Display.LuminaryShadows);

        CrimsonShield = ConfigOptions.Config<Toggle>(Constants.Groups.Display.CrimsonShield);
        RagnarokShield = ConfigOptions.Config<Toggle>(Constants.Groups.Display.RagnarokShield);
        HoardBaneShield = ConfigOptions.Config<Toggle>(Constants.Groups.Display.HoardBaneShield);

        // Called only after every entry, the display ones included, has been bound, and passes the
        // version string literal.
        ConfigOptions.Finish("1.1.7");
    }

    /// <summary>
    /// Uses an indexer assignment instead of Dictionary.Add, so registering a kind twice replaces
    /// the earlier WeatherConfig instead of throwing.
    /// </summary>
    private static void Add(WeatherKind kind, RiteSettings group) => Rites[kind] = new WeatherConfig(group);

    /// <summary>
    /// Returns null for any kind that Build never passed to Add, and also returns null before Build
    /// has run at all.
    /// </summary>
    internal static WeatherConfig? For(WeatherKind kind) => Rites.TryGetValue(kind, out var rite) ? rite : null;

    /// <summary>
    /// True only if three things hold: the kind is registered, its Enabled entry reports IsOn, and
    /// either the server has the mod or WeatherKinds.WorksWithoutServerMod allows the kind. The
    /// property pattern fails when For returns null, which gives false. For example, a registered,
    /// switched-on rite still returns false when RpcHandlers.ServerLacksMod is true and the kind is
    /// not marked as working without the server mod.
    /// </summary>
    internal static bool IsEnabled(WeatherKind kind) => For(kind) is { Enabled: var enabled } && enabled.IsOn()
        && (!RpcHandlers.ServerLacksMod || WeatherKinds.WorksWithoutServerMod(kind));

    /// <summary>
    /// The three branches are checked in order. LeySurvey takes the largest event radius,
    /// Domain-group kinds share DomainRadius, and any other kind uses its own Radius entry. A kind
    /// that is unregistered, or whose WeatherConfig has no Radius entry, gets 0f through the
    /// null-conditional chain.
    /// </summary>
    internal static float Radius(WeatherKind kind) =>
        kind == WeatherKind.LeySurvey ? ArenaRadius
        : WeatherKinds.Group(kind) == RiteGroup.Domain ? DomainRadius.Value
        : For(kind)?.Radius?.Value ?? 0f;

    /// <summary>
    /// Takes the largest radius of the three event rites and recomputes it on every read. For
    /// example, radii of 40, 60 and 50 give 60. It calls Radius for Crimson, Ragnarok and
    /// HoardBane, none of which is LeySurvey, so the recursion with Radius stops after one level.
    /// </summary>
    internal static float ArenaRadius => Math.Max(Radius(WeatherKind.Crimson),
                                         Math.Max(Radius(WeatherKind.Ragnarok), Radius(WeatherKind.HoardBane)));


    /// <summary>The mounts a Strider swaps, by prefab hash, read from the comma-separated list the administrator maintains.</summary>
    internal static HashSet<int> StriderSwappedPrefabs() => StriderSwappedList.Read(StriderSwappedMounts.Value);

    /// <summary>Harrow Spur's excluded prefabs, by hash, read from the comma-separated list.</summary>
    internal static HashSet<int> HarrowSpurExcludedPrefabs() => HarrowSpurList.Read(HarrowSpurExcluded.Value);
    /// <summary>Carrion's excluded prefabs, by hash, read from the comma-separated list.</summary>
    internal static HashSet<int> CarrionExcludedPrefabs() => CarrionList.Read(CarrionExcluded.Value);
    /// <summary>Packward's excluded prefabs, by hash, read from the comma-separated list.</summary>
    internal static HashSet<int> PackwardExcludedPrefabs() => PackwardList.Read(PackwardExcluded.Value);
    /// <summary>Vein-Shatter's excluded prefabs, by hash, read from the comma-separated list.</summary>
    internal static HashSet<int> VeinExcludedPrefabs() => VeinList.Read(VeinExcluded.Value);

    /// <summary>
    /// There is one PrefabList per text setting, so each caches only its own last text. Sharing a
    /// single instance would re-parse every time callers switched between lists, and would clear a
    /// set another caller was still holding.
    /// </summary>
    private static readonly PrefabList CarrionList = new(), PackwardList = new(), VeinList = new(), HarrowSpurList = new(), StriderSwappedList = new();
    }
