/*
 * Holds the fixed catalogue of rites and answers every question the rest of the mod asks about
 * one: its group, effect slot, timing, reach, text and colour. Each rite is a WeatherKind key in
 * the private Rites table, and its entry carries text accessors, a RiteGroup, an optional
 * EffectSlot and a located flag. Most per-kind queries read that table with TryGetValue and return
 * a fixed fallback for a kind it lacks. On top of those lookups sit the interaction rules: Ends
 * decides which casting stops which running rite, and Clashes combines that with shared slots and
 * the Kinship pairing into one test of whether two rites may be in force together. Flavour,
 * Performed, GroupName and the colour helpers map a kind or group straight to a localized string,
 * hex markup or a Unity colour, and no member changes the tables once they are built, so calls
 * need no particular order.
 */
using System;
using System.Collections.Generic;
using Constants = LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Static catalogue with only readonly tables: callers pass a WeatherKind or a RiteGroup and
    /// get back a flag, a slot, a group, a string or a colour.
    /// </summary>
    internal static class WeatherKinds
    {
        // One week, in seconds.
        internal const float UntimedSeconds = 7f * 86400f;

        // The effect slots of the Domain rites: the ones a Grounding ends.
        internal static bool IsDomainSlot(EffectSlot slot)
        {
            // Lists slots, not rites, so a Domain rite that takes a new slot must also get a case
            // here, or Grounding, incursions and EndsWithObliterator will not treat it as a Domain
            // rite.
            switch (slot)
            {
                case EffectSlot.Verdant:
                // Packward and Carrion both hold the Creatures slot, so this one case covers two
                // rites.
                case EffectSlot.Creatures:
                case EffectSlot.Fermenting:
                case EffectSlot.Mending:
                case EffectSlot.Ward:
                case EffectSlot.Smelting:
                case EffectSlot.Breeding:
                case EffectSlot.Spawners:
                case EffectSlot.Carrying:
                case EffectSlot.Clearing:
                case EffectSlot.Sprouting:
                case EffectSlot.Sentries:
                case EffectSlot.Sap:
                case EffectSlot.Anchoring:
                case EffectSlot.Lures:
                case EffectSlot.Resting:
                    return true;
                // Weather, Daylight, Wind, the biome slots, Incursion and Survey all land here and
                // return false.
                default:
                    return false;
            }
        }

        // The Domain slots plus the Survey slot.
        internal static bool EndsWithObliterator(EffectSlot slot)
        {
            // Survey is added here but kept out of IsDomainSlot. So Ends(Grounding, LeySurvey) is
            // false: Grounding is not Reckoning, and IsDomainSlot(Survey) is false. This test
            // still counts the survey slot.
            return IsDomainSlot(slot) || slot == EffectSlot.Survey;
        }

        // Any other known Reckoning rite ends a running Ley Survey.
        internal static bool EndsSurvey(WeatherKind kind)
        {
            // LeySurvey is excluded so a survey cannot end itself. The remaining Reckoning
            // entries, Crimson, Ragnarok, HoardBane, Sanctuary and Unmaking, each end a running
            // survey. The IsKnown check means only entries in Rites can count.
            return kind != WeatherKind.LeySurvey && IsKnown(kind) && Group(kind) == RiteGroup.Reckoning;
        }

        // Whether casting one rite ends another: Reset ends a slotted atmospheric rite,
        // Sun Fall a slotted celestial one, Nature's Rebound a slotted biome mastery,
        // a Grounding any Domain rite, the Sanctuary any incursion, and an incursion
        // any Domain rite.
        internal static bool Ends(WeatherKind ender, WeatherKind kind)
        {
            // Read as "casting ender stops running kind"; the relation is one-way, which is why
            // Clashes tries both orders. The survey rule comes first because it depends on the
            // ender's group. After that, the switch applies one rule per ender, and only
            // incursions match the default arm. Each slot test is guarded by HasSlot because Slot
            // reports Weather for slotless kinds; without the guard, Ends(Reset, Reset) would be
            // true. Example: Ends(Crimson, Verdant) reaches the default arm, Crimson's slot is
            // Incursion and Verdant's is a Domain slot, so it is true, while Ends(Verdant,
            // Crimson) is false.
            return (kind == WeatherKind.LeySurvey && EndsSurvey(ender)) || ender switch
            {
                WeatherKind.Reset => HasSlot(kind) && Group(kind) == RiteGroup.Atmospheric,
                WeatherKind.SunFall => HasSlot(kind) && Group(kind) == RiteGroup.Celestial,
                WeatherKind.NaturesRebound => HasSlot(kind) && Group(kind) == RiteGroup.BiomeMastery,
                WeatherKind.Grounding => HasSlot(kind) && IsDomainSlot(Slot(kind)),
                WeatherKind.Sanctuary => IsIncursion(kind),
                _ => IsIncursion(ender) && HasSlot(kind) && IsDomainSlot(Slot(kind)),
            };
        }

        internal static bool IsIncursion(WeatherKind kind)
        {
            // Crimson, Ragnarok and HoardBane carry the Incursion slot. Sanctuary shares their
            // group but has no slot, so it is not an incursion; it is what ends them.
            return HasSlot(kind) && Slot(kind) == EffectSlot.Incursion;
        }

        // Two rites can never be in force at once: the same rite, a gating pair,
        // the same effect slot, or two Kinship rites.
        internal static bool Clashes(WeatherKind a, WeatherKind b)
        {
            // Examples: Clear and Rain share the Weather slot; Packward and Carrion share
            // Creatures; Skal and SkyCall are both Kinship; Reset and Clear clash through
            // Ends(Reset, Clear). Reset and SunFall are both slotless and stop nothing of each
            // other, so they pass every test and may run together. Two kinds missing from Rites
            // clash only when they are equal.
            return a == b
                || Ends(a, b)
                || Ends(b, a)
                || (HasSlot(a) && HasSlot(b) && Slot(a) == Slot(b))
                || (ForEveryone(a) && ForEveryone(b));
        }

        // Every rite the mod knows: its name and plain text, group, effect slot,
        // and located flag.
        private static readonly Dictionary<WeatherKind, Rite> Rites = new()
        {
            [WeatherKind.Clear] = new Rite(() => Constants.Messages.ClearName, () => Constants.Messages.ClearPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Thunderstorm] = new Rite(() => Constants.Messages.ThunderstormName, () => Constants.Messages.ThunderstormPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Rain] = new Rite(() => Constants.Messages.RainName, () => Constants.Messages.RainPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Mist] = new Rite(() => Constants.Messages.MistName, () => Constants.Messages.MistPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Aurora] = new Rite(() => Constants.Messages.AuroraName, () => Constants.Messages.AuroraPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Reset] = new Rite(() => Constants.Messages.ResetName, () => Constants.Messages.ResetPlain, RiteGroup.Atmospheric),
            [WeatherKind.PolarDay] = new Rite(() => Constants.Messages.PolarDayName, () => Constants.Messages.PolarDayPlain, RiteGroup.Celestial, EffectSlot.Daylight),
            [WeatherKind.PolarNight] = new Rite(() => Constants.Messages.PolarNightName, () => Constants.Messages.PolarNightPlain, RiteGroup.Celestial, EffectSlot.Daylight),
            [WeatherKind.GaleBreath] = new Rite(() => Constants.Messages.GaleBreathName, () => Constants.Messages.GaleBreathPlain, RiteGroup.Celestial, EffectSlot.Wind),
            [WeatherKind.SunFall] = new Rite(() => Constants.Messages.SunFallName, () => Constants.Messages.SunFallPlain, RiteGroup.Celestial),
            [WeatherKind.NoMist] = new Rite(() => Constants.Messages.NoMistName, () => Constants.Messages.NoMistPlain, RiteGroup.BiomeMastery, EffectSlot.Mistlands),
            [WeatherKind.Sootfall] = new Rite(() => Constants.Messages.SootfallName, () => Constants.Messages.SootfallPlain, RiteGroup.BiomeMastery, EffectSlot.Ashlands),
            [WeatherKind.AbyssalSurge] = new Rite(() => Constants.Messages.AbyssalSurgeName, () => Constants.Messages.AbyssalSurgePlain, RiteGroup.BiomeMastery, EffectSlot.Ocean),
            [WeatherKind.NaturesRebound] = new Rite(() => Constants.Messages.NaturesReboundName, () => Constants.Messages.NaturesReboundPlain, RiteGroup.BiomeMastery),
            [WeatherKind.Packward] = new Rite(() => Constants.Messages.PackwardName, () => Constants.Messages.PackwardPlain, RiteGroup.Domain, EffectSlot.Creatures, true),
            [WeatherKind.Carrion] = new Rite(() => Constants.Messages.CarrionName, () => Constants.Messages.CarrionPlain, RiteGroup.Domain, EffectSlot.Creatures, true),
            [WeatherKind.Verdant] = new Rite(() => Constants.Messages.VerdantName, () => Constants.Messages.VerdantPlain, RiteGroup.Domain, EffectSlot.Verdant, true),
            [WeatherKind.VatBoil] = new Rite(() => Constants.Messages.VatBoilName, () => Constants.Messages.VatBoilPlain, RiteGroup.Domain, EffectSlot.Fermenting, true),
            [WeatherKind.PitchBellows] = new Rite(() => Constants.Messages.PitchBellowsName, () => Constants.Messages.PitchBellowsPlain, RiteGroup.Domain, EffectSlot.Smelting, true),
            [WeatherKind.Kindred] = new Rite(() => Constants.Messages.KindredName, () => Constants.Messages.KindredPlain, RiteGroup.Domain, EffectSlot.Breeding, true),
            [WeatherKind.HarrowSpur] = new Rite(() => Constants.Messages.HarrowSpurName, () => Constants.Messages.HarrowSpurPlain, RiteGroup.Domain, EffectSlot.Spawners, true),
            [WeatherKind.AmberMend] = new Rite(() => Constants.Messages.AmberMendName, () => Constants.Messages.AmberMendPlain, RiteGroup.Domain, EffectSlot.Mending, true),
            [WeatherKind.SovereignWard] = new Rite(() => Constants.Messages.SovereignWardName, () => Constants.Messages.SovereignWardPlain, RiteGroup.Domain, EffectSlot.Ward, true),
            [WeatherKind.HearthHaul] = new Rite(() => Constants.Messages.HearthHaulName, () => Constants.Messages.HearthHaulPlain, RiteGroup.Domain, EffectSlot.Carrying, true),
            [WeatherKind.AetherClear] = new Rite(() => Constants.Messages.AetherClearName, () => Constants.Messages.AetherClearPlain, RiteGroup.Domain, EffectSlot.Clearing, true),
            [WeatherKind.ElderSprout] = new Rite(() => Constants.Messages.ElderSproutName, () => Constants.Messages.ElderSproutPlain, RiteGroup.Domain, EffectSlot.Sprouting, true),
            [WeatherKind.SentrySight] = new Rite(() => Constants.Messages.SentrySightName, () => Constants.Messages.SentrySightPlain, RiteGroup.Domain, EffectSlot.Sentries, true),
            [WeatherKind.TaprootSurge] = new Rite(() => Constants.Messages.TaprootSurgeName, () => Constants.Messages.TaprootSurgePlain, RiteGroup.Domain, EffectSlot.Sap, true),
            [WeatherKind.MantleAnchor] = new Rite(() => Constants.Messages.MantleAnchorName, () => Constants.Messages.MantleAnchorPlain, RiteGroup.Domain, EffectSlot.Anchoring, true),
            [WeatherKind.PrimalHearth] = new Rite(() => Constants.Messages.PrimalHearthName, () => Constants.Messages.PrimalHearthPlain, RiteGroup.Domain, EffectSlot.Lures, true),
            [WeatherKind.HearthKindle] = new Rite(() => Constants.Messages.HearthKindleName, () => Constants.Messages.HearthKindlePlain, RiteGroup.Domain, EffectSlot.Resting, true),
            [WeatherKind.Grounding] = new Rite(() => Constants.Messages.GroundingName, () => Constants.Messages.GroundingPlain, RiteGroup.Domain),
            [WeatherKind.CryptDelver] = new Rite(() => Constants.Messages.CryptDelverName, () => Constants.Messages.CryptDelverPlain, RiteGroup.Blessings),
            [WeatherKind.GlacialSatiety] = new Rite(() => Constants.Messages.GlacialSatietyName, () => Constants.Messages.GlacialSatietyPlain, RiteGroup.Blessings),
            [WeatherKind.VeinShatter] = new Rite(() => Constants.Messages.VeinShatterName, () => Constants.Messages.VeinShatterPlain, RiteGroup.Blessings),
            [WeatherKind.CarapaceTemper] = new Rite(() => Constants.Messages.CarapaceTemperName, () => Constants.Messages.CarapaceTemperPlain, RiteGroup.Blessings),
            [WeatherKind.GraveBind] = new Rite(() => Constants.Messages.GraveBindName, () => Constants.Messages.GraveBindPlain, RiteGroup.Blessings),
            [WeatherKind.FortunesBoon] = new Rite(() => Constants.Messages.FortunesBoonName, () => Constants.Messages.FortunesBoonPlain, RiteGroup.Blessings),
            [WeatherKind.Luminary] = new Rite(() => Constants.Messages.LuminaryName, () => Constants.Messages.LuminaryPlain, RiteGroup.Blessings),
            [WeatherKind.AbyssalDraw] = new Rite(() => Constants.Messages.AbyssalDrawName, () => Constants.Messages.AbyssalDrawPlain, RiteGroup.Blessings),
            [WeatherKind.FairWind] = new Rite(() => Constants.Messages.FairWindName, () => Constants.Messages.FairWindPlain, RiteGroup.Blessings),
            [WeatherKind.HushFelling] = new Rite(() => Constants.Messages.HushFellingName, () => Constants.Messages.HushFellingPlain, RiteGroup.Blessings),
            [WeatherKind.DraughtFlush] = new Rite(() => Constants.Messages.DraughtFlushName, () => Constants.Messages.DraughtFlushPlain, RiteGroup.Blessings),
            [WeatherKind.SoulTether] = new Rite(() => Constants.Messages.SoulTetherName, () => Constants.Messages.SoulTetherPlain, RiteGroup.Blessings),
            [WeatherKind.TundraShroud] = new Rite(() => Constants.Messages.TundraShroudName, () => Constants.Messages.TundraShroudPlain, RiteGroup.Blessings),
            [WeatherKind.ScaldDrift] = new Rite(() => Constants.Messages.ScaldDriftName, () => Constants.Messages.ScaldDriftPlain, RiteGroup.Blessings),
            [WeatherKind.TetherLock] = new Rite(() => Constants.Messages.TetherLockName, () => Constants.Messages.TetherLockPlain, RiteGroup.Blessings),
            [WeatherKind.StriderGirth] = new Rite(() => Constants.Messages.StriderGirthName, () => Constants.Messages.StriderGirthPlain, RiteGroup.Blessings),
            [WeatherKind.SecondKindle] = new Rite(() => Constants.Messages.SecondKindleName, () => Constants.Messages.SecondKindlePlain, RiteGroup.Blessings),
            [WeatherKind.PlumeWard] = new Rite(() => Constants.Messages.PlumeWardName, () => Constants.Messages.PlumeWardPlain, RiteGroup.Blessings),
            [WeatherKind.MorgenPouch] = new Rite(() => Constants.Messages.MorgenPouchName, () => Constants.Messages.MorgenPouchPlain, RiteGroup.Blessings),
            [WeatherKind.TendrilDraw] = new Rite(() => Constants.Messages.TendrilDrawName, () => Constants.Messages.TendrilDrawPlain, RiteGroup.Blessings),
            [WeatherKind.Skal] = new Rite(() => Constants.Messages.SkalName, () => Constants.Messages.SkalPlain, RiteGroup.Kinship),
            [WeatherKind.SkyCall] = new Rite(() => Constants.Messages.SkyCallName, () => Constants.Messages.SkyCallPlain, RiteGroup.Kinship),
            [WeatherKind.AnvilSpark] = new Rite(() => Constants.Messages.AnvilSparkName, () => Constants.Messages.AnvilSparkPlain, RiteGroup.Kinship),
            [WeatherKind.Eldhrimnir] = new Rite(() => Constants.Messages.EldhrimnirName, () => Constants.Messages.EldhrimnirPlain, RiteGroup.Kinship),
            [WeatherKind.RallyHorn] = new Rite(() => Constants.Messages.RallyHornName, () => Constants.Messages.RallyHornPlain, RiteGroup.Kinship),
            [WeatherKind.Crimson] = new Rite(() => Constants.Messages.CrimsonName, () => Constants.Messages.CrimsonPlain, RiteGroup.Reckoning, EffectSlot.Incursion, true),
            [WeatherKind.Ragnarok] = new Rite(() => Constants.Messages.RagnarokName, () => Constants.Messages.RagnarokPlain, RiteGroup.Reckoning, EffectSlot.Incursion, true),
            [WeatherKind.HoardBane] = new Rite(() => Constants.Messages.HoardBaneName, () => Constants.Messages.HoardBanePlain, RiteGroup.Reckoning, EffectSlot.Incursion, true),
            [WeatherKind.Sanctuary] = new Rite(() => Constants.Messages.SanctuaryName, () => Constants.Messages.SanctuaryPlain, RiteGroup.Reckoning),
            [WeatherKind.Unmaking] = new Rite(() => Constants.Messages.UnmakingName, () => Constants.Messages.UnmakingPlain, RiteGroup.Reckoning),
            [WeatherKind.LeySurvey] = new Rite(() => Constants.Messages.LeySurveyName, () => Constants.Messages.LeySurveyPlain, RiteGroup.Reckoning, EffectSlot.Survey, true),
        };

        /// <summary>
        /// One immutable table entry. A null Slot marks a rite with no effect slot, which HasSlot,
        /// Slot and Lasts all test. In the table, Located is true only for the slotted Domain
        /// rites, the three incursions and LeySurvey.
        /// </summary>
        private sealed class Rite
        {
            /// <summary>
            /// Delegates rather than strings, so each read of Name or Plain calls back into
            /// Constants.Messages at that moment.
            /// </summary>
            private readonly Func<string> name;
            private readonly Func<string> plain;

            /// <summary>
            /// slot and located are optional, so table entries that omit them get a null slot and
            /// false.
            /// </summary>
            public Rite(Func<string> name, Func<string> plain, RiteGroup group, EffectSlot? slot = null, bool located = false)
            {
                this.name = name;
                this.plain = plain;
                Group = group;
                Slot = slot;
                Located = located;
            }

            // Accessors rather than constants, so the text follows the language
            // switch like every other localized string.
            internal string Name => name();
            internal string Plain => plain();
            /// <summary>
            /// Required for every entry; Group, Lasts, Personal, ForEveryone and the colour helpers
            /// all read it.
            /// </summary>
            internal RiteGroup Group { get; }
            internal EffectSlot? Slot { get; }

            /// <summary>
            /// Set only through the constructor and exposed to callers by the static Located
            /// method.
            /// </summary>
            internal bool Located { get; }
        }

        /// <summary>
        /// A separate list from Rites: IsKnown and every lookup read the dictionary, not this
        /// array, so a new rite must be added to both. Its position here is independent of its
        /// position in the table; LeySurvey, for one, sits before Crimson here but last in Rites.
        /// </summary>
        internal static readonly WeatherKind[] All =
        {
            WeatherKind.Clear,
            WeatherKind.Thunderstorm,
            WeatherKind.Rain,
            WeatherKind.Mist,
            WeatherKind.Aurora,
            WeatherKind.Reset,
            WeatherKind.PolarDay,
            WeatherKind.PolarNight,
            WeatherKind.GaleBreath,
            WeatherKind.SunFall,
            WeatherKind.NoMist,
            WeatherKind.Sootfall,
            WeatherKind.AbyssalSurge,
            WeatherKind.NaturesRebound,
            WeatherKind.Packward,
            WeatherKind.Carrion,
            WeatherKind.Verdant,
            WeatherKind.VatBoil,
            WeatherKind.PitchBellows,
            WeatherKind.Kindred,
            WeatherKind.HarrowSpur,
            WeatherKind.AmberMend,
            WeatherKind.SovereignWard,
            WeatherKind.HearthHaul,
            WeatherKind.AetherClear,
            WeatherKind.ElderSprout,
            WeatherKind.SentrySight,
            WeatherKind.TaprootSurge,
            WeatherKind.MantleAnchor,
            WeatherKind.PrimalHearth,
            WeatherKind.HearthKindle,
            WeatherKind.Grounding,
            WeatherKind.CryptDelver,
            WeatherKind.GlacialSatiety,
            WeatherKind.VeinShatter,
            WeatherKind.CarapaceTemper,
            WeatherKind.GraveBind,
            WeatherKind.FortunesBoon,
            WeatherKind.Luminary,
            WeatherKind.AbyssalDraw,
            WeatherKind.FairWind,
            WeatherKind.HushFelling,
            WeatherKind.DraughtFlush,
            WeatherKind.SoulTether,
            WeatherKind.TundraShroud,
            WeatherKind.ScaldDrift,
            WeatherKind.TetherLock,
            WeatherKind.StriderGirth,
            WeatherKind.SecondKindle,
            WeatherKind.PlumeWard,
            WeatherKind.MorgenPouch,
            WeatherKind.TendrilDraw,
            WeatherKind.Skal,
            WeatherKind.SkyCall,
            WeatherKind.AnvilSpark,
            WeatherKind.Eldhrimnir,
            WeatherKind.RallyHorn,
            WeatherKind.LeySurvey,
            WeatherKind.Crimson,
            WeatherKind.Ragnarok,
            WeatherKind.HoardBane,
            WeatherKind.Sanctuary,
            WeatherKind.Unmaking,
        };

        // The effect slots, in their fixed order.
        internal static readonly EffectSlot[] Slots =
        {
            EffectSlot.Weather,
            EffectSlot.Daylight,
            EffectSlot.Mistlands,
            EffectSlot.Ashlands,
            EffectSlot.Incursion,
            EffectSlot.Verdant,
            EffectSlot.Creatures,
            EffectSlot.Fermenting,
            EffectSlot.Mending,
            EffectSlot.Ocean,
            EffectSlot.Ward,
            EffectSlot.Wind,
            EffectSlot.Smelting,
            EffectSlot.Breeding,
            EffectSlot.Spawners,
            EffectSlot.Carrying,
            EffectSlot.Clearing,
            EffectSlot.Sprouting,
            EffectSlot.Sentries,
            EffectSlot.Sap,
            EffectSlot.Anchoring,
            EffectSlot.Lures,
            EffectSlot.Resting,
            EffectSlot.Survey,
        };

        // The thematic groups, in display order.
        internal static readonly RiteGroup[] Groups =
        {
            RiteGroup.Atmospheric,
            RiteGroup.Celestial,
            RiteGroup.BiomeMastery,
            RiteGroup.Domain,
            RiteGroup.Blessings,
            RiteGroup.Kinship,
            RiteGroup.Reckoning, // The armageddon rites sit last
        };

        internal static bool IsKnown(WeatherKind kind)
        {
            // The only direct membership test. The other lookups get the same effect by returning
            // their fallback when TryGetValue fails.
            return Rites.ContainsKey(kind);
        }

        internal static bool Personal(WeatherKind kind)
        {
            // True exactly for the Blessings group, and false for any kind missing from Rites.
            // WorksWithoutServerMod builds on it.
            return Rites.TryGetValue(kind, out var rite) && rite.Group == RiteGroup.Blessings;
        }

        // The Kinship rites, which reach every player.
        internal static bool ForEveryone(WeatherKind kind)
        {
            // Clashes relies on this, so any two Kinship rites exclude each other even though none
            // of them has a slot to share.
            return Rites.TryGetValue(kind, out var rite) && rite.Group == RiteGroup.Kinship;
        }

        // Whether a rite runs on a timer rather than acting once.
        internal static bool Lasts(WeatherKind kind)
        {
            // SoulTether is removed first; after that, a rite lasts if it has a slot or belongs to
            // Blessings or Reckoning. So Clear (Weather slot) lasts and Reset (Atmospheric, no
            // slot) does not. Sanctuary and Unmaking (Reckoning, no slot) last, while Kinship
            // rites, which have neither a slot nor one of those groups, do not. An unknown kind
            // fails the lookup and returns false.
            return Rites.TryGetValue(kind, out var rite)
                && !InstantBlessing(kind)
                && (rite.Slot != null || rite.Group is RiteGroup.Blessings or RiteGroup.Reckoning);
        }

        // Rites that need no server-side install: Unmaking, the personal blessings
        // bar Soul Tether, and the Kinship rites bar Rally Horn.
        internal static bool WorksWithoutServerMod(WeatherKind kind)
        {
            // Each exception is paired with its group test, so SoulTether and RallyHorn return
            // false while the rest of Blessings and Kinship return true. Every slotted rite, and
            // every Reckoning rite except Unmaking, returns false.
            return kind == WeatherKind.Unmaking
                || (Personal(kind) && kind != WeatherKind.SoulTether)
                || (ForEveryone(kind) && kind != WeatherKind.RallyHorn);
        }

        internal static bool InstantBlessing(WeatherKind kind)
        {
            // Lasts calls this, so a kind added here stops counting as a lasting rite even when it
            // has a slot or a lasting group.
            return kind == WeatherKind.SoulTether;
        }

        // The two rites no calendar duration ever expires.
        internal static bool Untimed(WeatherKind kind)
        {
            // Matched by value rather than through Rites, so the answer does not depend on the
            // table. Both are incursions; Crimson, the third incursion, is left out.
            return kind is WeatherKind.Ragnarok or WeatherKind.HoardBane;
        }

        internal static bool HasSlot(WeatherKind kind)
        {
            // Guard for Slot: Ends, IsIncursion and Clashes call it first, so a slotless rite is
            // never taken for one that holds the Weather slot.
            return Rites.TryGetValue(kind, out var rite) && rite.Slot != null;
        }

        internal static EffectSlot Slot(WeatherKind kind)
        {
            // Returns Weather both for unknown kinds and for known rites without a slot, so the
            // result alone cannot tell Clear from Reset; check HasSlot first. The pattern
            // rite.Slot is { } slot unwraps the nullable only when it holds a value.
            return Rites.TryGetValue(kind, out var rite) && rite.Slot is { } slot ? slot : EffectSlot.Weather;
        }

        internal static RiteGroup Group(WeatherKind kind)
        {
            // A kind missing from Rites reports Atmospheric. That fallback also gives it the
            // atmospheric colour in ColorHex, Color and Colored.
            return Rites.TryGetValue(kind, out var rite) ? rite.Group : RiteGroup.Atmospheric;
        }

        internal static bool Located(WeatherKind kind)
        {
            // False for any kind missing from Rites.
            return Rites.TryGetValue(kind, out var rite) && rite.Located;
        }

        internal static string Name(WeatherKind kind)
        {
            // Reading rite.Name invokes the stored delegate, so the text reflects the current
            // language. Kinds outside the table give an empty string.
            return Rites.TryGetValue(kind, out var rite) ? rite.Name : string.Empty;
        }

        internal static string Plain(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out var rite) ? rite.Plain : string.Empty;
        }

        internal static string Flavour(WeatherKind kind)
        {
            // Not read from Rites; this is its own switch over Constants.Messages, evaluated on
            // each call. A kind without an arm here, unknown kinds included, falls through to
            // Plain, which is empty for kinds outside Rites.
            return kind switch
            {
                WeatherKind.Clear => Constants.Messages.ClearFlavour,
                WeatherKind.Thunderstorm => Constants.Messages.ThunderstormFlavour,
                WeatherKind.Rain => Constants.Messages.RainFlavour,
                WeatherKind.Mist => Constants.Messages.MistFlavour,
                WeatherKind.Aurora => Constants.Messages.AuroraFlavour,
                WeatherKind.Reset => Constants.Messages.ResetFlavour,
                WeatherKind.PolarDay => Constants.Messages.PolarDayFlavour,
                WeatherKind.PolarNight => Constants.Messages.PolarNightFlavour,
                WeatherKind.GaleBreath => Constants.Messages.GaleBreathFlavour,
                WeatherKind.SunFall => Constants.Messages.SunFallFlavour,
                WeatherKind.NoMist => Constants.Messages.NoMistFlavour,
                WeatherKind.Sootfall => Constants.Messages.SootfallFlavour,
                WeatherKind.AbyssalSurge => Constants.Messages.AbyssalSurgeFlavour,
                WeatherKind.NaturesRebound => Constants.Messages.NaturesReboundFlavour,
                WeatherKind.Packward => Constants.Messages.PackwardFlavour,
                WeatherKind.Carrion => Constants.Messages.CarrionFlavour,
                WeatherKind.Verdant => Constants.Messages.VerdantFlavour,
                WeatherKind.VatBoil => Constants.Messages.VatBoilFlavour,
                WeatherKind.PitchBellows => Constants.Messages.PitchBellowsFlavour,
                WeatherKind.Kindred => Constants.Messages.KindredFlavour,
                WeatherKind.HarrowSpur => Constants.Messages.HarrowSpurFlavour,
                WeatherKind.AmberMend => Constants.Messages.AmberMendFlavour,
                WeatherKind.SovereignWard => Constants.Messages.SovereignWardFlavour,
                WeatherKind.HearthHaul => Constants.Messages.HearthHaulFlavour,
                WeatherKind.AetherClear => Constants.Messages.AetherClearFlavour,
                WeatherKind.Grounding => Constants.Messages.GroundingFlavour,
                WeatherKind.CryptDelver => Constants.Messages.CryptDelverFlavour,
                WeatherKind.GlacialSatiety => Constants.Messages.GlacialSatietyFlavour,
                WeatherKind.VeinShatter => Constants.Messages.VeinShatterFlavour,
                WeatherKind.CarapaceTemper => Constants.Messages.CarapaceTemperFlavour,
                WeatherKind.GraveBind => Constants.Messages.GraveBindFlavour,
                WeatherKind.FortunesBoon => Constants.Messages.FortunesBoonFlavour,
                WeatherKind.Luminary => Constants.Messages.LuminaryFlavour,
                WeatherKind.AbyssalDraw => Constants.Messages.AbyssalDrawFlavour,
                WeatherKind.FairWind => Constants.Messages.FairWindFlavour,
                WeatherKind.HushFelling => Constants.Messages.HushFellingFlavour,
                WeatherKind.DraughtFlush => Constants.Messages.DraughtFlushFlavour,
                WeatherKind.SoulTether => Constants.Messages.SoulTetherFlavour,
                WeatherKind.TundraShroud => Constants.Messages.TundraShroudFlavour,
                WeatherKind.Skal => Constants.Messages.SkalFlavour,
                WeatherKind.SkyCall => Constants.Messages.SkyCallFlavour,
                WeatherKind.AnvilSpark => Constants.Messages.AnvilSparkFlavour,
                WeatherKind.Eldhrimnir => Constants.Messages.EldhrimnirFlavour,
                WeatherKind.RallyHorn => Constants.Messages.RallyHornFlavour,
                WeatherKind.Crimson => Constants.Messages.CrimsonFlavour,
                WeatherKind.Ragnarok => Constants.Messages.RagnarokFlavour,
                WeatherKind.HoardBane => Constants.Messages.HoardBaneFlavour,
                WeatherKind.Sanctuary => Constants.Messages.SanctuaryFlavour,
                WeatherKind.Unmaking => Constants.Messages.UnmakingFlavour,
                WeatherKind.ElderSprout => Constants.Messages.ElderSproutFlavour,
                WeatherKind.PlumeWard => Constants.Messages.PlumeWardFlavour,
                WeatherKind.SentrySight => Constants.Messages.SentrySightFlavour,
                WeatherKind.TaprootSurge => Constants.Messages.TaprootSurgeFlavour,
                WeatherKind.MantleAnchor => Constants.Messages.MantleAnchorFlavour,
                WeatherKind.PrimalHearth => Constants.Messages.PrimalHearthFlavour,
                WeatherKind.HearthKindle => Constants.Messages.HearthKindleFlavour,
                WeatherKind.ScaldDrift => Constants.Messages.ScaldDriftFlavour,
                WeatherKind.TetherLock => Constants.Messages.TetherLockFlavour,
                WeatherKind.StriderGirth => Constants.Messages.StriderGirthFlavour,
                WeatherKind.SecondKindle => Constants.Messages.SecondKindleFlavour,
                WeatherKind.MorgenPouch => Constants.Messages.MorgenPouchFlavour,
                WeatherKind.TendrilDraw => Constants.Messages.TendrilDrawFlavour,
                WeatherKind.LeySurvey => Constants.Messages.LeySurveyFlavour,
                _ => Plain(kind),
            };
        }

        internal static string Performed(WeatherKind kind)
        {
            // Same shape as Flavour but with its own list of arms. A new rite needs an arm here
            // too, or its cast message falls back to its Plain text.
            return kind switch
            {
                WeatherKind.Clear => Constants.Messages.ClearPerformed,
                WeatherKind.Thunderstorm => Constants.Messages.ThunderstormPerformed,
                WeatherKind.Rain => Constants.Messages.RainPerformed,
                WeatherKind.Mist => Constants.Messages.MistPerformed,
                WeatherKind.Aurora => Constants.Messages.AuroraPerformed,
                WeatherKind.Reset => Constants.Messages.ResetPerformed,
                WeatherKind.PolarDay => Constants.Messages.PolarDayPerformed,
                WeatherKind.PolarNight => Constants.Messages.PolarNightPerformed,
                WeatherKind.GaleBreath => Constants.Messages.GaleBreathPerformed,
                WeatherKind.SunFall => Constants.Messages.SunFallPerformed,
                WeatherKind.NoMist => Constants.Messages.NoMistPerformed,
                WeatherKind.Sootfall => Constants.Messages.SootfallPerformed,
                WeatherKind.AbyssalSurge => Constants.Messages.AbyssalSurgePerformed,
                WeatherKind.NaturesRebound => Constants.Messages.NaturesReboundPerformed,
                WeatherKind.Packward => Constants.Messages.PackwardPerformed,
                WeatherKind.Carrion => Constants.Messages.CarrionPerformed,
                WeatherKind.Verdant => Constants.Messages.VerdantPerformed,
                WeatherKind.VatBoil => Constants.Messages.VatBoilPerformed,
                WeatherKind.PitchBellows => Constants.Messages.PitchBellowsPerformed,
                WeatherKind.Kindred => Constants.Messages.KindredPerformed,
                WeatherKind.HarrowSpur => Constants.Messages.HarrowSpurPerformed,
                WeatherKind.AmberMend => Constants.Messages.AmberMendPerformed,
                WeatherKind.SovereignWard => Constants.Messages.SovereignWardPerformed,
                WeatherKind.HearthHaul => Constants.Messages.HearthHaulPerformed,
                WeatherKind.AetherClear => Constants.Messages.AetherClearPerformed,
                WeatherKind.ElderSprout => Constants.Messages.ElderSproutPerformed,
                WeatherKind.PlumeWard => Constants.Messages.PlumeWardPerformed,
                WeatherKind.SentrySight => Constants.Messages.SentrySightPerformed,
                WeatherKind.TaprootSurge => Constants.Messages.TaprootSurgePerformed,
                WeatherKind.MantleAnchor => Constants.Messages.MantleAnchorPerformed,
                WeatherKind.PrimalHearth => Constants.Messages.PrimalHearthPerformed,
                WeatherKind.HearthKindle => Constants.Messages.HearthKindlePerformed,
                WeatherKind.Grounding => Constants.Messages.GroundingPerformed,
                WeatherKind.CryptDelver => Constants.Messages.CryptDelverPerformed,
                WeatherKind.GlacialSatiety => Constants.Messages.GlacialSatietyPerformed,
                WeatherKind.VeinShatter => Constants.Messages.VeinShatterPerformed,
                WeatherKind.CarapaceTemper => Constants.Messages.CarapaceTemperPerformed,
                WeatherKind.GraveBind => Constants.Messages.GraveBindPerformed,
                WeatherKind.FortunesBoon => Constants.Messages.FortunesBoonPerformed,
                WeatherKind.Luminary => Constants.Messages.LuminaryPerformed,
                WeatherKind.AbyssalDraw => Constants.Messages.AbyssalDrawPerformed,
                WeatherKind.FairWind => Constants.Messages.FairWindPerformed,
                WeatherKind.HushFelling => Constants.Messages.HushFellingPerformed,
                WeatherKind.DraughtFlush => Constants.Messages.DraughtFlushPerformed,
                WeatherKind.SoulTether => Constants.Messages.SoulTetherPerformed,
                WeatherKind.TundraShroud => Constants.Messages.TundraShroudPerformed,
                WeatherKind.ScaldDrift => Constants.Messages.ScaldDriftPerformed,
                WeatherKind.TetherLock => Constants.Messages.TetherLockPerformed,
                WeatherKind.StriderGirth => Constants.Messages.StriderGirthPerformed,
                WeatherKind.SecondKindle => Constants.Messages.SecondKindlePerformed,
                WeatherKind.MorgenPouch => Constants.Messages.MorgenPouchPerformed,
                WeatherKind.TendrilDraw => Constants.Messages.TendrilDrawPerformed,
                WeatherKind.Crimson => Constants.Messages.CrimsonPerformed,
                WeatherKind.Ragnarok => Constants.Messages.RagnarokPerformed,
                WeatherKind.HoardBane => Constants.Messages.HoardBanePerformed,
                WeatherKind.Sanctuary => Constants.Messages.SanctuaryPerformed,
                WeatherKind.Unmaking => Constants.Messages.UnmakingPerformed,
                WeatherKind.LeySurvey => Constants.Messages.LeySurveyPerformed,
                _ => Plain(kind),
            };
        }

        internal static string GroupName(RiteGroup group)
        {
            // A RiteGroup value without an arm yields an empty string rather than an exception.
            return group switch
            {
                RiteGroup.Atmospheric => Constants.Messages.GroupAtmospheric,
                RiteGroup.Celestial => Constants.Messages.GroupCelestial,
                RiteGroup.BiomeMastery => Constants.Messages.GroupBiomeMastery,
                RiteGroup.Domain => Constants.Messages.GroupDomain,
                RiteGroup.Reckoning => Constants.Messages.GroupReckoning,
                RiteGroup.Blessings => Constants.Messages.GroupBlessings,
                RiteGroup.Kinship => Constants.Messages.GroupKinship,
                _ => string.Empty,
            };
        }

        // The group's colour in <color> markup form, for inline highlighting.
        internal static string ColorHex(WeatherKind kind)
        {
            // Goes through Group, so a kind missing from Rites gets the Atmospheric colour.
            return GroupColorHex(Group(kind));
        }

        internal static string GroupColorHex(RiteGroup group)
        {
            // Reckoning has no arm of its own and shares the default value with any group not
            // listed.
            return group switch
            {
                RiteGroup.Atmospheric => "#9fd8ff",
                RiteGroup.Celestial => "#ffd27a",
                RiteGroup.BiomeMastery => "#c9a6ff",
                RiteGroup.Domain => "#9fe07a",
                RiteGroup.Blessings => "#e6ecff",
                RiteGroup.Kinship => "#f2b35a",
                _ => "#ff7a6a",
            };
        }

        // The group's colour as a Unity colour.
        internal static Color Color(WeatherKind kind)
        {
            // A separate table from GroupColorHex: these float components are written out
            // independently of the hex strings, so changing a group's colour means editing both.
            // Reckoning again takes the default arm.
            return Group(kind) switch
            {
                RiteGroup.Atmospheric => new Color(0.45f, 0.8f, 1f),
                RiteGroup.Celestial => new Color(1f, 0.78f, 0.3f),
                RiteGroup.BiomeMastery => new Color(0.75f, 0.55f, 1f),
                RiteGroup.Domain => new Color(0.55f, 0.9f, 0.4f),
                RiteGroup.Blessings => new Color(0.88f, 0.92f, 1f),
                RiteGroup.Kinship => new Color(0.95f, 0.66f, 0.28f),
                _ => new Color(1f, 0.4f, 0.32f),
            };
        }

        // The name, group-coloured.
        internal static string Colored(WeatherKind kind)
        {
            // Builds Unity rich-text markup, for example <color=#9fe07a>…</color> around a Domain
            // rite's name. For a kind missing from Rites, Name is empty and Group falls back to
            // Atmospheric, which gives an empty tag in the atmospheric colour.
            return $"<color={ColorHex(kind)}>{Name(kind)}</color>";
        }
    }
}
