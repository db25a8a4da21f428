/*
 * Harmony patches on EnemyHud that mark creatures with a small icon next to the vanilla awareness
 * marker, but only while the creature-icon setting is on and Packward or Carrion weather is
 * active. Prefix keeps the plates of marked creatures from timing out. Postfix then creates,
 * reuses, moves and hides two named child icons, Drawn and Scared, as siblings of each hud's
 * awareness marker. The nested Near patch makes TestShow return true for nearby marked creatures
 * that vanilla would not show. _anyIcons lets Postfix run one last pass after the feature turns
 * off, so icons left on screen get hidden.
 */
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches;

[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class CreatureIconPatch
{
    /// <summary>
    /// Key passed to PatchGuard, so every patch in this file, Near included, is disabled or
    /// reported as one feature.
    /// </summary>
    private const string Feature = "Creature icons";
    private const float ShowRange = 30f;

    /// <summary>
    /// True after a Postfix pass that ran with On() true; read only by Postfix to decide whether a
    /// cleanup pass is still owed.
    /// </summary>
    private static bool _anyIcons;

    /// <summary>
    /// Both conditions are needed: the setting alone shows nothing unless one of the two weathers
    /// is active.
    /// </summary>
    private static bool On() =>
        PluginConfig.ShowCreatureIcons.IsOn()
        && (WeatherState.IsActive(WeatherKind.Packward)
         || WeatherState.IsActive(WeatherKind.Carrion));

    private static void Prefix(EnemyHud __instance)
    {
        if (PatchGuard.IsDisabled(Feature)) return;
        try
        {
            // Keep the name plate up while pinned.
            if (!On()) return;
            // Only huds with a live character, an awareness marker and a state other than None
            // have the timer zeroed; all others keep vanilla timing.
            foreach (EnemyHud.HudData hud in __instance.m_huds.Values)
                if (hud.m_character && hud.m_aware
                    && CreatureRites.ShownBy(hud.m_character) != CreatureRites.Shown.None)
                    hud.m_hoverTimer = 0f;
        }
        catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
    }

    private static void Postfix(EnemyHud __instance)
    {
        if (PatchGuard.IsDisabled(Feature)) return;
        try
        {
            // Example: On() turns false while _anyIcons is true, so this pass still runs with
            // every state None, hides each icon, and sets _anyIcons to false; later frames return
            // at once until On() is true again.
            bool on = On();
            if (!on && !_anyIcons) return;
            _anyIcons = on;

            foreach (EnemyHud.HudData hud in __instance.m_huds.Values)
            {
                // Icons are looked up by name under the marker's parent, so a hud without a GUI or
                // marker can hold none.
                if (!hud.m_gui || !hud.m_character || !hud.m_aware) continue;
                var parent = hud.m_aware.parent;
                Transform drawn = parent.Find("TempestRite_Drawn");
                Transform scared = parent.Find("TempestRite_Scared");
                // Forcing None when the hud GUI is inactive hides the icons together with the
                // plate.
                CreatureRites.Shown shown =
                    on && hud.m_gui.activeSelf
                        ? CreatureRites.ShownBy(hud.m_character)
                        : CreatureRites.Shown.None;
                // Nothing to show and nothing to hide, so no objects are created for unmarked
                // creatures.
                if (shown == CreatureRites.Shown.None && !drawn && !scared) continue;

                // Icons are created lazily, at most once per hud, and found again by name on later
                // frames.
                if (shown == CreatureRites.Shown.Drawn && !drawn)
                    drawn = CreatureIcons.Make(hud.m_aware, "TempestRite_Drawn",
                        CreatureIcons.Drawn(), CreatureIcons.DrawnColor).transform;
                if (shown == CreatureRites.Shown.Scared && !scared)
                    scared = CreatureIcons.Make(hud.m_aware, "TempestRite_Scared",
                        CreatureIcons.Scared(), CreatureIcons.ScaredColor).transform;

                // Each existing icon is visible only when it matches the current state, so a
                // switch from Drawn to Scared hides the Drawn icon in the same pass.
                if (drawn) Show(drawn, hud.m_aware, shown == CreatureRites.Shown.Drawn);
                if (scared) Show(scared, hud.m_aware, shown == CreatureRites.Shown.Scared);
                // For Scared, the vanilla marker and alerted object are turned off on every pass,
                // so only the Scared icon shows.
                if (shown == CreatureRites.Shown.Scared)
                {
                    hud.m_aware.gameObject.SetActive(false); // hide vanilla red eye
                    if (hud.m_alerted) hud.m_alerted.gameObject.SetActive(false);
                }
            }
        }
        catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
    }
    /// <summary>
    /// Turns the icon on or off only when its state differs, then copies the marker's local
    /// position and 60% of its scale; for example, a marker scale of (1, 1, 1) gives (0.6, 0.6,
    /// 0.6). Each write is skipped when the value already matches.
    /// </summary>
    private static void Show(Transform icon, RectTransform aware, bool visible)
    {
        if (icon.gameObject.activeSelf != visible) icon.gameObject.SetActive(visible);
        if (!visible) return;
        if (icon.localPosition != aware.localPosition)
            icon.localPosition = aware.localPosition;
        Vector3 scale = aware.localScale * 0.6f;
        if (icon.localScale != scale) icon.localScale = scale;
    }

    //  Squared distance 900 matches ShowRange.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
    private static class Near
    {
        /// <summary>
        /// Only ever turns a false result into true; a hud vanilla already shows is never hidden
        /// here.
        /// </summary>
        private static void Postfix(EnemyHud __instance, Character c, ref bool __result)
        {
            if (__result || PatchGuard.IsDisabled(Feature)) return;
            try
            {
                // Players and bosses are never forced visible.
                if (!c || c.IsPlayer() || c.IsBoss() || !On()) return;
                // Example: a creature 31 units from the reference point has a squared distance of
                // 961, which is above 900, so vanilla's result stands.
                if ((c.transform.position - __instance.m_refPoint).sqrMagnitude > 900f)
                    return;
                if (CreatureRites.ShownBy(c) != CreatureRites.Shown.None)
                    __result = true;
            }
            catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
        }
    }
}
