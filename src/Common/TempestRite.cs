/*
 * Declares the shared value types of the rite code: an on/off toggle, enums naming effect slots,
 * rite groups, biome flags, weather kinds and who may change the weather, and the fixed names of
 * custom environments. None of these types hold logic. Only the biome enum is meant to be combined
 * bitwise; the others name one choice each.
 */
using System;

namespace LanleRel.TempestRite.Common
{
    /// <summary>
    /// Off is 0, so a default-initialised Toggle reads as Off.
    /// </summary>
    internal enum Toggle
    {
        On = 1,
        Off = 0
    }

}

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Members have no explicit values and count up from 0 in declared order, so inserting or
    /// reordering one renumbers every later member.
    /// </summary>
    internal enum EffectSlot
    {
        Weather,
        Daylight,
        Mistlands,
        Ashlands,
        Incursion,
        Verdant,
        Creatures,
        Fermenting,
        Mending,
        Ocean,
        Ward,
        Wind,
        Smelting,
        Breeding,
        Spawners,
        Carrying,
        Clearing,
        Sprouting,
        Sentries,
        Sap,
        Anchoring,
        Lures,
        Resting
    }
    internal enum RiteGroup
    {
        Atmospheric,
        Celestial,
        BiomeMastery,
        Domain,
        Reckoning,
        Blessings,
        Kinship
    }
    /// <summary>
    /// Each biome is a separate bit, so a set is built with |; None is 0, and HasFlag(None) is true
    /// for any value.
    /// </summary>
    [Flags]
    internal enum WeatherBiomes
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 0x10,
        AshLands = 0x20,
        DeepNorth = 0x40,
        /// <summary>
        /// Ocean follows DeepNorth at 0x100, leaving the 0x80 bit unassigned.
        /// </summary>
        Ocean = 0x100,
        Mistlands = 0x200
    }
    /// <summary>
    /// None is 0, the default; the rest count up in declared order.
    /// </summary>
    internal enum WeatherKind
    {
        None,
        Clear,
        Thunderstorm,
        Rain,
        Mist,
        PolarDay,
        PolarNight,
        NoMist,
        Reset,
        Sootfall,
        FairWind,
        Sanctuary,
        Crimson,
        Aurora,
        Verdant,
        CryptDelver,
        Packward,
        Carrion,
        Grounding,
        VatBoil,
        GlacialSatiety,
        VeinShatter,
        AmberMend,
        CarapaceTemper,
        GraveBind,
        FortunesBoon,
        AbyssalSurge,
        Luminary,
        SovereignWard,
        AbyssalDraw,
        Unmaking,
        Skal,
        SkyCall,
        Ragnarok,
        AnvilSpark,
        GaleBreath,
        PitchBellows,
        Kindred,
        HoardBane,
        HushFelling,
        HarrowSpur,
        DraughtFlush,
        SoulTether,
        HearthHaul,
        Eldhrimnir,
        RallyHorn,
        TundraShroud,
        AetherClear,
        ElderSprout,
        SunFall,
        NaturesRebound,
        ScaldDrift,
        TetherLock,
        PlumeWard,
        SentrySight,
        StriderGirth,
        TaprootSurge,
        SecondKindle,
        MantleAnchor,
        PrimalHearth,
        HearthKindle,
        MorgenPouch,
        TendrilDraw
    }
    /// <summary>
    /// Anyone is 0, so an unset value means no restriction.
    /// </summary>
    internal enum WeatherPermission
    {
        Anyone,
        AdminsOnly
    }
}
namespace LanleRel.TempestRite.Settings
{
    /// <summary>
    /// Every name shares the TempestRite_ prefix.
    /// </summary>
    internal static class CustomEnvironmentNames
    {
        internal const string Aurora = "TempestRite_Aurora";

        internal const string Bloodmoon = "TempestRite_Bloodmoon";

        internal const string Ragnarok = "TempestRite_Ragnarok";

        internal const string HoardBane = "TempestRite_HoardBane";
    }
}
