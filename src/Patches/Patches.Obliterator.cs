/*
 * Routes incinerator, item-learning, building and inventory-interface hooks into the rite domain
 * classes. A lever pull can be refused before the game acts, and a successful pull is recorded as
 * a discovery and handed to ObliteratorPull. Learning an item passes a WeatherKind from the prefix
 * to the postfix so the rite popup reacts after the game has recorded the item. Each incinerator
 * also registers a burn-report RPC, and hover texts, grid marks and tooltips get extra lines.
 * Every hook except the RPC registration checks its feature name with IsDisabled and reports
 * exceptions through Fail.
 */
using HarmonyLib;
using LanleRel.TempestRite.Domain;
using System;
using UnityEngine;
using static LanleRel.TempestRite.Common.ToggleExtensions;
using static LanleRel.TempestRite.Common.PatchGuard;
using static LanleRel.TempestRite.Settings.Constants.Messages;
using static LanleRel.TempestRite.Settings.PluginConfig;

namespace LanleRel.TempestRite.Patches
{
    internal static class ObliteratorPatches
    {
        [HarmonyPatch(typeof(Incinerator), nameof(Incinerator.OnIncinerate))]
        private static class LeverPulled
        {
            private const string Feature = "Obliterator lever";
            private static bool Prefix(Incinerator __instance, Humanoid user, ref bool __result)
            {
                if (IsDisabled(Feature)) return true;
                try
                {
                    // OtherObliterator returning text means the pull is refused and that text is
                    // the message shown; null lets the game's lever logic run unchanged.
                    var who = IncursionArena.OtherObliterator(__instance.transform.position);
                    if (who == null) return true;

                    // Only the local player gets the on-screen message. Returning false skips
                    // OnIncinerate, and __result false reports that the lever did nothing.
                    if (user == Player.m_localPlayer) user.Message(MessageHud.MessageType.Center, who);
                    __result = false;
                    return false;
                }
                catch (Exception error)
                {
                    Fail(Feature, error);
                    // On an exception the original still runs, so a fault here never disables the
                    // lever.
                    return true;
                }
            }

