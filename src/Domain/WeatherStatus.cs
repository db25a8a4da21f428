/*
 * Mirrors each lasting rite onto the local player's status effects. Update checks the feature
 * switch and the player, then Apply goes through WeatherKinds.All, adding or quietly removing a
 * cached StatusEffect for each kind and setting its timer from the rite's state. A ley survey in
 * flight can replace that timer with a short five-second bar. Description and Tooltip build the
 * tooltip text from message templates and config values. Tooltips are rebuilt when an effect is
 * first added, and otherwise at most once per second through a shared timer.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using CC = LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The rites show up among the player's status effects, with how
    /// much of the rite is left. Fades out where the rite isn't active.
    /// </summary>
    internal static class WeatherStatus
    {
        /// <summary>
        /// Name handed to PatchGuard, both to check whether the feature is switched off and to
        /// report a failure under.
        /// </summary>
        private const string Feature = "Weather status";
        /// <summary>
        /// Seconds between timed tooltip rebuilds in Apply.
        /// </summary>
        private const float TooltipInterval = 1f;

        /// <summary>
        /// One StatusEffect per kind, built on first use by Template and built again if Unity has
        /// destroyed it.
        /// </summary>
        private static readonly Dictionary<WeatherKind, StatusEffect> Effects =
            new Dictionary<WeatherKind, StatusEffect>();

        /// <summary>
        /// Matches a format mark followed directly by a unit: {2}%, {1}x at a word end, or {0} m at
        /// a word end. Format wraps each match in orange, so the filled number and its unit are
        /// colored together. Bare marks, such as the one for the caller's name, stay uncolored.
        /// </summary>
        private static readonly Regex Numbers = new Regex(@"\{\d+\}(?:%|x\b| m\b)", RegexOptions.Compiled);

        /// <summary>
        /// Game time at which the next timed tooltip rebuild is due. It starts at zero, so the
        /// first Apply rebuilds.
        /// </summary>
        private static float _nextTooltips;

        /// <summary>
        /// Keeps the player's rite status effects in step. It does nothing while the feature is
        /// disabled or there is no living local player.
        /// </summary>
        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            var player = Player.m_localPlayer;
            // The ! test is Unity's object check, so a destroyed player object also counts as
            // missing.
            if (!player || player.IsDead())
            {
                return;
            }

            try
            {
                Apply(player.GetSEMan());
            }
            catch (Exception exception)
            {
                // Any exception from Apply is handed to PatchGuard instead of escaping the caller.
                PatchGuard.Fail(Feature, exception);
            }
        }

        private static void Apply(SEMan seMan)
        {
            // With the status display switched off, every lasting rite falls into the removal
            // branch below, which clears effects already shown.
            var wantStatus = PluginConfig.ShowStatus.IsOn();

            // The numbers move along every second that's left, so the tooltips are
            // rebuilt on a timer.
            var refreshTooltips = Time.time >= _nextTooltips;
            if (refreshTooltips)
            {
                _nextTooltips = Time.time + TooltipInterval;
            }

            foreach (var kind in WeatherKinds.All)
            {
                // Rites that don't last get no status entry at all. They are neither added nor
                // removed here.
                if (!WeatherKinds.Lasts(kind))
                {
                    continue;
                }

                // Effect also fills in the icon on first use. The status manager is searched by
                // the template's name hash.
                var template = Effect(kind);
                var hash = template.NameHash();
                var applied = seMan.GetStatusEffect(hash);

                // Stays at -1 for every kind except the ley survey, whose check may set it to the
                // seconds left on its flight. A value of -1 means no flight bar.
                float flightLeft = -1f;
                var showsHere = kind == WeatherKind.LeySurvey
                    ? LeySurvey.RiteShowsHere(out flightLeft)
                    : WeatherState.ShowsHere(kind);

                // A shown effect is removed as soon as any of the three conditions fails: the
                // display is off, the rite is inactive, or the place check (ShowsHere, or the ley
                // survey check) says no.
                if (!wantStatus || !WeatherState.IsActive(kind) || !showsHere)
                {
                    if (applied)
                    {
                        StatusCommands.RemoveQuietly(seMan, hash);
                    }

                    continue;
                }

                bool justApplied = false;
                // justApplied makes a newly added effect get its tooltip at once instead of
                // waiting for the timer.
                if (!applied)
                {
                    applied = seMan.AddStatusEffect(template);
                    justApplied = true;
                }

                // If AddStatusEffect hands back nothing, the kind is skipped and tried again on
                // the next Apply.
                if (!applied)
                {
                    continue;
                }

                // Untimed rites get a ttl of zero, while timed ones use their full duration as the
                // whole bar.
                var seconds = WeatherKinds.Untimed(kind)
                    ? 0f
                    : WeatherState.Duration(kind);
                // Remaining is read for untimed kinds too, because the flight test below compares
                // against it.
                var remaining = WeatherState.Remaining(kind);
                // The flight bar wins when the rite has no end or the flight ends before the rite
                // does. Example: flightLeft 2 gives ttl 5 and time 3, so 2 of 5 seconds are left.
                if (flightLeft >= 0f
                    && (WeatherKinds.Untimed(kind) || flightLeft < remaining))
                {
                    const float AtReach = 5f;
                    applied.m_ttl = AtReach;
                    applied.m_time = AtReach - flightLeft;
                }
                else
                {
                    // Sets m_time so that m_ttl minus m_time equals the seconds remaining.
                    // Example: duration 600 and remaining 450 give ttl 600 and time 150.
                    applied.m_ttl = seconds;
                    applied.m_time = WeatherKinds.Untimed(kind)
                        ? 0f
                        : seconds - remaining;
                }

                // Rebuilding picks up changed config values, along with the reports appended for
                // the ley survey and the pet pouch.
                if (justApplied || refreshTooltips)
                {
                    applied.m_tooltip = Tooltip(kind);
                }
            }
        }

        /// <summary>
        /// Builds the tooltip from the kind's description. For timed rites longer than one second,
        /// it adds a line with the full duration, rounded and in orange. Example: a duration of
        /// 599.6 seconds shows as 600.
        /// </summary>
        private static string Tooltip(WeatherKind kind)
        {
            var description = Description(kind);
            if (!WeatherKinds.Untimed(kind))
            {
                var seconds = WeatherState.Duration(kind);
                if (seconds > 1f)
                {
                    return description + "\n\n$se_ttl: "
                        + Value(Mathf.RoundToInt(seconds).ToString());
                }
            }

            return description;
        }

        /// <summary>Fills the marks in a rite's tooltip, coloring the numbers the way
        /// the game colors numbers.</summary>
        private static string Format(string template, params object[] args)
        {
            // Coloring happens before filling, so the marks are still literal when the regex runs.
            // Example: "{1}x faster" has "{1}x" wrapped in orange, then string.Format puts in 1.5,
            // giving an orange "1.5x".
            var spliced = Numbers.Replace(template, match => Value(match.Value));
            // string.Format throws a FormatException if the template has a mark past the number of
            // args given. Update's catch passes that to PatchGuard.
            return string.Format(spliced, args);
        }

        /// <summary>
        /// Wraps the text in a Unity rich-text color tag.
        /// </summary>
        private static string Value(string text)
        {
            return "<color=orange>" + text + "</color>";
        }

        /// <summary>
        /// Picks the kind's message template and fills it with the caller and the config values
        /// that kind's effect uses. Kinds with no case in the switch get a generic text naming the
        /// rite and its biomes.
        /// </summary>
        private static string Description(WeatherKind kind)
        {
            var caller = WeatherState.CalledBy(kind);
            // A missing or empty caller falls back to CC.Messages.SomeoneName.
            var someone = string.IsNullOrEmpty(caller)
                ? CC.Messages.SomeoneName
                : caller;

            // Each case returns, so only kinds without a case reach the generic text after the
            // switch.
            switch (kind)
            {
                case WeatherKind.PolarDay:
                    return Format(CC.Messages.StatusTooltipPolarDay, someone);
                case WeatherKind.PolarNight:
                    return Format(CC.Messages.StatusTooltipPolarNight, someone);
                case WeatherKind.GaleBreath:
                    return Format(CC.Messages.StatusTooltipGaleBreath, someone);
                case WeatherKind.NoMist:
                    return Format(CC.Messages.StatusTooltipNoMist, someone);
                case WeatherKind.Sootfall:
                    return Format(CC.Messages.StatusTooltipSootfall, someone);
                case WeatherKind.FairWind:
                    return Format(CC.Messages.StatusTooltipFairWind, someone);
                case WeatherKind.HushFelling:
                    return Format(CC.Messages.StatusTooltipHushFelling,
                        someone,
                        Times(PluginConfig.HushNoticeMultiplier.Value));
                case WeatherKind.DraughtFlush:
                    return Format(CC.Messages.StatusTooltipDraughtFlush,
                        someone,
                        Times(PluginConfig.DraughtRecoveryMultiplier.Value),
                        Times(PluginConfig.DraughtBuffMultiplier.Value));
                case WeatherKind.TundraShroud:
                    return Format(CC.Messages.StatusTooltipTundraShroud,
                        someone,
                        Times(PluginConfig.ShroudDryingMultiplier.Value));
                case WeatherKind.CryptDelver:
                    return Format(CC.Messages.StatusTooltipCryptDelver,
                        someone,
                        Percent(PluginConfig.LootMultiplier.Value - 1f),
                        Percent(PluginConfig.OneExtraChance.Value),
                        Percent(PluginConfig.TwoExtraChance.Value));
                case WeatherKind.Packward:
                    return Format(CC.Messages.StatusTooltipPackward, someone, Meters(kind));
                case WeatherKind.Carrion:
                    return Format(CC.Messages.StatusTooltipCarrion, someone, Meters(kind));
                case WeatherKind.Verdant:
                    return Format(CC.Messages.StatusTooltipVerdant,
                        someone, Meters(kind),
                        Times(PluginConfig.VerdantGrowthMultiplier.Value));
                case WeatherKind.Crimson:
                    return Format(CC.Messages.StatusTooltipCrimson, someone, Meters(kind));
                case WeatherKind.Ragnarok:
                    return Format(CC.Messages.StatusTooltipRagnarok, someone, Meters(kind));
                case WeatherKind.HoardBane:
                    return Format(CC.Messages.StatusTooltipHoardBane, someone, Meters(kind));
                case WeatherKind.LeySurvey:
                    // LeySurvey.Report is appended after formatting, so its text is never searched
                    // for marks or filled.
                    return Format(CC.Messages.StatusTooltipLeySurvey, someone, Meters(kind)) + LeySurvey.Report();
                case WeatherKind.VatBoil:
                    return Format(CC.Messages.StatusTooltipVatBoil, someone, Meters(kind),
                        Times(PluginConfig.VatBoilSpeedMultiplier.Value));
                case WeatherKind.PitchBellows:
                    return Format(CC.Messages.StatusTooltipPitchBellows, someone, Meters(kind),
                        Times(PluginConfig.PitchBellowsSpeedMultiplier.Value));
                case WeatherKind.Kindred:
                    return Format(CC.Messages.StatusTooltipKindred, someone, Meters(kind),
                        Times(PluginConfig.KindredGrowthMultiplier.Value),
                        Times(PluginConfig.KindredCrowdMultiplier.Value));
                case WeatherKind.HarrowSpur:
                    return Format(CC.Messages.StatusTooltipHarrowSpur, someone, Meters(kind),
                        Times(PluginConfig.HarrowSpurSpeedMultiplier.Value),
                        Times(PluginConfig.HarrowSpurCapMultiplier.Value));
                case WeatherKind.AmberMend:
                    return Format(CC.Messages.StatusTooltipAmberMend, someone, Meters(kind));
                case WeatherKind.SovereignWard:
                    // The sanctuary setting swaps in a different template, and both get the same
                    // three arguments.
                    return Format(PluginConfig.SovereignSanctuary.IsOn()
                        ? CC.Messages.StatusTooltipSovereignSanctuary
                        : CC.Messages.StatusTooltipSovereignWard, someone, Meters(kind));
                case WeatherKind.HearthHaul:
                    // HaulEase.Bonus is rounded to a whole number for either template.
                    return Format(PluginConfig.HearthHaulFreeStamina.IsOn()
                            ? CC.Messages.StatusTooltipHearthHaul
                            : CC.Messages.StatusTooltipHearthHaulCarry,
                        someone, Meters(kind), Mathf.RoundToInt(HaulEase.Bonus));
                case WeatherKind.AetherClear:
                    return Format(CC.Messages.StatusTooltipAetherClear, someone, Meters(kind));
                case WeatherKind.ElderSprout:
                    return Format(CC.Messages.StatusTooltipElderSprout, someone, Meters(kind));
                case WeatherKind.SentrySight:
                    return Format(CC.Messages.StatusTooltipSentrySight, someone, Meters(kind));
                case WeatherKind.TaprootSurge:
                    return Format(CC.Messages.StatusTooltipTaprootSurge, someone, Meters(kind),
                        Times(PluginConfig.TaprootSpeedMultiplier.Value),
                        Times(PluginConfig.TaprootRootMultiplier.Value));
                case WeatherKind.MantleAnchor:
                    return Format(CC.Messages.StatusTooltipMantleAnchor, someone, Meters(kind));
                case WeatherKind.PrimalHearth:
                    return Format(CC.Messages.StatusTooltipPrimalHearth, someone, Meters(kind),
                        Times(PluginConfig.PrimalHearthSpawnMultiplier.Value),
                        Times(PluginConfig.PrimalHearthCapacityMultiplier.Value));
                case WeatherKind.HearthKindle:
                    return Format(CC.Messages.StatusTooltipHearthKindle, someone, Meters(kind),
                        Times(PluginConfig.KindleRestingMultiplier.Value),
                        Times(PluginConfig.KindleRestedMultiplier.Value));
                case WeatherKind.ScaldDrift:
                    return Format(CC.Messages.StatusTooltipScaldDrift, someone,
                        Times(PluginConfig.ScaldDamageMultiplier.Value),
                        Times(PluginConfig.ScaldTickSlowdown.Value),
                        Times(PluginConfig.ScaldLavaDamageMultiplier.Value),
                        Times(PluginConfig.ScaldLavaTickSlowdown.Value));
                case WeatherKind.TetherLock:
                    return Format(CC.Messages.StatusTooltipTetherLock, someone,
                        Times(PluginConfig.TetherStrengthMultiplier.Value),
                        Times(PluginConfig.TetherStaminaMultiplier.Value),
                        Times(PluginConfig.TetherReelMultiplier.Value));
                case WeatherKind.StriderGirth:
                    return Format(CC.Messages.StatusTooltipStriderGirth, someone,
                        Times(PluginConfig.StriderRegenMultiplier.Value));
                case WeatherKind.SecondKindle:
                    return Format(CC.Messages.StatusTooltipSecondKindle, someone,
                        Percent(PluginConfig.KindleHealthShare.Value),
                        Mathf.RoundToInt(PluginConfig.KindleKnockbackRadius.Value));
                case WeatherKind.PlumeWard:
                    return Format(CC.Messages.StatusTooltipPlumeWard, someone,
                        Times(PluginConfig.PlumeWardFallDamage.Value));
                case WeatherKind.MorgenPouch:
                    // Counts, ranges and cooldowns are rounded to whole numbers. PetPouch.Carrying
                    // is appended after formatting, like the ley survey report.
                    return Format(CC.Messages.StatusTooltipMorgenPouch, someone,
                        PluginConfig.MorgenPouchCount.Value,
                        PetPouch.KeyText,
                        Mathf.RoundToInt(PluginConfig.MorgenPouchRange.Value),
                        Mathf.RoundToInt(PluginConfig.MorgenPouchReleaseCooldown.Value),
                        Mathf.RoundToInt(PluginConfig.MorgenPouchCaptureCooldown.Value))
                        + PetPouch.Carrying();
                case WeatherKind.TendrilDraw:
                    return Format(CC.Messages.StatusTooltipTendrilDraw, someone,
                        Percent(PluginConfig.TendrilAmmoChance.Value),
                        Mathf.RoundToInt(PluginConfig.TendrilReturnSpeed.Value));
                case WeatherKind.Luminary:
                    return Format(CC.Messages.StatusTooltipLuminary, someone,
                        Mathf.RoundToInt(PluginConfig.LuminaryRange.Value));
                case WeatherKind.AbyssalDraw:
                    return Format(CC.Messages.StatusTooltipAbyssalDraw, someone,
                        Mathf.RoundToInt(PluginConfig.DrawRange.Value));
                case WeatherKind.AbyssalSurge:
                    return Format(CC.Messages.StatusTooltipAbyssalSurge, someone,
                        Times(PluginConfig.SerpentMultiplier.Value),
                        Times(PluginConfig.FishMultiplier.Value));
                case WeatherKind.GlacialSatiety:
                    return Format(CC.Messages.StatusTooltipGlacialSatiety, someone,
                        Percent(PluginConfig.FoodFloor.Value),
                        Percent(PluginConfig.FoodDurationMultiplier.Value - 1f));
                case WeatherKind.VeinShatter:
                    return Format(CC.Messages.StatusTooltipVeinShatter, someone,
                        Percent(PluginConfig.VeinSpread.Value),
                        Percent(PluginConfig.VeinShatterAt.Value));
                case WeatherKind.CarapaceTemper:
                    return Format(CC.Messages.StatusTooltipCarapaceTemper, someone,
                        Percent(GearWear.Multiplier - 1f));
                case WeatherKind.GraveBind:
                    return Format(CC.Messages.StatusTooltipGraveBind, someone);
                case WeatherKind.SkyCall:
                    return Format(CC.Messages.StatusTooltipSkyCall, someone);
                case WeatherKind.Skal:
                    return Format(CC.Messages.StatusTooltipSkal, someone);
                case WeatherKind.AnvilSpark:
                    return Format(CC.Messages.StatusTooltipAnvilSpark, someone);
                case WeatherKind.Eldhrimnir:
                    return Format(CC.Messages.StatusTooltipEldhrimnir, someone);
                case WeatherKind.RallyHorn:
                    return Format(CC.Messages.StatusTooltipRallyHorn, someone);
                case WeatherKind.FortunesBoon:
                {
                    // A positive penalty builds the forge text through plain string.Format, with
                    // the penalty in orange. Zero or less uses the message for a forge that keeps
                    // its items. Either text goes in as an argument, so its markup passes through
                    // Format untouched.
                    var penalty = PluginConfig.ForgeBreakPenalty.Value;
                    var forge = penalty > 0
                        ? string.Format(CC.Messages.FortuneForgeLoses, Value(penalty.ToString()))
                        : CC.Messages.FortuneForgeKeeps;
                    return Format(CC.Messages.StatusTooltipFortunesBoon, someone,
                        Times(PluginConfig.LuckMultiplier.Value),
                        forge);
                }
            }

            // Generic text for kinds without a case uses the plain name with its first letter
            // upper-cased. An empty name stays empty instead of failing on plain[0].
            var plain = WeatherKinds.Plain(kind);
            var name = plain.Length > 0
                ? char.ToUpperInvariant(plain[0]) + plain.Substring(1)
                : plain;

            // Starts from the configured biome set, which is narrowed when the kind has an
            // override table.
            var affected = PluginConfig.AffectedBiomes.Value;
            var override_ = PluginConfig.For(kind)?.Table;
            if (override_ != null)
            {
                // A biome the table gives its own numbers to keeps its own weather
                affected = affected.Without(biome => EnvironmentTable.KeepsOwn(override_.For(biome)));
            }

            // An empty result from LeftOut selects the variant without a biome list.
            var names = affected.LeftOut();
            return !string.IsNullOrEmpty(names)
                ? Format(CC.Messages.StatusTooltip, name, someone, names)
                : Format(CC.Messages.StatusTooltipNoBiomes, name, someone);
        }

        /// <summary>
        /// The kind's configured radius, rounded to whole meters.
        /// </summary>
        private static int Meters(WeatherKind kind)
        {
            return Mathf.RoundToInt(PluginConfig.Radius(kind));
        }

        /// <summary>
        /// Turns a fraction into a whole percent. Example: 0.25 gives 25, and 0.333 gives 33.
        /// </summary>
        private static int Percent(float value)
        {
            return Mathf.RoundToInt(value * 100f);
        }

        /// <summary>
        /// Shows up to two decimals with trailing zeros dropped, and a period in every locale.
        /// Example: 2 gives "2", 1.5 gives "1.5", and 1.256 gives "1.26".
        /// </summary>
        private static string Times(float value)
        {
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the cached effect for a kind, creating it when none is cached or the cached one
        /// has been destroyed. The !cached test is Unity's destroyed-object check.
        /// </summary>
        internal static StatusEffect Template(WeatherKind kind)
        {
            if (!Effects.TryGetValue(kind, out var cached) || !cached)
            {
                cached = ScriptableObject.CreateInstance<StatusEffect>();
                // The object name comes from StatusCommands.Name, while m_name comes from
                // WeatherKinds.Name.
                cached.name = StatusCommands.Name(kind);
                cached.m_name = WeatherKinds.Name(kind);
                cached.m_tooltip = string.Empty;
                // Starts untimed. Apply sets ttl and time on whatever AddStatusEffect returns.
                cached.m_ttl = 0f;
                cached.m_cooldownIcon = WeatherKinds.ForEveryone(kind);

                // HideAndDontSave keeps this runtime-made object out of the hierarchy and out of
                // saved scenes, and stops it being unloaded as an unused asset.
                cached.hideFlags = HideFlags.HideAndDontSave;
                Effects[kind] = cached;
            }

            return cached;
        }

        /// <summary>
        /// Returns the template with its icon, filled from WeatherIcons whenever it is still unset.
        /// If the lookup found nothing, a later call tries again.
        /// </summary>
        private static StatusEffect Effect(WeatherKind kind)
        {
            var effect = Template(kind);
            if (!effect.m_icon)
            {
                effect.m_icon = WeatherIcons.For(kind);
            }

            return effect;
        }
    }
}
