/*
 * Shows each lasting weather rite as a status effect on the local player, kept in step with
 * WeatherState every frame. Update checks the feature guard and that a live local player exists,
 * then Apply walks every weather kind and adds, updates or quietly removes its effect. One cached
 * StatusEffect template per kind is built by Template and given its icon by Effect. Tooltip text
 * comes from Description, which fills each kind's message with the caller and its config values,
 * with the numbers coloured. Tooltips are rebuilt at most once per TooltipInterval, but always
 * when an effect is first added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using static LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain;

internal static class WeatherStatus
{
    /// <summary>
    /// Key passed to PatchGuard, both to check whether this feature is switched off and to report
    /// its failures.
    /// </summary>
    private const string Feature = "Weather status";
    /// <summary>
    /// Seconds between tooltip rebuilds, so the string formatting in Description doesn't run every
    /// frame.
    /// </summary>
    private const float TooltipInterval = 1f;

    /// <summary>
    /// One template per kind. Entries whose Unity object has been destroyed are rebuilt by
    /// Template.
    /// </summary>
    private static readonly Dictionary<WeatherKind, StatusEffect> Effects = new();
    /// <summary>
    /// Matches a placeholder followed by a percent sign, an "x", or a space and "m", such as
    /// "{1}%", "{2}x" or "{0} m". A bare "{0}" such as the caller's name is not matched, so it
    /// stays uncoloured.
    /// </summary>
    private static readonly Regex Numbers = new(@"\{\d+\}(?:%|x\b| m\b)", RegexOptions.Compiled);
    /// <summary>
    /// Time.time at which tooltips may be rebuilt next. It starts at 0, so the first Apply always
    /// rebuilds them.
    /// </summary>
    private static float _nextTooltips;

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
            return;

        Player player = Player.m_localPlayer;
        if (!player || player.IsDead())
            return;

        try
        {
            // Any exception from Apply goes to PatchGuard.Fail, so it does not escape the
            // per-frame caller.
            Apply(player.GetSEMan());
        }
        catch (Exception error)
        {
            PatchGuard.Fail(Feature, error);
        }
    }

    private static void Apply(SEMan seMan)
    {
        bool show = PluginConfig.ShowStatus.IsOn();
        // With TooltipInterval at 1, a call at Time.time 10.3 rebuilds tooltips and blocks further
        // rebuilds until 11.3.
        bool refreshTooltips = Time.time >= _nextTooltips;
        if (refreshTooltips)
            _nextTooltips = Time.time + TooltipInterval;

        foreach (WeatherKind kind in WeatherKinds.All)
        {
            // Kinds that don't last are skipped entirely, so an effect for them is neither added
            // nor removed here.
            if (!WeatherKinds.Lasts(kind))
                continue;

            StatusEffect template = Effect(kind);
            // The lookup goes by the template's name hash, so each kind has at most one effect on
            // the player.
            int hash = template.NameHash();
            StatusEffect existing = seMan.GetStatusEffect(hash);

            // Turning ShowStatus off, the rite ending, or the rite not showing at this spot all
            // take the effect away.
            if (!show || !WeatherState.IsActive(kind) || !WeatherState.ShowsHere(kind))
            {
                if (existing)
                    StatusCommands.RemoveQuietly(seMan, hash);
                continue;
            }

            bool fresh = !existing;
            if (!existing)
                existing = seMan.AddStatusEffect(template, false);
            if (!existing)
                continue;

            // The game shows ttl minus time as the time left. Setting time to the elapsed part
            // makes that equal the rite's remaining time: with a duration of 600 and 450
            // remaining, ttl is 600 and time is 150, so 450 shows. Untimed kinds get 0 for both.
            float duration = WeatherKinds.Untimed(kind) ? 0f : WeatherState.Duration(kind);
            existing.m_ttl = duration;
            existing.m_time = WeatherKinds.Untimed(kind) ? 0f : duration - WeatherState.Remaining(kind);
            if (fresh || refreshTooltips)
                existing.m_tooltip = Tooltip(kind);
        }
    }

    private static string Tooltip(WeatherKind kind)
    {
        string description = Description(kind);
        if (WeatherKinds.Untimed(kind))
            return description;

        // The rounded Duration value is shown under the $se_ttl label only when it is above 1; for
        // example, 299.6 shows as 300.
        float remaining = WeatherState.Duration(kind);
        return remaining > 1f ? description + "\n\n$se_ttl: " + Value(Mathf.RoundToInt(remaining).ToString()) : description;
    }

    private static string Format(string template, params object[] args)
    {
        // Colours each matched placeholder before string.Format fills it. For example, "{1}x
        // faster" becomes "<color=orange>{1}x</color> faster", and then
        // "<color=orange>2.5x</color> faster".
        return string.Format(Numbers.Replace(template, match => Value(match.Value)), args);
    }

    private static string Value(string text)
    {
        // Unity rich-text tag. The tooltip displays it only if the rich-text parser is on.
        return $"<color=orange>{text}</color>";
    }

    private static string Description(WeatherKind kind)
    {
        string rite = WeatherState.CalledBy(kind);
        // A null or empty caller falls back to the generic SomeoneName text.
        string caller = string.IsNullOrEmpty(rite) ? Messages.SomeoneName : rite;

        switch (kind)
        {
            case WeatherKind.PolarDay:
                return Format(Messages.StatusTooltipPolarDay, caller);
            case WeatherKind.PolarNight:
                return Format(Messages.StatusTooltipPolarNight, caller);
            case WeatherKind.GaleBreath:
                return Format(Messages.StatusTooltipGaleBreath, caller);
            case WeatherKind.NoMist:
                return Format(Messages.StatusTooltipNoMist, caller);
            case WeatherKind.Sootfall:
                return Format(Messages.StatusTooltipSootfall, caller);
            case WeatherKind.FairWind:
                return Format(Messages.StatusTooltipFairWind, caller);
            case WeatherKind.HushFelling:
                return Format(Messages.StatusTooltipHushFelling, caller, Times(PluginConfig.HushNoticeMultiplier.Value));
            case WeatherKind.DraughtFlush:
                return Format(Messages.StatusTooltipDraughtFlush, caller, Times(PluginConfig.DraughtRecoveryMultiplier.Value), Times(PluginConfig.DraughtBuffMultiplier.Value));
            case WeatherKind.TundraShroud:
                return Format(Messages.StatusTooltipTundraShroud, caller, Times(PluginConfig.ShroudDryingMultiplier.Value));
            case WeatherKind.CryptDelver:
                // The loot bonus is shown as the part above 1: a LootMultiplier of 1.5 gives
                // Percent(0.5), which is 50.
                return Format(Messages.StatusTooltipCryptDelver, caller, Percent(PluginConfig.LootMultiplier.Value - 1f), Percent(PluginConfig.OneExtraChance.Value), Percent(PluginConfig.TwoExtraChance.Value));
            case WeatherKind.Packward:
                return Format(Messages.StatusTooltipPackward, caller, Meters(kind));
            case WeatherKind.Carrion:
                return Format(Messages.StatusTooltipCarrion, caller, Meters(kind));
            case WeatherKind.Verdant:
                return Format(Messages.StatusTooltipVerdant, caller, Meters(kind), Times(PluginConfig.VerdantGrowthMultiplier.Value));
            case WeatherKind.Crimson:
                return Format(Messages.StatusTooltipCrimson, caller, Meters(kind));
            case WeatherKind.Ragnarok:
                return Format(Messages.StatusTooltipRagnarok, caller, Meters(kind));
            case WeatherKind.HoardBane:
                return Format(Messages.StatusTooltipHoardBane, caller, Meters(kind));
            case WeatherKind.VatBoil:
                return Format(Messages.StatusTooltipVatBoil, caller, Meters(kind), Times(PluginConfig.VatBoilSpeedMultiplier.Value));
            case WeatherKind.PitchBellows:
                return Format(Messages.StatusTooltipPitchBellows, caller, Meters(kind), Times(PluginConfig.PitchBellowsSpeedMultiplier.Value));
            case WeatherKind.Kindred:
                return Format(Messages.StatusTooltipKindred, caller, Meters(kind), Times(PluginConfig.KindredGrowthMultiplier.Value), Times(PluginConfig.KindredCrowdMultiplier.Value));
            case WeatherKind.HarrowSpur:
                return Format(Messages.StatusTooltipHarrowSpur, caller, Meters(kind), Times(PluginConfig.HarrowSpurSpeedMultiplier.Value), Times(PluginConfig.HarrowSpurCapMultiplier.Value));
            case WeatherKind.AmberMend:
                return Format(Messages.StatusTooltipAmberMend, caller, Meters(kind));
            case WeatherKind.SovereignWard:
                return Format(PluginConfig.SovereignSanctuary.IsOn() ? Messages.StatusTooltipSovereignSanctuary : Messages.StatusTooltipSovereignWard, caller, Meters(kind));
            case WeatherKind.HearthHaul:
                // Which of the two messages is used depends on the HearthHaulFreeStamina setting.
                // Either one gets the haul bonus rounded to a whole number.
                return Format(PluginConfig.HearthHaulFreeStamina.IsOn() ? Messages.StatusTooltipHearthHaul : Messages.StatusTooltipHearthHaulCarry, caller, Meters(kind), Mathf.RoundToInt(HaulEase.Bonus));
            case WeatherKind.AetherClear:
                return Format(Messages.StatusTooltipAetherClear, caller, Meters(kind));
            case WeatherKind.ElderSprout:
                return Format(Messages.StatusTooltipElderSprout, caller, Meters(kind));
            case WeatherKind.SentrySight:
                return Format(Messages.StatusTooltipSentrySight, caller, Meters(kind));
            case WeatherKind.TaprootSurge:
                return Format(Messages.StatusTooltipTaprootSurge, caller, Meters(kind), Times(PluginConfig.TaprootSpeedMultiplier.Value), Times(PluginConfig.TaprootRootMultiplier.Value));
            case WeatherKind.MantleAnchor:
                return Format(Messages.StatusTooltipMantleAnchor, caller, Meters(kind));
            case WeatherKind.PrimalHearth:
                return Format(Messages.StatusTooltipPrimalHearth, caller, Meters(kind), Times(PluginConfig.PrimalHearthSpawnMultiplier.Value), Times(PluginConfig.PrimalHearthCapacityMultiplier.Value));
            case WeatherKind.HearthKindle:
                return Format(Messages.StatusTooltipHearthKindle, caller, Meters(kind), Times(PluginConfig.KindleRestingMultiplier.Value), Times(PluginConfig.KindleRestedMultiplier.Value));
            case WeatherKind.ScaldDrift:
                return Format(Messages.StatusTooltipScaldDrift, caller, Times(PluginConfig.ScaldDamageMultiplier.Value), Times(PluginConfig.ScaldTickSlowdown.Value), Times(PluginConfig.ScaldLavaDamageMultiplier.Value), Times(PluginConfig.ScaldLavaTickSlowdown.Value));
            case WeatherKind.TetherLock:
                return Format(Messages.StatusTooltipTetherLock, caller, Times(PluginConfig.TetherStrengthMultiplier.Value), Times(PluginConfig.TetherStaminaMultiplier.Value), Times(PluginConfig.TetherReelMultiplier.Value));
            case WeatherKind.StriderGirth:
                return Format(Messages.StatusTooltipStriderGirth, caller, Times(PluginConfig.StriderRegenMultiplier.Value));
            case WeatherKind.SecondKindle:
                return Format(Messages.StatusTooltipSecondKindle, caller, Percent(PluginConfig.KindleHealthShare.Value), Mathf.RoundToInt(PluginConfig.KindleKnockbackRadius.Value));
            case WeatherKind.PlumeWard:
                return Format(Messages.StatusTooltipPlumeWard, caller, Times(PluginConfig.PlumeWardFallDamage.Value));
            case WeatherKind.MorgenPouch:
                // PetPouch.Carrying() is added after Format, so its text is not scanned for
                // placeholders or colouring.
                return Format(Messages.StatusTooltipMorgenPouch, caller, PluginConfig.MorgenPouchCount.Value, PetPouch.KeyText, Mathf.RoundToInt(PluginConfig.MorgenPouchRange.Value), Mathf.RoundToInt(PluginConfig.MorgenPouchReleaseCooldown.Value), Mathf.RoundToInt(PluginConfig.MorgenPouchCaptureCooldown.Value)) + PetPouch.Carrying();
            case WeatherKind.TendrilDraw:
                return Format(Messages.StatusTooltipTendrilDraw, caller, Percent(PluginConfig.TendrilAmmoChance.Value), Mathf.RoundToInt(PluginConfig.TendrilReturnSpeed.Value));
            case WeatherKind.Luminary:
                return Format(Messages.StatusTooltipLuminary, caller, Mathf.RoundToInt(PluginConfig.LuminaryRange.Value));
            case WeatherKind.AbyssalDraw:
                return Format(Messages.StatusTooltipAbyssalDraw, caller, Mathf.RoundToInt(PluginConfig.DrawRange.Value));
            case WeatherKind.AbyssalSurge:
                return Format(Messages.StatusTooltipAbyssalSurge, caller, Times(PluginConfig.SerpentMultiplier.Value), Times(PluginConfig.FishMultiplier.Value));
            case WeatherKind.GlacialSatiety:
                return Format(Messages.StatusTooltipGlacialSatiety, caller, Percent(PluginConfig.FoodFloor.Value));
            case WeatherKind.VeinShatter:
                return Format(Messages.StatusTooltipVeinShatter, caller, Percent(PluginConfig.VeinSpread.Value), Percent(PluginConfig.VeinShatterAt.Value));
            case WeatherKind.CarapaceTemper:
                // Like the loot bonus, only the part of the wear multiplier above 1 is shown as a
                // percentage.
                return Format(Messages.StatusTooltipCarapaceTemper, caller, Percent(GearWear.Multiplier - 1f));
            case WeatherKind.GraveBind:
                return Format(Messages.StatusTooltipGraveBind, caller);
            case WeatherKind.SkyCall:
                return Format(Messages.StatusTooltipSkyCall, caller);
            case WeatherKind.Skal:
                return Format(Messages.StatusTooltipSkal, caller);
            case WeatherKind.AnvilSpark:
                return Format(Messages.StatusTooltipAnvilSpark, caller);
            case WeatherKind.Eldhrimnir:
                return Format(Messages.StatusTooltipEldhrimnir, caller);
            case WeatherKind.RallyHorn:
                return Format(Messages.StatusTooltipRallyHorn, caller);
            case WeatherKind.FortunesBoon:
                int penalty = PluginConfig.ForgeBreakPenalty.Value;
                // A positive penalty gets the message with the coloured penalty count. Zero or a
                // negative penalty gets the message saying the forge keeps its state.
                string forge = penalty > 0 ? string.Format(Messages.FortuneForgeLoses, Value(penalty.ToString())) : Messages.FortuneForgeKeeps;
                return Format(Messages.StatusTooltipFortunesBoon, caller, Times(PluginConfig.LuckMultiplier.Value), forge);
            default:
                // Fallback for kinds without their own case: the plain name with its first letter
                // capitalised, so "rain" becomes "Rain". An empty name is left as it is.
                string plain = WeatherKinds.Plain(kind);
                string head = plain.Length > 0 ? char.ToUpperInvariant(plain[0]) + plain.Substring(1) : plain;
                // Biomes that are left out. When there are none, the shorter message without a
                // biome list is used.
                string left = PluginConfig.AffectedBiomes.Value.LeftOut();
                return string.IsNullOrEmpty(left)
                    ? Format(Messages.StatusTooltipNoBiomes, head, caller)
                    : Format(Messages.StatusTooltip, head, caller, left);
        }
    }

    /// <summary>
    /// Rounds the configured radius to whole metres, so 12.6 becomes 13.
    /// </summary>
    private static int Meters(WeatherKind kind) => Mathf.RoundToInt(PluginConfig.Radius(kind));

    /// <summary>
    /// Converts a fraction to a whole percentage: 0.25 becomes 25, and 0.004 becomes 0.
    /// </summary>
    private static int Percent(float value) => Mathf.RoundToInt(value * 100f);

    /// <summary>
    /// Uses at most two decimals and always a dot: 2 gives "2", 1.5 gives "1.5", and 1.234 gives
    /// "1.23".
    /// </summary>
    private static string Times(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    internal static StatusEffect Template(WeatherKind kind)
    {
        // Unity's bool check is also false for a destroyed object, so a template lost on a scene
        // change is built again here.
        if (!Effects.TryGetValue(kind, out StatusEffect effect) || !effect)
        {
            effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = StatusCommands.Name(kind);
            effect.m_name = WeatherKinds.Name(kind);
            effect.m_tooltip = string.Empty;
            effect.m_ttl = 0f;
            // The cooldown-icon flag is set from whether the kind applies to everyone.
            effect.m_cooldownIcon = WeatherKinds.ForEveryone(kind);
            // Keeps this runtime-made asset out of the hierarchy and out of saved scenes.
            effect.hideFlags = HideFlags.HideAndDontSave;
            Effects[kind] = effect;
        }

        return effect;
    }

    /// <summary>The shared template with its icon.</summary>
    private static StatusEffect Effect(WeatherKind kind)
    {
        StatusEffect effect = Template(kind);
        // The icon is filled only when missing, so a template that Template rebuilt gets its icon
        // again on its next use here.
        if (!effect.m_icon)
            effect.m_icon = WeatherIcons.For(kind);
        return effect;
    }
}
