using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// How held creatures count against the player's tamed-creature limit.
internal static partial class PetPouch
{
    /// <summary>
    /// The tame limit counted over the world and the pouch together: the oldest
    /// beyond <paramref name="max"/> are unsummoned, or dropped from the pouch.
    /// Returns false to leave the limit to the game.
    /// </summary>
    internal static bool Unsummons(Tameable tameable, int max)
    {
        // False hands the limit back to the game's own handling.
        if (PatchGuard.IsDisabled(Feature) || Held.Count == 0 || !tameable.m_character ||
            !tameable.m_nview || !tameable.m_nview.IsOwner())
        {
            return false;
        }

        // Only creatures following the local player.
        var me = Player.m_localPlayer;
        if (!me ||
            tameable.m_nview.GetZDO().GetString(ZDOVars.s_follow, "") != me.GetPlayerName())
        {
            return false;
        }

        try
        {
            var name = tameable.m_character.m_name;
            // Each entry fills one side: Standing for creatures in the world, Stored for held
            // ones.
            var eldest = new List<(long Followed, Tameable Standing, Pocketed Stored)>();
            foreach (var creature in Held)
            {
                // Matched by the character name of the stored prefab. An unknown prefab yields an
                // empty name.
                if (CharacterName(creature.Prefab) == name)
                {
                    eldest.Add((creature.Followed, null, creature));
                }
            }

            if (eldest.Count == 0)
            {
                return false; // None of this kind in the pouch.
            }

            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || character.m_name != name || !character.m_nview ||
                    character.m_nview.GetZDO() is not { } zdo ||
                    zdo.GetString(ZDOVars.s_follow, "") != me.GetPlayerName() ||
                    character.GetComponent<Tameable>() is not { } standing)
                {
                    continue;
                }

                // The creature being checked sorts last.
                eldest.Add((standing == tameable ? long.MaxValue : Followed(zdo), standing, null));
            }

            // Oldest first. Example: max 3 with 2 held and 3 standing gives lost 2, so the two
            // oldest go, whether held or standing.
            eldest.Sort((a, b) => a.Followed.CompareTo(b.Followed));
            // Zero or negative means nothing goes and the loop does not run.
            var lost = eldest.Count - max;
            var vanished = new List<Pocketed>();
            for (var i = 0; i < lost; i++)
            {
                if (eldest[i].Standing is { } standing && standing)
                {
                    standing.UnSummon();
                }
                else if (eldest[i].Stored is { } stored && Held.Remove(stored))
                {
                    // A stored creature has nothing to unsummon: drop its record.
                    vanished.Add(stored);
                }
            }

            if (lost > 0)
            {
                me.Message(MessageHud.MessageType.Center, tameable.m_maxSummonReached);
            }

            if (vanished.Count > 0)
            {
                PlayerMessages.TopLeft(string.Format(Messages.MorgenPouchSummonLost, Names(vanished)));
                Saved(me);
            }

            // True even when nothing was lost, so the game's own limit does not also run.
            return true;
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
            return false;
        }
    }

    // The character name of a prefab.
    private static string CharacterName(int prefab)
    {
        // Empty when the scene or prefab is missing, or the prefab has no Character.
        return ZNetScene.instance &&
               ZNetScene.instance.GetPrefab(prefab) is { } gameObject &&
               gameObject.GetComponent<Character>() is { } character
            ? character.m_name
            : string.Empty;
    }
}
