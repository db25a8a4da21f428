/*
 * Patches creature AI, damage, level visuals, corpses, enmity, hover names and health-bar stars
 * for the Hoard-Bane Rite. Each patch is guarded by PatchGuard under its own feature name, and
 * most decisions are handed to HoardBaneArena: whether a creature is dormant or shielded, its
 * role, name, scale and corpse look. The corpse patches share one piece of state,
 * HoardBaneArena.Dying. It is set on entering Character.OnDeath and cleared when that call leaves,
 * so a ragdoll set up in between is tied to that creature. A prefix that fails returns true, so
 * the game's own method runs unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class HoardBanePatches
    {
        /// <summary>
        /// Sleeping elites. While the arena keeps a creature dormant, its AI
        /// is skipped and it stays still on its spot.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        internal static class DormantPatch
        {
            private const string Feature = "Hoard-Bane Rite sleeping elites";

            /// <summary>
            /// Returning false skips the game's AI update, and __result is set to true as the
            /// skipped call's result. In every other case, including a missing character or a
            /// thrown error, the original runs.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                if (PatchGuard.IsDisabled(Feature)) return true;

                try
                {
                    Character creature = __instance.m_character;
                    if (!creature || !HoardBaneArena.IsDormant(creature)) return true;

                    __instance.StopMoving();
                    __result = true;
                    return false;
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); return true; }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        internal static class DamagePatch
        {
            private const string Feature = "Hoard-Bane Rite shields";

            private static bool Prefix(Character __instance, HitData hit)
            {
                if (PatchGuard.IsDisabled(Feature)) return true;

                try
                {
                    // Only the owner of the creature's network view decides. On other peers, and
                    // for a null hit, the game's damage handling runs as usual.
                    if (hit == null || !__instance.m_nview || !__instance.m_nview.IsOwner()) return true;

                    // A sleeping creature takes no harm. The blow wakes it
                    // against its attacker instead.
                    if (HoardBaneArena.IsDormant(__instance))
                    {
                        HoardBaneArena.Wake(__instance, hit.GetAttacker());
                        return false;
                    }

                    // A shielded creature's damage call is skipped entirely, so the hit deals
                    // nothing. An unshielded one is left to the game.
                    return !HoardBaneArena.IsShielded(__instance);
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); return true; }
            }
        }

        /// <summary>
        /// A shielded creature flashes its shield where the local player's
        /// blow lands.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        internal static class HitPatch
        {
            private const string Feature = "Hoard-Bane Rite shield flash";

            private static void Prefix(Character __instance, HitData hit)
            {
                if (PatchGuard.IsDisabled(Feature)) return;

                try
                {
                    // Only the local player's blows flash. This prefix never blocks damage;
                    // blocking is decided by the RPC_Damage prefix above.
                    if (hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
                    if (HoardBaneArena.IsShielded(__instance)) HoardBaneArena.Hit(__instance, hit.m_point);
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }
        }

        /// <summary>
        /// The elite look. Levels past the game's own visual sets take the
        /// last set, and the creature is resized afterwards.
        /// </summary>
        [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
        internal static class EliteLookPatch
        {
            private const string Feature = "Hoard-Bane Rite elite look";

            // The effects' own character may not be assigned yet, so the
            // parent's character is taken instead.
            private static float Scale(LevelEffects effects)
            {
                Character character = CharacterOf(effects);
                // Without a character the scale counts as 1, which leaves the level untouched in
                // Prefix.
                if (!character) return 1f;

                return HoardBaneArena.LookScale(character);
            }

            private static Character CharacterOf(LevelEffects effects)
            {
                return effects.m_character ? effects.m_character : effects.GetComponentInParent<Character>();
            }

            private static void Prefix(LevelEffects __instance, ref int level)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    // Past the game's own sets, the last one stands in.
                    int sets = __instance.m_levelSetups.Count;
                    // Only levels beyond sets + 1 are clamped, and only for creatures the arena
                    // scales. With 2 sets, level 5 gives 4 > 2 and becomes 3, while level 3 gives
                    // 2 > 2 and stays. An empty list of sets is left alone.
                    if (sets > 0 && level - 1 > sets && Scale(__instance) != 1f) level = sets + 1;
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }

            private static void Postfix(LevelEffects __instance)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    Character character = CharacterOf(__instance);
                    // Resizing happens after the game's own level setup has run, so it comes after
                    // whatever that setup applied.
                    if (character) HoardBaneArena.Resize(character);
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }
        }

        internal static class CorpsePatch
        {
            private const string Feature = "Hoard-Bane Rite corpses";

            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
            private static class Dying
            {
                private static void Prefix(Character __instance)
                {
                    // When the feature is off the mark is never set, so the ragdoll patches below
                    // do nothing for this death.
                    if (!PatchGuard.IsDisabled(Feature)) HoardBaneArena.Dying = __instance;
                }

                // Cleared even when the death throws, so the mark never
                // dresses another character's corpse.
                private static void Finalizer() { HoardBaneArena.Dying = null; }
            }

            // The corpse of a dying arena creature takes its level and colors
            // from the arena, and is handed to the arena once it is set up.
            [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
            private static class Made
            {
                private static void Prefix(ref float hue, ref float saturation, ref float value, ref int level)
                {
                    // This runs only while a death is in progress. Dying is tested by Unity's
                    // object truthiness, so a destroyed creature counts as none. CorpseLevel may
                    // rewrite the level and the three color values that Setup then uses.
                    if (PatchGuard.IsDisabled(Feature) || !HoardBaneArena.Dying) return;
                    try { HoardBaneArena.CorpseLevel(ref level, ref hue, ref saturation, ref value); }
                    catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
                }

                private static void Postfix(Ragdoll __instance)
                {
                    if (PatchGuard.IsDisabled(Feature) || !HoardBaneArena.Dying) return;
                    // The arena is handed the corpse only after Setup has applied the level and
                    // colors chosen in Prefix.
                    try { HoardBaneArena.CorpseMade(__instance); }
                    catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
                }
            }

            [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Awake))]
            private static class Appears
            {
                private static void Postfix(Ragdoll __instance)
                {
                    if (PatchGuard.IsDisabled(Feature)) return;
                    // Unlike Setup, this runs for every ragdoll that wakes, with or without a
                    // death in progress, and DressCorpse alone decides what to do with it.
                    try { HoardBaneArena.DressCorpse(__instance); }
                    catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        internal static class AlliesPatch
        {
            private const string Feature = "Hoard-Bane Rite allies";

            private static bool Prefix(Character a, Character b, ref bool __result)
            {
                if (PatchGuard.IsDisabled(Feature)) return true;

                try
                {
                    // Outside a Hoard-Bane incursion, and when a character is tested against
                    // itself, the game decides.
                    if (IncursionArena.Kind != WeatherKind.HoardBane || a == b) return true;

                    // A role of 0 means no role. Both sides need a role for the override, and any
                    // two roles count alike.
                    if (HoardBaneArena.RoleOf(a) == 0 || HoardBaneArena.RoleOf(b) == 0) return true;

                    // Two creatures that the arena gave a role are never
                    // enemies of each other.
                    __result = false;
                    return false;
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); return true; }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        internal static class NamePatch
        {
            private const string Feature = "Hoard-Bane Rite elite names";

            private static void Postfix(Character __instance, ref string __result)
            {
                if (PatchGuard.IsDisabled(Feature)) return;
                try
                {
                    // The arena's name for the creature's role replaces its
                    // own name.
                    string role = HoardBaneArena.NameOf(__instance);
                    // A null name keeps the game's own hover name.
                    if (role != null) __result = role;
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }
        }

        /// <summary>
        /// Elite stars. Past the game's third star, copies of the last star
        /// are placed in a line beside it.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        internal static class StarsPatch
        {
            private const string Feature = "Hoard-Bane Rite elite stars";
            /// <summary>
            /// This is the name prefix of the star copies. It is used both to find them again and
            /// to keep them out of the spacing measure.
            /// </summary>
            private const string Copy = "TempestRite_Star";

            private static void Postfix(EnemyHud __instance)
            {
                if (PatchGuard.IsDisabled(Feature) || IncursionArena.Kind != WeatherKind.HoardBane) return;
                try
                {
                    foreach (KeyValuePair<Character, EnemyHud.HudData> entry in __instance.m_huds)
                    {
                        Character character = entry.Key;
                        EnemyHud.HudData hud = entry.Value;
                        // Skips any entry whose character or health bar is gone or hidden, or that
                        // has no third-star holder. It also skips any creature whose star count,
                        // level minus one, is 2 or less.
                        if (!character || !hud.m_gui || !hud.m_gui.activeSelf ||
                            !hud.m_level3 || character.GetLevel() - 1 <= 2) continue;

                        // Only role 1 gets extra stars.
                        if (HoardBaneArena.RoleOf(character) != 1) continue;

                        hud.m_level3.gameObject.SetActive(true);
                        // Level 6, for example, passes the test with 5 and gets 3 copies, named
                        // TempestRite_Star1 to TempestRite_Star3.
                        AddStars(hud.m_level3, character.GetLevel() - 3);
                    }
                }
                catch (System.Exception ex) { PatchGuard.Fail(Feature, ex); }
            }

            private static void AddStars(RectTransform two, int more)
            {
                var last = new List<RectTransform>();
                foreach (Transform child in two)
                    if (child is RectTransform marker && !child.name.StartsWith(Copy)) last.Add(marker);
                if (last.Count == 0) return;

                RectTransform third = last[last.Count - 1];
                // The step is the offset between the last two original markers, or one marker's
                // width along x when there is only one.
                Vector2 step = last.Count >= 2
                    ? third.anchoredPosition - last[last.Count - 2].anchoredPosition
                    : new Vector2(third.rect.width, 0);

                for (int i = 1; i <= more; i++)
                {
                    // Copies that already exist are reused instead of
                    // stacking a second set over them.
                    string name = Copy + i;
                    Transform star = two.Find(name);
                    if (!star)
                    {
                        star = Object.Instantiate(third.gameObject, two).transform;
                        star.name = name;
                    }
                    ((RectTransform)star).anchoredPosition = third.anchoredPosition + step * i;
                    star.gameObject.SetActive(true);
                }
            }
        }
    }
}