            /// <summary>
            /// Harmony runs this even after the prefix refused the pull, but __result is then false
            /// and nothing is recorded. On success the discovery is noted before ObliteratorPull
            /// handles the pull.
            /// </summary>
            private static void Postfix(Incinerator __instance, bool __result)
            {
                if (!__result || IsDisabled(Feature)) return;
                try
                {
                    RiteDiscovery.FoundObliterator();
                    ObliteratorPull.Pulled(__instance);
                }
                catch (Exception error)
                {
                    Fail(Feature, error);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
        private static class ItemLearned
        {
            private const string Feature = "New rite popup";

            /// <summary>
            /// __state carries the chosen kind to the postfix. It starts as None, so a disabled
            /// feature, missing shared data or a thrown exception leaves the postfix with nothing
            /// to do.
            /// </summary>
            private static void Prefix(Player __instance, ItemDrop.ItemData item, out WeatherKind __state)
            {
                __state = WeatherKind.None;
                if (IsDisabled(Feature) || item?.m_shared == null) return;
                // BeforeLearning sees the player before the game adds the item to its known list.
                try { __state = RiteDiscovery.BeforeLearning(__instance, item); }
                catch (Exception error) { Fail(Feature, error); }
            }

            private static void Postfix(WeatherKind __state)
            {
                // Acts only when the prefix picked a kind and the feature is still enabled, and
                // then only after the item has been added.
                if (__state == WeatherKind.None || IsDisabled(Feature)) return;
                try { RiteDiscovery.AfterLearning(__state); }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class Built
        {
            private const string Feature = "Obliterator found";
            private static void Postfix(Player __instance, Piece piece)
            {
                // Only pieces placed by the local player count, and the !piece test also rejects a
                // destroyed Unity object.
                if (IsDisabled(Feature) || __instance != Player.m_localPlayer || !piece) return;
                try
                {
                    // Including inactive children finds an Incinerator anywhere in the placed
                    // piece's hierarchy, so building one counts as finding the obliterator, like a
                    // successful pull.
                    if (piece.GetComponentInChildren<Incinerator>(includeInactive: true)) RiteDiscovery.FoundObliterator();
                }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Incinerator), nameof(Incinerator.Awake))]
        private static class BurntReport
        {
            /// <summary>
            /// Runs on each incinerator whose view has a ZDO. It does not consult IsDisabled, so
            /// the handler is registered whatever the feature switches say, and handler errors are
            /// only logged.
            /// </summary>
            private static void Postfix(Incinerator __instance)
            {
                var view = __instance.m_nview;
                if (!view || view.GetZDO() == null) return;
                // The RPC name must match the one used by the sending peer; the handler gets the
                // sender id and package as received.
                view.Register<ZPackage>("TempestRite_ObliteratorBurnt", (sender, package) =>
                {
                    try { ObliteratorPull.Burning(__instance, sender, package); }
                    catch (Exception error) { Plugin.ModLogger.LogError($"Obliterator burn report failed: {error}"); }
                });
            }
        }

        [HarmonyPatch(typeof(Incinerator), nameof(Incinerator.RPC_IncinerateRespons))]
        private static class Answered
        {
            private const string Feature = "Obliterator answer";
            private static void Prefix(Incinerator __instance, int r)
            {
                if (IsDisabled(Feature)) return;
                // Gets the response code r before the game's own handler processes it.
                try { ObliteratorPull.Answered(__instance, r); }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Incinerator), nameof(Incinerator.GetLeverHoverText))]
        private static class LeverHover
        {
            private const string Feature = "Obliterator lever hint";
            /// <summary>
            /// Priority.Last runs this after other postfixes on the same method, so the hint is
            /// appended to text they have already changed.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Incinerator __instance, ref string __result)
            {
                if (IsDisabled(Feature) || !ShowLeverHint.IsOn()) return;
                try
                {
                    // No hint without a linked container or where the ward access check at this
                    // position fails.
                    if (!__instance.m_container || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;

                    __result += ObliteratorHints.Lever(__instance);
                }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class HatchHover
        {
            private const string Feature = "Obliterator hatch hint";
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Container __instance, ref string __result)
            {
                if (IsDisabled(Feature) || !ShowHatchHint.IsOn()) return;
                try
                {
                    // Most containers seen by this hook are not an obliterator hatch and keep
                    // their normal text.
                    if (!ObliteratorKeys.IsObliteratorHatch(__instance, out var body)) return;

                    // Access is only tested for containers that are themselves guard-stone
                    // checked.
                    if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;

                    __result += ObliteratorHints.Hatch(__instance);
                }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class Flap
        {
            private const string Feature = "Rites flap";
            /// <summary>
            /// Kept apart from the UnmakingRow postfix on the same method, so each has its own
            /// feature name for IsDisabled and Fail.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                if (IsDisabled(Feature)) return;
                try { RitesFlap.Update(__instance); }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class UnmakingRow
        {
            private const string Feature = "Unmaking tooltip";
            private static void Postfix(InventoryGui __instance)
            {
                if (IsDisabled(Feature)) return;
                try { UnmakingTooltip.Update(__instance); }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
        private static class GridMarks
        {
            private const string Feature = "Obliterator item highlight";

            private static void Postfix(InventoryGrid __instance)
            {
                if (IsDisabled(Feature)) return;
                // Runs after every grid refresh, so the marks follow the slots just redrawn.
                try { ObliteratorGrid.UpdateMarks(__instance); }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
        private static class ItemTooltip
        {
            private const string Feature = "Obliterator item tooltip";

            /// <summary>
            /// An empty TooltipLine leaves the game's tooltip alone. Otherwise the tooltip is
            /// rebuilt from the item's own text, a blank line and the extra text, and false skips
            /// the original so it does not overwrite it.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
            {
                if (IsDisabled(Feature)) return true;
                try
                {
                    var extra = ObliteratorGrid.TooltipLine(__instance, item);
                    if (extra.Length == 0) return true;

                    tooltip.Set(item.m_shared.m_name,
                        item.GetTooltip(-1) + "\n\n" + extra,
                        __instance.m_tooltipAnchor);
                    return false;
                }
                catch (Exception error)
                {
                    Fail(Feature, error);
                    // On an exception the game's own tooltip is built instead.
                    return true;
                }
            }
        }
    }
}
