/*
 * Applies per-creature multipliers stored on network objects during rite arenas and adjusts the
 * game around them. Boss health and outgoing damage are scaled by ZDO floats, creatures set up by
 * a Ragnarök boss's spawn ability inherit its multipliers, and enemy huds gain star icons. Within
 * a Ragnarök or HoardBane rite radius the difficulty player count is the real number of nearby
 * players, and trophies are removed from rite boss drops. Newly created pieces are stamped for
 * RiteSpeedup. The local player's wind is eased away from a headwind when their ship carries a
 * Fair-Wind blessed player.
 */
using HarmonyLib;
using LanleRel.TempestRite.Domain;
using System;
using System.Reflection;
using UnityEngine;
using static LanleRel.TempestRite.Common.PatchGuard;
using static LanleRel.TempestRite.Settings.PluginConfig;

namespace LanleRel.TempestRite.Patches
{
    internal static class RagnarokPatches
    {
        /// <summary>
        /// Reads the float under key from a non-player character's ZDO; players, missing or invalid
        /// views, an absent key (default 1) and stored values of zero or below all give 1. For
        /// example, a stored 2.5 returns 2.5 and a stored 0 returns 1.
        /// </summary>
        private static float Multiplier(Character character, int key) =>
            character && !character.IsPlayer() && character.m_nview is var view && view && view.IsValid()
            && view.GetZDO().GetFloat(key, 1f) is { } value && value > 0f ? value : 1f;

        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
        internal static class HealthPatch
        {
            private const string Feature = "Ragnarök Rite boss health";

            private static void Postfix(Character __instance, ref float __result)
            {
                if (IsDisabled(Feature)) return;
                // Scaling the base value means every caller of GetMaxHealthBase sees the boosted
                // health; a multiplier of 1 leaves it unchanged.
                try { __result *= Multiplier(__instance, IncursionArena.BossHealth); }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        internal static class DamagePatch
        {
            private const string Feature = "Ragnarök Rite boss damage";

            private static void Prefix(Character __instance, HitData hit)
            {
                if (IsDisabled(Feature)) return;
                try
                {
                    // Only the owner of the damaged character's view scales the hit, so it is
                    // multiplied once, where the owner handles the damage.
                    if (hit == null || !__instance.m_nview || !__instance.m_nview.IsOwner())
                        return;
                    // The attacker's damage multiplier is used, so a boosted boss hits harder; for
                    // example, 1.5 turns 40 damage into 60, and 1 skips Modify.
                    var multiplier = Multiplier(hit.GetAttacker(), IncursionArena.BossDamage);
                    if (multiplier != 1f) hit.m_damage.Modify(multiplier);
                }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.SetupAoe))]
        internal static class SummonPatch
        {
            private const string Feature = "Ragnarök Rite boss summons";

            private static void Prefix(SpawnAbility __instance, Character owner)
            {
                if (IsDisabled(Feature)) return;
                try
                {
                    var boss = __instance.m_owner;
                    // m_owner must be a Ragnarök boss, and the Character passed in as owner
                    // receives copies of its multipliers, but only on the peer that owns that
                    // character's view.
                    if (!owner || !boss || !IncursionArena.IsRagnarokBoss(boss)) return;
                    var view = owner.m_nview;
                    if (!view || !view.IsValid() || !view.IsOwner()) return;

                    var health = Multiplier(boss, IncursionArena.BossHealth);
                    var damage = Multiplier(boss, IncursionArena.BossDamage);
                    // A boss with both multipliers at 1 has nothing to pass on.
                    if (health == 1f && damage == 1f) return;

                    var zdo = view.GetZDO();
                    // Writing the boss's keys onto this character's ZDO makes Multiplier scale its
                    // health and damage the same way.
                    zdo.Set(IncursionArena.BossHealth, health);
                    zdo.Set(IncursionArena.BossDamage, damage);

                    // Max health is recomputed from the now-scaled base times level and refilled.
                    // For example, a base of 100 with health multiplier 2 at level 2 gives 400.
                    owner.SetMaxHealth(owner.GetMaxHealthBase() * owner.GetLevel());
                    owner.SetHealth(owner.GetMaxHealth());
                }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        internal static class StarsPatch
        {
            private const string Feature = "Ragnarök Rite boss stars";

            private static void Postfix(EnemyHud __instance)
            {
                // Stars are only drawn while the arena kind is Ragnarök.
                if (IsDisabled(Feature) || IncursionArena.Kind != WeatherKind.Ragnarok) return;
                try
                {
                    foreach (var pair in __instance.m_huds)
                    {
                        var hud = pair.Value;
                        // Skips destroyed characters and huds whose gui is missing or hidden;
                        // StarsOf returning 0 draws nothing.
                        if (!pair.Key || hud.m_gui == null || !hud.m_gui.activeSelf) continue;

                        var stars = RagnarokLook.StarsOf(pair.Key);
                        if (stars > 0) RagnarokLook.ShowStars(__instance, hud, stars);
                    }
                }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.GetPlayerDifficulty))]
        internal static class PlayerCountPatch
        {
            private const string Feature = "Ragnarök Rite player count";

