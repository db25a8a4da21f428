using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The <see cref="WeatherKind.TundraShroud"/> blessing: while it's in force the weather's wet and cold flags are hidden
/// around EnvMan's update, and the local player dries off faster.
/// <para><see cref="Hide"/> and <see cref="Restore"/> bracket EnvMan's weather update, so the flags are only cleared
/// for that call.</para>
/// </summary>
internal static class TundraShroud
{
    /// <summary>
    /// Whether the blessing is in force — asked of the current weather every time and never cached, since it can end
    /// between any two reads.
    /// </summary>
    internal static bool Active => Blessings.IsActive(WeatherKind.TundraShroud);

    /// <summary>
    /// _hidden makes Restore do nothing unless Hide ran first, so a Restore without a Hide can't
    /// write stale flags.
    /// </summary>
    private static bool _wasWet, _wasCold, _hidden;

    /// <summary>Remembers EnvMan's wet and cold flags and clears them.</summary>
    internal static void Hide()
    {
        // Remembered before clearing, so Restore can put back the real values.
        _wasWet = EnvMan.s_isWet;
        _wasCold = EnvMan.s_isCold;
        _hidden = true;
        EnvMan.s_isWet = false;
        EnvMan.s_isCold = false;
    }

    /// <summary>Puts them back, so the flags mean the same everywhere else that reads them.</summary>
    internal static void Restore()
    {
        if (!_hidden) return;
        _hidden = false;
        EnvMan.s_isWet = _wasWet;
        EnvMan.s_isCold = _wasCold;
    }

    /// <summary>The extra drying for this step, for the local player only while the blessing holds and they aren't
    /// by a fire or burning. Zero means nothing extra.</summary>
    internal static float ExtraDrying(Character character, float dt)
    {
        if (character != Player.m_localPlayer || !Active) return 0f;
        var status = character.GetSEMan();
        // Near a fire or burning the game's own drying is left alone.
        if (status.HaveStatusEffect(SEMan.s_statusEffectCampFire) || status.HaveStatusEffect(SEMan.s_statusEffectBurning)) return 0f;
        // A multiplier of 1 adds nothing beyond the game's own drying.
        return dt * (PluginConfig.ShroudDryingMultiplier.Value - 1f);
    }
}
