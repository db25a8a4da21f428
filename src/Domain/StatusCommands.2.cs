/*
 * Turns the mod's own status-effect names into rite actions on the local player. Register puts a
 * template for each personal rite into ObjectDB. TryKind maps a name hash back to its WeatherKind
 * through a table built on first use. Adding, Removed and Clearing all return early unless the
 * SEMan belongs to the living local player. The _ours flag lets RemoveQuietly take an effect back
 * without Removed ending the rite.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The rites as chat commands, through vanilla's status effect commands -- adding one
    /// gives the rite, removing it ends it, clearing ends them all. Classified by the
    /// effect's name hash on the owner's own client; a name outside the family passes
    /// through untouched.
    /// </summary>
    internal static class StatusCommands
    {
        /// <summary>
        /// The key under which PatchGuard disables these hooks and records their failures.
        /// </summary>
        private const string Feature = "Status commands";
        /// <summary>
        /// Every name is this prefix plus the enum name, e.g. SE_TempestRite_SoulTether.
        /// </summary>
        private const string Prefix = "SE_TempestRite_";

        /// <summary>The burst-blare's status: its removal dismisses the horn
        /// (see <see cref="RallyHorn"/>).</summary>
        internal const string RallyCallName = Prefix + "RallyCall";

        /// <summary>
        /// Built from ToString, so renaming a WeatherKind member changes its status name and hash.
        /// </summary>
        internal static string Name(WeatherKind kind) => Prefix + kind.ToString();

        /// <summary>
        /// Hash-to-kind table, filled in one pass by TryKind.
        /// </summary>
        private static readonly Dictionary<int, WeatherKind> Kinds = new Dictionary<int, WeatherKind>();

        // The template behind the Soul Tether command.
        private static StatusEffect _soulTether;

        /// <summary>Maps a status name hash back to its rite, building the table on first use.</summary>
        private static bool TryKind(int hash, out WeatherKind kind)
        {
            // An empty table means it has not been built yet, so the first lookup fills it from
            // every kind.
            if (Kinds.Count == 0)
                foreach (WeatherKind candidate in WeatherKinds.All)
                    Kinds[StringExtensionMethods.GetStableHashCode(Name(candidate))] = candidate;
            return Kinds.TryGetValue(hash, out kind);
        }

        /// <summary>Only personal rites can be added as a status.</summary>
        private static bool Addable(WeatherKind kind) => WeatherKinds.Personal(kind);

        /// <summary>
        /// The rally call is not a WeatherKind, so its hash is kept apart from the table.
        /// </summary>
        private static readonly int RallyCallHash = StringExtensionMethods.GetStableHashCode(RallyCallName);

        /// <summary>Suppresses the removal hook while the mod itself takes an effect back, so
        /// that removal is never treated as the player's own command.</summary>
        private static bool _ours;

        /// <summary>Vanilla's quiet removal, with the removal hook short-circuited for the
        /// duration.</summary>
        internal static void RemoveQuietly(SEMan seMan, int hash)
        {
            _ours = true;
            // The finally block resets the flag even if the removal throws, so later player
            // removals are still handled.
            try { seMan.RemoveStatusEffect(hash, true); }
            finally { _ours = false; }
        }

        internal static void Register(ObjectDB db)
        {
            // Returns at once when the feature is disabled or the ObjectDB is missing or
            // destroyed.
            if (PatchGuard.IsDisabled(Feature) || !db) return;

            try
            {
                foreach (WeatherKind kind in WeatherKinds.All)
                    if (Addable(kind))
                    {
                        // Lasting rites register their own status template; the others use
                        // the Soul Tether template.
                        StatusEffect template = WeatherKinds.Lasts(kind) ? WeatherStatus.Template(kind)
                                                                         : SoulTetherTemplate();
                        int templateName = template.NameHash();
                        // Skips any template whose name hash is already listed, so repeated
                        // Register calls add no duplicates.
                        if (!db.m_StatusEffects.Exists(e => e && e.NameHash() == templateName))
                            db.m_StatusEffects.Add(template);
                    }
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }

        /// <summary>The Soul Tether's command template, created once.</summary>
        private static StatusEffect SoulTetherTemplate()
        {
            // Unity's bool test means a destroyed template is created anew.
            if (_soulTether) return _soulTether;

            _soulTether = ScriptableObject.CreateInstance<StatusEffect>();
            _soulTether.name   = Name(WeatherKind.SoulTether);
            _soulTether.m_name = WeatherKinds.Name(WeatherKind.SoulTether);
            // Unity keeps a HideAndDontSave object out of the hierarchy and out of saving, and
            // does not unload it.
            _soulTether.hideFlags = HideFlags.HideAndDontSave;
            return _soulTether;
        }

        private static Player Me(SEMan seMan)
        {
            Player me = Player.m_localPlayer;
            // Returns null unless this SEMan belongs to the living local player.
            return me && seMan.m_character == me && !me.IsDead() ? me : null;
        }

        internal static bool Adding(SEMan seMan, int hash)
        {
            // Returns true only when the feature is disabled or the hash is outside the family.
            if (PatchGuard.IsDisabled(Feature) || !TryKind(hash, out WeatherKind kind)) return true;

            try
            {
                Player me = Me(seMan);
                // A family effect on anyone but the local player, or a rite that is not personal,
                // is still refused, with nothing given.
                if (!me || !Addable(kind)) return false;

                // Instant blessings go through SoulTether.Summoned. Every other personal rite is
                // given under the player's name.
                if (WeatherKinds.InstantBlessing(kind)) SoulTether.Summoned();
                else Blessings.Give(kind, me.GetPlayerName());
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }

            // Returns false even after a caught exception, because the hash is known to be the
            // mod's own.
            return false;
        }

        internal static void Removed(SEMan seMan, int hash)
        {
            // _ours is tested first, so the mod's own removals never reach the handling below.
            if (_ours || PatchGuard.IsDisabled(Feature) || !Me(seMan)) return;

            try
            {
                // The rally call is tested before the table, since it has no WeatherKind.
                if (hash == RallyCallHash) RallyHorn.Dismiss();
                else if (TryKind(hash, out WeatherKind kind)) End(kind);
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }

        /// <summary>Everything at once, enumerating the rites rather than the effects on the
        /// player.</summary>
        internal static void Clearing(SEMan seMan)
        {
            if (PatchGuard.IsDisabled(Feature) || !Me(seMan)) return;

            try
            {
                // Ends every kind, whichever effects the player actually carries.
                foreach (WeatherKind kind in WeatherKinds.All) End(kind);
                // The burst rides no rite at all -- Clear must end it.
                RallyHorn.Dismiss();
            }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }

        private static void End(WeatherKind kind)
        {
            // Personal rites end through Blessings and rites for everyone through KinshipRites.
            // Any other kind is left as it is.
            if (WeatherKinds.Personal(kind)) Blessings.End(kind);
            else if (WeatherKinds.ForEveryone(kind)) KinshipRites.EndWait(kind);
        }
    }
}