            private static void Postfix(Game __instance, Vector3 pos, ref int __result)
            {
                if (IsDisabled(Feature)) return;
                try
                {
                    var kind = IncursionArena.Kind;
                    // A forced player count always wins, and only Ragnarök and HoardBane arenas
                    // replace the count.
                    if (__instance.m_forcePlayers > 0 || (kind != WeatherKind.Ragnarok && kind != WeatherKind.HoardBane)) return;

                    var position = WeatherState.Position(kind);
                    var radius = Radius(kind);
                    // Positions outside the rite radius keep the game's own count.
                    if (Utils.DistanceXZ(pos, position) > radius) return;

                    // Counts loaded players inside the radius and clamps the result to between 1
                    // and m_difficultyScaleMaxPlayers, which is at least 1. For example, 5 players
                    // with a maximum of 3 give 3, and none gives 1.
                    var real = 0;
                    foreach (var player in Player.GetAllPlayers())
                        if (player && Utils.DistanceXZ(player.transform.position, position) <= radius)
                            real++;
                    __result = Mathf.Clamp(real, 1, Mathf.Max(1, __instance.m_difficultyScaleMaxPlayers));
                }
                catch (Exception error) { Fail(Feature, error); }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        internal static class DropPatch
        {
            private const string Feature = "Ragnarök Rite boss drops";

            private static void Postfix(CharacterDrop __instance,
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
            {
                if (IsDisabled(Feature)) return;
                try
                {
                    var character = __instance.m_character;
                    if (__result == null || !character) return;
                    // Only Ragnarök bosses and creatures in the HoardBane boss role lose their
                    // drops here.
                    if (!IncursionArena.IsRagnarokBoss(character)
                        && HoardBaneArena.RoleOf(character) != HoardBaneArena.BossRole) return;

                    // Every trophy entry is removed, whatever its amount; other drops stay.
                    __result.RemoveAll(drop => IsTrophy(drop.Key));
                }
                catch (Exception error) { Fail(Feature, error); }
            }

            /// <summary>
            /// A null prefab or one without an ItemDrop is not a trophy and is kept.
            /// </summary>
            private static bool IsTrophy(GameObject prefab) =>
                prefab && prefab.GetComponent<ItemDrop>() is { } drop
                && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class RiteHistoryPatches
    {
        private const string Feature = "Rite catch-up for new pieces";

        /// <summary>
        /// Only the ZDO owner stamps the piece with MarkNow, once its creator has been set.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            if (IsDisabled(Feature) || !__instance.m_nview || !__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner())
                return;
            try
            {
                RiteSpeedup.MarkNow(__instance.m_nview.GetZDO());
            }
            catch (Exception error) { Fail(Feature, error); }
        }
    }

    /// <summary>
    /// Changes only the local wind view. When the local ship carries a seated Fair-Wind blessed
    /// player and the wind comes from within Arc of the bow, the wind is turned to come from Arc
    /// off one side and eased there frame by frame. When no change is wanted, it eases back to the
    /// real weather before the game resumes control.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.UpdateWindTransition))]
    internal static class FairWindPatch
    {
        private const string Feature = "Fair-Wind Rite";

        /// <summary>
        /// Arc is the target angle off the bow, Ease the easing time constant in seconds, Floor the
        /// nearest angle to the bow the eased wind may take, and KeepSide the band around dead
        /// ahead in which the chosen side does not change.
        /// </summary>
        private const float Arc = 45f;
        private const float Ease = 0.5f;
        private const float Floor = 42f;
        private const float KeepSide = 15f;

        /// <summary>
        /// Last direction written by this patch; null means the game's own wind is in effect and a
        /// new override starts from the weather direction.
        /// </summary>
        private static Vector3? shown;
        /// <summary>
        /// +1 or -1 for the side of the bow the wind is put on; it persists across frames.
        /// </summary>
        private static float side = 1f;

        private static readonly FieldInfo ClothZone =
            AccessTools.Field(typeof(EnvMan), "m_clothWindZone");

        private static object clothZone;
        private static Action<Vector3> setClothWind;

        /// <summary>
        /// Dropping shown makes the next override start again from the real weather.
        /// </summary>
        internal static void ClearSession() { shown = null; }

        private static void Postfix(EnvMan __instance, float dt)
        {
            if (IsDisabled(Feature)) return;
            try
            {
                var weather = new Vector3(__instance.m_wind.x, 0f, __instance.m_wind.z);
                // A near-zero horizontal wind has no direction to steer.
                if (weather.sqrMagnitude < 0.0001f) return;
                weather.Normalize();

                var wanted = Wanted(__instance, weather, out var forward);
                if (shown == null)
                {
                    // With no override running and none wanted, nothing changes; a new override
                    // begins at the weather direction so the turn is eased in.
                    if (wanted == weather) return;
                    shown = weather;
                }
                // Frame-rate independent exponential ease: dt 0.02 gives about 0.039 of the
                // remaining turn, and after 0.5 s about 63% is done.
                var share = 1f - Mathf.Exp(-dt / Ease);

                Vector3 eased;
                // Without a ship heading the direction turns straight toward wanted; with one it
                // goes around the bow through AroundBow.
                if (forward == Vector3.zero)
                    eased = Vector3.RotateTowards(shown.Value, wanted,
                        Vector3.Angle(shown.Value, wanted) * share * Mathf.Deg2Rad, 0f);
                else
                    eased = AroundBow(shown.Value, wanted, forward, share);

                // Once no override is wanted and the eased direction is within half a degree of
                // the weather, control returns to the game, and this frame's m_wind is left as the
                // game set it.
                if (wanted == weather && Vector3.Angle(eased, weather) < 0.5f)
                {
                    shown = null;
                    return;
                }

                shown = eased;
                // Only x and z are replaced; w keeps the game's value.
                __instance.m_wind = new Vector4(eased.x, 0f, eased.z, __instance.m_wind.w);
                PointCloth(__instance, eased);
                // Pushes the new direction into the global shader wind force so shader-driven
                // effects follow it.
                UnityEngine.Shader.SetGlobalVector(EnvMan.s_globalWindForce, (Vector4)__instance.GetWindForce());
            }
            catch (Exception error) { Fail(Feature, error); }
        }

        private static void PointCloth(EnvMan env, Vector3 dir)
        {
            // The cloth zone is read by reflection, and the SetWindDirection delegate is rebuilt
            // only when a different zone object appears.
            var zone = ClothZone?.GetValue(env);
            if (zone == null) return;
            if (zone != clothZone)
            {
                clothZone = zone;
                var set = AccessTools.Method(zone.GetType(), "SetWindDirection", new[] { typeof(Vector3) });
                // With throwOnBindFailure false, a signature mismatch yields null and the cloth is
                // simply not pointed.
                setClothWind = set == null ? null
                    : (Action<Vector3>)Delegate.CreateDelegate(typeof(Action<Vector3>), zone, set, false);
            }
            setClothWind?.Invoke(dir);
        }

        private static Vector3 AroundBow(Vector3 shown, Vector3 wanted, Vector3 forward, float share)
        {
            // Works in signed angles of the wind's source from the bow. If the short way from
            // source to target would cross dead ahead, it goes around the stern instead. For
            // example, from 60 to -45 gives a delta of -105, which crosses 0, so it becomes 255
            // and passes through 180.
            var from = Vector3.SignedAngle(forward, -shown, Vector3.up);
            var to = Vector3.SignedAngle(forward, -wanted, Vector3.up);
            var dAngle = Mathf.DeltaAngle(from, to);
            if (from != 0f && Mathf.Sign(from) != Mathf.Sign(from + dAngle) && Mathf.Abs(from + dAngle) <= 180f)
                dAngle -= 360f * Mathf.Sign(dAngle);
            var angle = Mathf.DeltaAngle(0f, from + dAngle * share);
            // The eased source is never nearer the bow than Floor degrees; an exact 0 uses the
            // remembered side.
            if (Mathf.Abs(angle) < Floor)
                angle = (angle == 0f ? side : Mathf.Sign(angle)) * Floor;
            return -(Quaternion.AngleAxis(angle, Vector3.up) * forward);
        }

        private static Vector3 Wanted(EnvMan env, Vector3 weather, out Vector3 forward)
        {
            forward = Vector3.zero;
            // Debug wind, no local player, being indoors and the world edge all leave the weather
            // as it is.
            if (env.m_debugWind || !Player.m_localPlayer || Player.m_localPlayer.InInterior())
                return weather;
            if (Utils.LengthXZ(Player.m_localPlayer.transform.position)
                > 10500f - env.m_edgeOfWorldWidth)
                return weather;

            var ship = Ship.GetLocalShip();
            // Requires a local ship without active wind control and with at least one blessed
            // seated player.
            if (!ship || ship.IsWindControllActive() || !Blessed(ship))
                return weather;

            var heading = ship.transform.forward;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.0001f) return weather;
            forward = heading.normalized;

            // Signed angle from the bow to where the wind comes from; at Arc or beyond it is
            // already off the bow and kept.
            var offset = Vector3.SignedAngle(forward, -weather, Vector3.up);
            if (Mathf.Abs(offset) >= Arc) return weather;

            // Inside KeepSide the previous side is kept, so a headwind wobbling around dead ahead
            // does not flip the target between bows.
            if (Mathf.Abs(offset) > KeepSide) side = Mathf.Sign(offset);

            // The wind is made to come from Arc degrees off the bow on the chosen side; for
            // example, offset 30 sets side +1 and the source becomes +45.
            return -(Quaternion.AngleAxis(side * Arc, Vector3.up) * forward);
        }

        private static bool Blessed(Ship ship)
        {
            // One blessed seated player is enough.
            foreach (var seated in ship.m_players)
                if (Blessings.Has(seated, WeatherKind.FairWind)) return true;
            return false;
        }
    }
}
