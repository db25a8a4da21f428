/*
 * Holds fixed data for each weather kind in its table and answers questions about that data: the
 * kind's group, its optional effect slot, its Located flag, and the text and colours it shows. The
 * private Rites table is the source for group, slot, Located and text. Most query methods read it
 * with TryGetValue and return a fixed fallback for kinds that are not in it. Ends, IsIncursion and
 * Clashes are built on HasSlot, Slot, Group and IsDomainSlot, and decide which kinds end or
 * exclude each other. The text methods read Messages each time they are called. The colour methods
 * derive a rich-text hex tag and a UnityEngine Color from the kind's group.
 */
using System.Collections.Generic;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    internal static class WeatherKinds
    {
        /// <summary>
        /// One table entry: two text delegates, the group, an optional effect slot and a Located
        /// flag. A null Slot means the kind takes no slot, which makes HasSlot false and lets Slot
        /// fall back to Weather.
        /// </summary>
        private sealed class Rite
        {
            /// <summary>
            /// Stored as delegates rather than strings, so every read of Name evaluates the
            /// Messages property again. A value that changes in Messages after the table is built
            /// is therefore still picked up.
            /// </summary>
            private System.Func<string> nameSource;
            /// <summary>
            /// Read the same way as nameSource, on every access of Plain.
            /// </summary>
            private System.Func<string> plainSource;

            /// <summary>
            /// located defaults to false, so only entries that pass located: true report Located.
            /// slot is null for kinds that occupy no slot.
            /// </summary>
            public Rite(System.Func<string> name, System.Func<string> plain, RiteGroup group, EffectSlot? slot, bool located = false)
            {
                this.nameSource = name;
                this.plainSource = plain;
                this.Group = group;
                this.Slot = slot;
                this.Located = located;
            }

            /// <summary>
            /// Calls the delegate on each access and caches nothing.
            /// </summary>
            internal string Name => this.nameSource();

            internal string Plain => this.plainSource();

            internal RiteGroup Group { get; }

            internal EffectSlot? Slot { get; }

            internal bool Located { get; }
        }

        /// <summary>
        /// Keyed by kind. A kind absent from this table gets each query's fallback: the Atmospheric
        /// group, the Weather slot, empty text, not located and no slot. Kinds that share a slot
        /// exclude each other in Clashes; for example, Clear, Thunderstorm, Rain, Mist and Aurora
        /// all take Weather. The enders Reset, SunFall, NaturesRebound, Grounding and Sanctuary
        /// have no slot, and this is what stops their own rules in Ends from matching them.
        /// </summary>
        private static readonly Dictionary<WeatherKind, Rite> Rites = new Dictionary<WeatherKind, Rite>
        {
            [WeatherKind.Clear] = new Rite(() => Messages.ClearName, () => Messages.ClearPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Thunderstorm] = new Rite(() => Messages.ThunderstormName, () => Messages.ThunderstormPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Rain] = new Rite(() => Messages.RainName, () => Messages.RainPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Mist] = new Rite(() => Messages.MistName, () => Messages.MistPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Aurora] = new Rite(() => Messages.AuroraName, () => Messages.AuroraPlain, RiteGroup.Atmospheric, EffectSlot.Weather),
            [WeatherKind.Reset] = new Rite(() => Messages.ResetName, () => Messages.ResetPlain, RiteGroup.Atmospheric, null),
            [WeatherKind.PolarDay] = new Rite(() => Messages.PolarDayName, () => Messages.PolarDayPlain, RiteGroup.Celestial, EffectSlot.Daylight),
            [WeatherKind.PolarNight] = new Rite(() => Messages.PolarNightName, () => Messages.PolarNightPlain, RiteGroup.Celestial, EffectSlot.Daylight),
            [WeatherKind.GaleBreath] = new Rite(() => Messages.GaleBreathName, () => Messages.GaleBreathPlain, RiteGroup.Celestial, EffectSlot.Wind),
            [WeatherKind.SunFall] = new Rite(() => Messages.SunFallName, () => Messages.SunFallPlain, RiteGroup.Celestial, null),
            [WeatherKind.NoMist] = new Rite(() => Messages.NoMistName, () => Messages.NoMistPlain, RiteGroup.BiomeMastery, EffectSlot.Mistlands),
            [WeatherKind.Sootfall] = new Rite(() => Messages.SootfallName, () => Messages.SootfallPlain, RiteGroup.BiomeMastery, EffectSlot.Ashlands),
            [WeatherKind.AbyssalSurge] = new Rite(() => Messages.AbyssalSurgeName, () => Messages.AbyssalSurgePlain, RiteGroup.BiomeMastery, EffectSlot.Ocean),
            [WeatherKind.NaturesRebound] = new Rite(() => Messages.NaturesReboundName, () => Messages.NaturesReboundPlain, RiteGroup.BiomeMastery, null),
            [WeatherKind.Packward] = new Rite(() => Messages.PackwardName, () => Messages.PackwardPlain, RiteGroup.Domain, EffectSlot.Creatures, located: true),
            [WeatherKind.Carrion] = new Rite(() => Messages.CarrionName, () => Messages.CarrionPlain, RiteGroup.Domain, EffectSlot.Creatures, located: true),
            [WeatherKind.Verdant] = new Rite(() => Messages.VerdantName, () => Messages.VerdantPlain, RiteGroup.Domain, EffectSlot.Verdant, located: true),
            [WeatherKind.VatBoil] = new Rite(() => Messages.VatBoilName, () => Messages.VatBoilPlain, RiteGroup.Domain, EffectSlot.Fermenting, located: true),
            [WeatherKind.PitchBellows] = new Rite(() => Messages.PitchBellowsName, () => Messages.PitchBellowsPlain, RiteGroup.Domain, EffectSlot.Smelting, located: true),
            [WeatherKind.Kindred] = new Rite(() => Messages.KindredName, () => Messages.KindredPlain, RiteGroup.Domain, EffectSlot.Breeding, located: true),
            [WeatherKind.HarrowSpur] = new Rite(() => Messages.HarrowSpurName, () => Messages.HarrowSpurPlain, RiteGroup.Domain, EffectSlot.Spawners, located: true),
            [WeatherKind.AmberMend] = new Rite(() => Messages.AmberMendName, () => Messages.AmberMendPlain, RiteGroup.Domain, EffectSlot.Mending, located: true),
            [WeatherKind.SovereignWard] = new Rite(() => Messages.SovereignWardName, () => Messages.SovereignWardPlain, RiteGroup.Domain, EffectSlot.Ward, located: true),
            [WeatherKind.HearthHaul] = new Rite(() => Messages.HearthHaulName, () => Messages.HearthHaulPlain, RiteGroup.Domain, EffectSlot.Carrying, located: true),
            [WeatherKind.AetherClear] = new Rite(() => Messages.AetherClearName, () => Messages.AetherClearPlain, RiteGroup.Domain, EffectSlot.Clearing, located: true),
            [WeatherKind.ElderSprout] = new Rite(() => Messages.ElderSproutName, () => Messages.ElderSproutPlain, RiteGroup.Domain, EffectSlot.Sprouting, located: true),
            [WeatherKind.SentrySight] = new Rite(() => Messages.SentrySightName, () => Messages.SentrySightPlain, RiteGroup.Domain, EffectSlot.Sentries, located: true),
            [WeatherKind.TaprootSurge] = new Rite(() => Messages.TaprootSurgeName, () => Messages.TaprootSurgePlain, RiteGroup.Domain, EffectSlot.Sap, located: true),
            [WeatherKind.MantleAnchor] = new Rite(() => Messages.MantleAnchorName, () => Messages.MantleAnchorPlain, RiteGroup.Domain, EffectSlot.Anchoring, located: true),
            [WeatherKind.PrimalHearth] = new Rite(() => Messages.PrimalHearthName, () => Messages.PrimalHearthPlain, RiteGroup.Domain, EffectSlot.Lures, located: true),
            [WeatherKind.HearthKindle] = new Rite(() => Messages.HearthKindleName, () => Messages.HearthKindlePlain, RiteGroup.Domain, EffectSlot.Resting, located: true),
            [WeatherKind.Grounding] = new Rite(() => Messages.GroundingName, () => Messages.GroundingPlain, RiteGroup.Domain, null),
            [WeatherKind.CryptDelver] = new Rite(() => Messages.CryptDelverName, () => Messages.CryptDelverPlain, RiteGroup.Blessings, null),
            [WeatherKind.GlacialSatiety] = new Rite(() => Messages.GlacialSatietyName, () => Messages.GlacialSatietyPlain, RiteGroup.Blessings, null),
            [WeatherKind.VeinShatter] = new Rite(() => Messages.VeinShatterName, () => Messages.VeinShatterPlain, RiteGroup.Blessings, null),
            [WeatherKind.CarapaceTemper] = new Rite(() => Messages.CarapaceTemperName, () => Messages.CarapaceTemperPlain, RiteGroup.Blessings, null),
            [WeatherKind.GraveBind] = new Rite(() => Messages.GraveBindName, () => Messages.GraveBindPlain, RiteGroup.Blessings, null),
            [WeatherKind.FortunesBoon] = new Rite(() => Messages.FortunesBoonName, () => Messages.FortunesBoonPlain, RiteGroup.Blessings, null),
            [WeatherKind.Luminary] = new Rite(() => Messages.LuminaryName, () => Messages.LuminaryPlain, RiteGroup.Blessings, null),
            [WeatherKind.AbyssalDraw] = new Rite(() => Messages.AbyssalDrawName, () => Messages.AbyssalDrawPlain, RiteGroup.Blessings, null),
            [WeatherKind.FairWind] = new Rite(() => Messages.FairWindName, () => Messages.FairWindPlain, RiteGroup.Blessings, null),
            [WeatherKind.HushFelling] = new Rite(() => Messages.HushFellingName, () => Messages.HushFellingPlain, RiteGroup.Blessings, null),
            [WeatherKind.DraughtFlush] = new Rite(() => Messages.DraughtFlushName, () => Messages.DraughtFlushPlain, RiteGroup.Blessings, null),
            [WeatherKind.SoulTether] = new Rite(() => Messages.SoulTetherName, () => Messages.SoulTetherPlain, RiteGroup.Blessings, null),
            [WeatherKind.TundraShroud] = new Rite(() => Messages.TundraShroudName, () => Messages.TundraShroudPlain, RiteGroup.Blessings, null),
            [WeatherKind.ScaldDrift] = new Rite(() => Messages.ScaldDriftName, () => Messages.ScaldDriftPlain, RiteGroup.Blessings, null),
            [WeatherKind.TetherLock] = new Rite(() => Messages.TetherLockName, () => Messages.TetherLockPlain, RiteGroup.Blessings, null),
            [WeatherKind.StriderGirth] = new Rite(() => Messages.StriderGirthName, () => Messages.StriderGirthPlain, RiteGroup.Blessings, null),
            [WeatherKind.SecondKindle] = new Rite(() => Messages.SecondKindleName, () => Messages.SecondKindlePlain, RiteGroup.Blessings, null),
            [WeatherKind.PlumeWard] = new Rite(() => Messages.PlumeWardName, () => Messages.PlumeWardPlain, RiteGroup.Blessings, null),
            [WeatherKind.MorgenPouch] = new Rite(() => Messages.MorgenPouchName, () => Messages.MorgenPouchPlain, RiteGroup.Blessings, null),
            [WeatherKind.TendrilDraw] = new Rite(() => Messages.TendrilDrawName, () => Messages.TendrilDrawPlain, RiteGroup.Blessings, null),
            [WeatherKind.Skal] = new Rite(() => Messages.SkalName, () => Messages.SkalPlain, RiteGroup.Kinship, null),
            [WeatherKind.SkyCall] = new Rite(() => Messages.SkyCallName, () => Messages.SkyCallPlain, RiteGroup.Kinship, null),
            [WeatherKind.AnvilSpark] = new Rite(() => Messages.AnvilSparkName, () => Messages.AnvilSparkPlain, RiteGroup.Kinship, null),
            [WeatherKind.Eldhrimnir] = new Rite(() => Messages.EldhrimnirName, () => Messages.EldhrimnirPlain, RiteGroup.Kinship, null),
            [WeatherKind.RallyHorn] = new Rite(() => Messages.RallyHornName, () => Messages.RallyHornPlain, RiteGroup.Kinship, null),
            [WeatherKind.Crimson] = new Rite(() => Messages.CrimsonName, () => Messages.CrimsonPlain, RiteGroup.Reckoning, EffectSlot.Incursion, located: true),
            [WeatherKind.Ragnarok] = new Rite(() => Messages.RagnarokName, () => Messages.RagnarokPlain, RiteGroup.Reckoning, EffectSlot.Incursion, located: true),
            [WeatherKind.HoardBane] = new Rite(() => Messages.HoardBaneName, () => Messages.HoardBanePlain, RiteGroup.Reckoning, EffectSlot.Incursion, located: true),
            [WeatherKind.Sanctuary] = new Rite(() => Messages.SanctuaryName, () => Messages.SanctuaryPlain, RiteGroup.Reckoning, null),
            [WeatherKind.Unmaking] = new Rite(() => Messages.UnmakingName, () => Messages.UnmakingPlain, RiteGroup.Reckoning, null),
        };

        /// <summary>
        /// Holds the same 62 kinds as Rites, in the same order, grouped by RiteGroup. It gives the
        /// ordered sequence that the dictionary does not guarantee. A kind added to Rites must also
        /// be added here, or it will not appear in All.
        /// </summary>
        internal static readonly WeatherKind[] All =
        {
            WeatherKind.Clear, WeatherKind.Thunderstorm, WeatherKind.Rain, WeatherKind.Mist, WeatherKind.Aurora, WeatherKind.Reset,
            WeatherKind.PolarDay, WeatherKind.PolarNight, WeatherKind.GaleBreath, WeatherKind.SunFall, WeatherKind.NoMist, WeatherKind.Sootfall, WeatherKind.AbyssalSurge, WeatherKind.NaturesRebound, WeatherKind.Packward, WeatherKind.Carrion, WeatherKind.Verdant, WeatherKind.VatBoil, WeatherKind.PitchBellows,
            WeatherKind.Kindred, WeatherKind.HarrowSpur, WeatherKind.AmberMend, WeatherKind.SovereignWard, WeatherKind.HearthHaul, WeatherKind.AetherClear, WeatherKind.ElderSprout, WeatherKind.SentrySight, WeatherKind.TaprootSurge, WeatherKind.MantleAnchor, WeatherKind.PrimalHearth, WeatherKind.HearthKindle, WeatherKind.Grounding,
            WeatherKind.CryptDelver, WeatherKind.GlacialSatiety, WeatherKind.VeinShatter, WeatherKind.CarapaceTemper, WeatherKind.GraveBind, WeatherKind.FortunesBoon, WeatherKind.Luminary, WeatherKind.AbyssalDraw, WeatherKind.FairWind, WeatherKind.HushFelling, WeatherKind.DraughtFlush, WeatherKind.SoulTether, WeatherKind.TundraShroud, WeatherKind.ScaldDrift, WeatherKind.TetherLock, WeatherKind.StriderGirth, WeatherKind.SecondKindle, WeatherKind.PlumeWard, WeatherKind.MorgenPouch, WeatherKind.TendrilDraw,
            WeatherKind.Skal, WeatherKind.SkyCall, WeatherKind.AnvilSpark, WeatherKind.Eldhrimnir, WeatherKind.RallyHorn,
            WeatherKind.Crimson, WeatherKind.Ragnarok, WeatherKind.HoardBane, WeatherKind.Sanctuary, WeatherKind.Unmaking,
        };

        /// <summary>
        /// Lists each of the 23 slots that the table uses, once each. The order is different from
        /// the group order in All, so code that walks Slots does not meet slots group by group.
        /// </summary>
        internal static readonly EffectSlot[] Slots =
        {
            EffectSlot.Weather, EffectSlot.Daylight, EffectSlot.Mistlands, EffectSlot.Ashlands, EffectSlot.Incursion,
            EffectSlot.Verdant, EffectSlot.Creatures, EffectSlot.Fermenting, EffectSlot.Mending, EffectSlot.Ocean,
            EffectSlot.Ward, EffectSlot.Wind, EffectSlot.Smelting, EffectSlot.Breeding, EffectSlot.Spawners, EffectSlot.Carrying,
            EffectSlot.Clearing, EffectSlot.Sprouting, EffectSlot.Sentries, EffectSlot.Sap, EffectSlot.Anchoring,
            EffectSlot.Lures, EffectSlot.Resting,
        };

        // The order in which the groups are presented.
        internal static readonly RiteGroup[] Groups =
        {
            RiteGroup.Atmospheric, RiteGroup.Celestial, RiteGroup.BiomeMastery, RiteGroup.Domain,
            RiteGroup.Blessings, RiteGroup.Kinship, RiteGroup.Reckoning,
        };

        /// <summary>
        /// Returns true for exactly the 16 slots that the slotted Domain kinds use, and false for
        /// Weather, Daylight, Wind, Mistlands, Ashlands, Ocean and Incursion. Ends relies on this
        /// both for Grounding and for the incursion rule, so a new Domain slot must be listed here
        /// before either can end it.
        /// </summary>
        internal static bool IsDomainSlot(EffectSlot slot)
        {
            switch (slot)
            {
                case EffectSlot.Verdant:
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
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reports whether ender ends the kind given as kind. Reset ends Clear, Thunderstorm, Rain,
        /// Mist and Aurora. SunFall ends PolarDay, PolarNight and GaleBreath. NaturesRebound ends
        /// NoMist, Sootfall and AbyssalSurge. Grounding ends every kind in a Domain slot, and
        /// Sanctuary ends the three incursions. The test is not symmetric: Ends(Reset, Rain) is
        /// true, but Ends(Rain, Reset) is false.
        /// </summary>
        internal static bool Ends(WeatherKind ender, WeatherKind kind)
        {
            // The switch is on ender. Five enders have their own rule; any other kind goes to the
            // default branch, where only incursions can end anything.
            switch (ender)
            {
                case WeatherKind.Reset:
                    // The HasSlot check is what stops Reset from ending itself. Reset is
                    // Atmospheric, so the group test alone would make Ends(Reset, Reset) true.
                    return HasSlot(kind) && Group(kind) == RiteGroup.Atmospheric;
                case WeatherKind.SunFall:
                    return HasSlot(kind) && Group(kind) == RiteGroup.Celestial;
                case WeatherKind.NaturesRebound:
                    return HasSlot(kind) && Group(kind) == RiteGroup.BiomeMastery;
                case WeatherKind.Grounding:
                    // This rule matches by slot, not by group. Grounding is a Domain kind but has
                    // no slot, so it is never ended by its own rule.
                    return HasSlot(kind) && IsDomainSlot(Slot(kind));
                case WeatherKind.Sanctuary:
                    // No separate HasSlot check is needed here, because IsIncursion already
                    // performs one.
                    return IsIncursion(kind);
                default:
                    // Any incursion (Crimson, Ragnarok or HoardBane) ends every kind in a Domain
                    // slot. For example, Ends(Crimson, Verdant) is true through Verdant's slot.
                    // Every other ender fails IsIncursion(ender), so this branch returns false for
                    // it.
                    return IsIncursion(ender) && HasSlot(kind) && IsDomainSlot(Slot(kind));
            }
        }

        /// <summary>
        /// Returns true only for the kinds whose slot is Incursion: Crimson, Ragnarok and
        /// HoardBane. Unknown and slotless kinds return false.
        /// </summary>
        internal static bool IsIncursion(WeatherKind kind)
        {
            return HasSlot(kind) && Slot(kind) == EffectSlot.Incursion;
        }

        /// <summary>
        /// A symmetric test for whether two kinds clash. They clash if they are the same kind, if
        /// either one ends the other, if they share a slot, or if both are Kinship kinds. Rain and
        /// Mist clash through the Weather slot, Skal and SkyCall through Kinship, and Reset and
        /// Rain through Ends. Two Blessings such as CryptDelver and GraveBind have no slot and do
        /// not clash.
        /// </summary>
        internal static bool Clashes(WeatherKind a, WeatherKind b)
        {
            // Both HasSlot checks are needed because Slot returns Weather for slotless kinds.
            // Without them, CryptDelver and GraveBind would compare equal, and every slotless kind
            // would clash with Clear.
            return a == b || Ends(a, b) || Ends(b, a)
                   || (HasSlot(a) && HasSlot(b) && Slot(a) == Slot(b))
                   || (ForEveryone(a) && ForEveryone(b));
        }

        /// <summary>
        /// Returns true only for kinds in the table. For any kind where this is false, every other
        /// query returns its fallback.
        /// </summary>
        internal static bool IsKnown(WeatherKind kind)
        {
            return Rites.ContainsKey(kind);
        }

        /// <summary>
        /// Returns true for the 20 Blessings kinds. Unknown kinds return false because TryGetValue
        /// fails first.
        /// </summary>
        internal static bool Personal(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) && rite.Group == RiteGroup.Blessings;
        }

        /// <summary>
        /// Returns true for the five Kinship kinds. Clashes treats any two of them as clashing,
        /// even when they differ.
        /// </summary>
        internal static bool ForEveryone(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) && rite.Group == RiteGroup.Kinship;
        }

        /// <summary>
        /// Returns true for every slotted kind and for every Blessings or Kinship kind except
        /// SoulTether. It returns false for the slotless kinds Reset, SunFall, NaturesRebound,
        /// Grounding, Sanctuary and Unmaking, and for unknown kinds. For example, CryptDelver has
        /// no slot but is a Blessing, so the result is true; Sanctuary is Reckoning with no slot,
        /// so the result is false.
        /// </summary>
        internal static bool Lasts(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) && !InstantBlessing(kind)
                   && (rite.Slot.HasValue || rite.Group == RiteGroup.Blessings || rite.Group == RiteGroup.Kinship);
        }

        /// <summary>
        /// Returns true only for SoulTether. SoulTether is a Blessing, and this check is what makes
        /// Lasts return false for it.
        /// </summary>
        internal static bool InstantBlessing(WeatherKind kind)
        {
            return kind == WeatherKind.SoulTether;
        }

        /// <summary>
        /// Returns true for two of the three incursions. Crimson, which shares their Incursion
        /// slot, returns false.
        /// </summary>
        internal static bool Untimed(WeatherKind kind)
        {
            return kind == WeatherKind.Ragnarok || kind == WeatherKind.HoardBane;
        }

        /// <summary>
        /// Check this before calling Slot, because Slot's result cannot tell a Weather-slot kind
        /// from a kind with no slot.
        /// </summary>
        internal static bool HasSlot(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) && rite.Slot.HasValue;
        }

        /// <summary>
        /// Falls back to Weather for unknown kinds and for kinds whose slot is null. So Slot(Reset)
        /// and Slot(Clear) both return Weather, and only HasSlot shows the difference.
        /// </summary>
        internal static EffectSlot Slot(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) && rite.Slot.HasValue ? rite.Slot.Value : EffectSlot.Weather;
        }

        /// <summary>
        /// An extension method. Kinds outside the table count as Atmospheric, which also gives them
        /// the Atmospheric hex, Color and group name.
        /// </summary>
        internal static RiteGroup Group(this WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) ? rite.Group : RiteGroup.Atmospheric;
        }

        /// <summary>
        /// Returns true for the 17 slotted Domain kinds and the three incursions. It returns false
        /// for Grounding, Sanctuary, all other kinds and unknown kinds.
        /// </summary>
        internal static bool Located(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) && rite.Located;
        }

        /// <summary>
        /// Returns an empty string for unknown kinds. Colored then wraps that empty name in a
        /// colour tag.
        /// </summary>
        internal static string Name(WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) ? rite.Name : string.Empty;
        }

        /// <summary>
        /// An extension method. It is also the fallback text used by Flavour and Performed.
        /// </summary>
        internal static string Plain(this WeatherKind kind)
        {
            return Rites.TryGetValue(kind, out Rite rite) ? rite.Plain : string.Empty;
        }

        // How a forecast reads when sensed; kinds without their own line fall back to Plain.
        internal static string Flavour(WeatherKind kind)
        {
            // Every kind in the table has a case here. The default reaches Plain only for kinds
            // outside the table.
            switch (kind)
            {
                case WeatherKind.Clear: return Messages.ClearFlavour;
                case WeatherKind.Thunderstorm: return Messages.ThunderstormFlavour;
                case WeatherKind.Rain: return Messages.RainFlavour;
                case WeatherKind.Mist: return Messages.MistFlavour;
                case WeatherKind.Aurora: return Messages.AuroraFlavour;
                case WeatherKind.Reset: return Messages.ResetFlavour;
                case WeatherKind.PolarDay: return Messages.PolarDayFlavour;
                case WeatherKind.PolarNight: return Messages.PolarNightFlavour;
                case WeatherKind.GaleBreath: return Messages.GaleBreathFlavour;
                case WeatherKind.SunFall: return Messages.SunFallFlavour;
                case WeatherKind.NoMist: return Messages.NoMistFlavour;
                case WeatherKind.Sootfall: return Messages.SootfallFlavour;
                case WeatherKind.AbyssalSurge: return Messages.AbyssalSurgeFlavour;
                case WeatherKind.NaturesRebound: return Messages.NaturesReboundFlavour;
                case WeatherKind.Packward: return Messages.PackwardFlavour;
                case WeatherKind.Carrion: return Messages.CarrionFlavour;
                case WeatherKind.Verdant: return Messages.VerdantFlavour;
                case WeatherKind.VatBoil: return Messages.VatBoilFlavour;
                case WeatherKind.PitchBellows: return Messages.PitchBellowsFlavour;
                case WeatherKind.Kindred: return Messages.KindredFlavour;
                case WeatherKind.HarrowSpur: return Messages.HarrowSpurFlavour;
                case WeatherKind.AmberMend: return Messages.AmberMendFlavour;
                case WeatherKind.SovereignWard: return Messages.SovereignWardFlavour;
                case WeatherKind.HearthHaul: return Messages.HearthHaulFlavour;
                case WeatherKind.AetherClear: return Messages.AetherClearFlavour;
                case WeatherKind.Grounding: return Messages.GroundingFlavour;
                case WeatherKind.CryptDelver: return Messages.CryptDelverFlavour;
                case WeatherKind.GlacialSatiety: return Messages.GlacialSatietyFlavour;
                case WeatherKind.VeinShatter: return Messages.VeinShatterFlavour;
                case WeatherKind.CarapaceTemper: return Messages.CarapaceTemperFlavour;
                case WeatherKind.GraveBind: return Messages.GraveBindFlavour;
                case WeatherKind.FortunesBoon: return Messages.FortunesBoonFlavour;
                case WeatherKind.Luminary: return Messages.LuminaryFlavour;
                case WeatherKind.AbyssalDraw: return Messages.AbyssalDrawFlavour;
                case WeatherKind.FairWind: return Messages.FairWindFlavour;
                case WeatherKind.HushFelling: return Messages.HushFellingFlavour;
                case WeatherKind.DraughtFlush: return Messages.DraughtFlushFlavour;
                case WeatherKind.SoulTether: return Messages.SoulTetherFlavour;
                case WeatherKind.TundraShroud: return Messages.TundraShroudFlavour;
                case WeatherKind.Skal: return Messages.SkalFlavour;
                case WeatherKind.SkyCall: return Messages.SkyCallFlavour;
                case WeatherKind.AnvilSpark: return Messages.AnvilSparkFlavour;
                case WeatherKind.Eldhrimnir: return Messages.EldhrimnirFlavour;
                case WeatherKind.RallyHorn: return Messages.RallyHornFlavour;
                case WeatherKind.Crimson: return Messages.CrimsonFlavour;
                case WeatherKind.Ragnarok: return Messages.RagnarokFlavour;
                case WeatherKind.HoardBane: return Messages.HoardBaneFlavour;
                case WeatherKind.Sanctuary: return Messages.SanctuaryFlavour;
                case WeatherKind.Unmaking: return Messages.UnmakingFlavour;
                case WeatherKind.ElderSprout: return Messages.ElderSproutFlavour;
                case WeatherKind.PlumeWard: return Messages.PlumeWardFlavour;
                case WeatherKind.SentrySight: return Messages.SentrySightFlavour;
                case WeatherKind.TaprootSurge: return Messages.TaprootSurgeFlavour;
                case WeatherKind.MantleAnchor: return Messages.MantleAnchorFlavour;
                case WeatherKind.PrimalHearth: return Messages.PrimalHearthFlavour;
                case WeatherKind.HearthKindle: return Messages.HearthKindleFlavour;
                case WeatherKind.ScaldDrift: return Messages.ScaldDriftFlavour;
                case WeatherKind.TetherLock: return Messages.TetherLockFlavour;
                case WeatherKind.StriderGirth: return Messages.StriderGirthFlavour;
                case WeatherKind.SecondKindle: return Messages.SecondKindleFlavour;
                case WeatherKind.MorgenPouch: return Messages.MorgenPouchFlavour;
                case WeatherKind.TendrilDraw: return Messages.TendrilDrawFlavour;
                // For a kind outside the table, Plain finds no entry and returns string.Empty. The
                // result is then an empty line.
                default: return Plain(kind);
            }
        }

        // How a cast speaks once it lands; kinds without their own line fall back to Plain.
        internal static string Performed(WeatherKind kind)
        {
            // The five Kinship kinds (Skal, SkyCall, AnvilSpark, Eldhrimnir and RallyHorn) have no
            // case here. For example, Performed(Skal) returns Plain(Skal).
            switch (kind)
            {
                case WeatherKind.Clear: return Messages.ClearPerformed;
                case WeatherKind.Thunderstorm: return Messages.ThunderstormPerformed;
                case WeatherKind.Rain: return Messages.RainPerformed;
                case WeatherKind.Mist: return Messages.MistPerformed;
                case WeatherKind.Aurora: return Messages.AuroraPerformed;
                case WeatherKind.Reset: return Messages.ResetPerformed;
                case WeatherKind.PolarDay: return Messages.PolarDayPerformed;
                case WeatherKind.PolarNight: return Messages.PolarNightPerformed;
                case WeatherKind.GaleBreath: return Messages.GaleBreathPerformed;
                case WeatherKind.SunFall: return Messages.SunFallPerformed;
                case WeatherKind.NoMist: return Messages.NoMistPerformed;
                case WeatherKind.Sootfall: return Messages.SootfallPerformed;
                case WeatherKind.AbyssalSurge: return Messages.AbyssalSurgePerformed;
                case WeatherKind.NaturesRebound: return Messages.NaturesReboundPerformed;
                case WeatherKind.Packward: return Messages.PackwardPerformed;
                case WeatherKind.Carrion: return Messages.CarrionPerformed;
                case WeatherKind.Verdant: return Messages.VerdantPerformed;
                case WeatherKind.VatBoil: return Messages.VatBoilPerformed;
                case WeatherKind.PitchBellows: return Messages.PitchBellowsPerformed;
                case WeatherKind.Kindred: return Messages.KindredPerformed;
                case WeatherKind.HarrowSpur: return Messages.HarrowSpurPerformed;
                case WeatherKind.AmberMend: return Messages.AmberMendPerformed;
                case WeatherKind.SovereignWard: return Messages.SovereignWardPerformed;
                case WeatherKind.HearthHaul: return Messages.HearthHaulPerformed;
                case WeatherKind.AetherClear: return Messages.AetherClearPerformed;
                case WeatherKind.ElderSprout: return Messages.ElderSproutPerformed;
                case WeatherKind.PlumeWard: return Messages.PlumeWardPerformed;
                case WeatherKind.SentrySight: return Messages.SentrySightPerformed;
                case WeatherKind.TaprootSurge: return Messages.TaprootSurgePerformed;
                case WeatherKind.MantleAnchor: return Messages.MantleAnchorPerformed;
                case WeatherKind.PrimalHearth: return Messages.PrimalHearthPerformed;
                case WeatherKind.HearthKindle: return Messages.HearthKindlePerformed;
                case WeatherKind.Grounding: return Messages.GroundingPerformed;
                case WeatherKind.CryptDelver: return Messages.CryptDelverPerformed;
                case WeatherKind.GlacialSatiety: return Messages.GlacialSatietyPerformed;
                case WeatherKind.VeinShatter: return Messages.VeinShatterPerformed;
                case WeatherKind.CarapaceTemper: return Messages.CarapaceTemperPerformed;
                case WeatherKind.GraveBind: return Messages.GraveBindPerformed;
                case WeatherKind.FortunesBoon: return Messages.FortunesBoonPerformed;
                case WeatherKind.Luminary: return Messages.LuminaryPerformed;
                case WeatherKind.AbyssalDraw: return Messages.AbyssalDrawPerformed;
                case WeatherKind.FairWind: return Messages.FairWindPerformed;
                case WeatherKind.HushFelling: return Messages.HushFellingPerformed;
                case WeatherKind.DraughtFlush: return Messages.DraughtFlushPerformed;
                case WeatherKind.SoulTether: return Messages.SoulTetherPerformed;
                case WeatherKind.TundraShroud: return Messages.TundraShroudPerformed;
                case WeatherKind.ScaldDrift: return Messages.ScaldDriftPerformed;
                case WeatherKind.TetherLock: return Messages.TetherLockPerformed;
                case WeatherKind.StriderGirth: return Messages.StriderGirthPerformed;
                case WeatherKind.SecondKindle: return Messages.SecondKindlePerformed;
                case WeatherKind.MorgenPouch: return Messages.MorgenPouchPerformed;
                case WeatherKind.TendrilDraw: return Messages.TendrilDrawPerformed;
                case WeatherKind.Crimson: return Messages.CrimsonPerformed;
                case WeatherKind.Ragnarok: return Messages.RagnarokPerformed;
                case WeatherKind.HoardBane: return Messages.HoardBanePerformed;
                case WeatherKind.Sanctuary: return Messages.SanctuaryPerformed;
                case WeatherKind.Unmaking: return Messages.UnmakingPerformed;
                // Reached by the five Kinship kinds, which get their plain text, and by unknown
                // kinds, which get an empty string.
                default: return Plain(kind);
            }
        }

        // How a group is named in a tome.
        internal static string GroupName(RiteGroup group)
        {
            // Has a case for each of the seven groups. The empty-string default is reached only by
            // a value outside them.
            switch (group)
            {
                case RiteGroup.Atmospheric: return Messages.GroupAtmospheric;
                case RiteGroup.Celestial: return Messages.GroupCelestial;
                case RiteGroup.BiomeMastery: return Messages.GroupBiomeMastery;
                case RiteGroup.Domain: return Messages.GroupDomain;
                case RiteGroup.Reckoning: return Messages.GroupReckoning;
                case RiteGroup.Blessings: return Messages.GroupBlessings;
                case RiteGroup.Kinship: return Messages.GroupKinship;
                default: return string.Empty;
            }
        }

        // The colour a forecast's name is tinted in - its group's shade.
        internal static string ColorHex(WeatherKind kind)
        {
            // Goes through Group, so an unknown kind gets the Atmospheric hex.
            return GroupColorHex(Group(kind));
        }

        /// <summary>
        /// Reckoning has no case of its own and takes the default value. Any group value outside
        /// the listed cases gets the same value.
        /// </summary>
        internal static string GroupColorHex(RiteGroup group)
        {
            switch (group)
            {
                case RiteGroup.Atmospheric: return "#9fd8ff";
                case RiteGroup.Celestial: return "#ffd27a";
                case RiteGroup.BiomeMastery: return "#c9a6ff";
                case RiteGroup.Domain: return "#9fe07a";
                case RiteGroup.Blessings: return "#e6ecff";
                case RiteGroup.Kinship: return "#f2b35a";
                default: return "#ff7a6a";
            }
        }

        // A forecast's name wrapped in its group's colour tag.
        internal static string Colored(this WeatherKind kind)
        {
            // Builds a Unity rich-text tag by string concatenation. For example, Rain gives
            // "<color=#9fd8ff>" + Name(Rain) + "</color>".
            return "<color=" + ColorHex(kind) + ">" + Name(kind) + "</color>";
        }

        /// <summary>
        /// Returns a UnityEngine.Color built from RGB floats in the 0 to 1 range; the
        /// three-argument constructor sets alpha to 1. These floats are written separately from the
        /// hex strings in GroupColorHex, so changing a group's shade means editing both methods.
        /// </summary>
        internal static Color Color(WeatherKind kind)
        {
            switch (Group(kind))
            {
                case RiteGroup.Atmospheric: return new Color(0.45f, 0.8f, 1f);
                case RiteGroup.Celestial: return new Color(1f, 0.78f, 0.3f);
                case RiteGroup.BiomeMastery: return new Color(0.75f, 0.55f, 1f);
                case RiteGroup.Domain: return new Color(0.55f, 0.9f, 0.4f);
                case RiteGroup.Blessings: return new Color(0.88f, 0.92f, 1f);
                case RiteGroup.Kinship: return new Color(0.95f, 0.66f, 0.28f);
                // Reckoning and unknown groups land here, in the same way as the default branch of
                // GroupColorHex.
                default: return new Color(1f, 0.4f, 0.32f);
            }
        }

        /// <summary>
        /// Stored as a float number of seconds: 7 × 24 × 3600 = 604800.
        /// </summary>
        internal const float UntimedSeconds = 604800f; // seven days
    }
}
