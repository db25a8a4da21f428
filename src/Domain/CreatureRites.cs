/*
 * Decides which creatures the Packward and Carrion weathers steer, and which icon, if any, a
 * creature shows. Each creature's state lives on its ZDO under two hashed keys: a mood stored as
 * an int, and the time it was last hurt, in ticks. Steered rules out players, bosses, tamed and
 * event creatures, and any configured excluded prefab. Drawn and ShownBy combine Steered with
 * WeatherState's active, reach and position checks.
 */
using BepInEx.Configuration;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static class CreatureRites
{
    internal static readonly int MoodKey = "TempestRite_Packward".GetStableHashCode();

    internal static readonly int HurtKey = "TempestRite_PackwardHurt".GetStableHashCode();

    internal enum Mood
    {
        None,
        Fleeing,
        HoldingBack,
    }

    internal const float Arrived = 10f;
    internal const float Buffer = 8f;

    /// <summary>
    /// Checks the character itself first, then hands a valid ZDO to the overload below for the
    /// event and prefab checks.
    /// </summary>
    internal static bool Steered(Character character, WeatherKind kind)
    {
        if (!character || character.IsPlayer() || character.IsBoss() || character.IsTamed()) { return false; }
        var nview = character.m_nview;
        return nview && nview.IsValid() && Steered(nview.GetZDO(), kind);
    }

    internal static bool Steered(ZDO zdo, WeatherKind kind)
    {
        // Event creatures are never steered. Otherwise the prefab must be absent from an exclusion
        // list: Packward uses its own list, and every other kind uses the Carrion list.
        if (zdo.GetBool(ZDOVars.s_eventCreature)) { return false; }
        var prefab = zdo.GetPrefab();
        return kind == WeatherKind.Packward
            ? !PluginConfig.PackwardExcludedPrefabs().Contains(prefab)
            : !PluginConfig.CarrionExcludedPrefabs().Contains(prefab);
    }

    // Valheim's clock is ticks, so the difference is divided down for the config unit.
    internal static bool HurtLately(ZDO zdo)
    {
        var hurt = zdo.GetLong(HurtKey);
        if (hurt <= 0 || !ZNet.instance) { return false; }
        // Ticks are 100 ns, so dividing by ten million gives seconds. For example, a stamp
        // 50,000,000 ticks old is 5 s, which is inside a 10 s setting. The since >= 0 test rejects
        // a stamp ahead of the clock.
        var since = (ZNet.instance.GetTime().Ticks - hurt) / 10000000.0;
        return since >= 0 && since < PluginConfig.PackwardFightSeconds.Value;
    }

    /// <summary>
    /// A ZDO with no mood stored reads as None.
    /// </summary>
    internal static Mood MoodOf(ZDO zdo) => (Mood)zdo.GetInt(MoodKey, (int)Mood.None);

    internal static void SetMood(ZDO zdo, Mood mood)
    {
        // Writes only when the mood changes, so setting the same mood again leaves the ZDO
        // untouched.
        if (MoodOf(zdo) != mood) { zdo.Set(MoodKey, (int)mood); }
    }

    internal static bool Drawn(Character character, BaseAI ai)
    {
        if (!WeatherState.IsActive(WeatherKind.Carrion)) { return false; }
        var position = character.transform.position;
        if (!WeatherState.Reaches(WeatherKind.Carrion, position)) { return false; }
        // Within Arrived, 10 units measured flat, of the weather's position the creature counts as
        // arrived and is no longer drawn.
        if (Utils.DistanceXZ(position, WeatherState.Position(WeatherKind.Carrion)) <= Arrived) { return false; }
        // A creature that is alerted or has a target is not drawn.
        if (ai.IsAlerted() || ai.HaveTarget()) { return false; }
        return Steered(character, WeatherKind.Carrion);
    }

    // The scared reaction has no state kept: it is present exactly while the creature
    // has a mood and the wind still reaches it.
    internal static Shown ShownBy(Character character)
    {
        if (!character || character.IsPlayer()) { return Shown.None; }
        var ai = character.GetBaseAI();
        if (!ai || !character.m_nview || !character.m_nview.IsValid()) { return Shown.None; }
        // While Packward is active it takes precedence, and the Carrion check below is not
        // reached.
        if (WeatherState.IsActive(WeatherKind.Packward))
        {
            return MoodOf(character.m_nview.GetZDO()) == Mood.None
                || !WeatherState.Reaches(WeatherKind.Packward, character.transform.position, 12f)
                || !Steered(character, WeatherKind.Packward)
                    ? Shown.None
                    : Shown.Scared;
        }

        return !Drawn(character, ai) ? Shown.None : Shown.Drawn;
    }

    internal enum Shown
    {
        None,
        Scared,
        Drawn,
    }
}
