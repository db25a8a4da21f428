/*
 * Sets every held creature down on the spots that Spots finds, each turned to face the player, and
 * rebuilds it from its saved data. Creatures whose prefab this client lacks stay in the pouch.
 * After that the pouch is saved and the released names are announced.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// Where the held creatures sit: scattered around the keeper on release.
internal static partial class PetPouch
{
    private static void Release(Player me, string message)
    {
        var center = me.transform.position;
        var spots = Spots(me, Held.Count);
        var released = new List<Pocketed>();
        var failed = new List<Pocketed>();
        for (var i = 0; i < Held.Count; i++)
        {
            var creature = Held[i];

            // Facing the player.
            var toward = center - spots[i];
            toward.y = 0f;
            // A spot at the player's feet, from Spots' fallback, gives a near-zero direction that
            // LookRotation cannot use, so the player's own rotation is taken instead.
            var turn = toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : me.transform.rotation;
            if (Spawn(creature, spots[i], turn) is { } zdo)
            {
                released.Add(creature);
                // The new uid inherits the old petting time, so Pick still ranks this creature by
                // it, and the zero forces a fresh scan on the next Update.
                PettedAt[zdo.m_uid] = creature.Petted;
                _nextPick = 0f;
                PouchFlight.Out(zdo.m_uid, me);
            }
            else
            {
                // Its prefab is not known to this client: keep it in the pouch.
                failed.Add(creature);
            }
        }

        // Held ends up holding only the creatures that failed to spawn.
        Held.Clear();
        Held.AddRange(failed);
        Puff(me.GetCenterPoint(), send: true);
        Saved(me);
        if (released.Count > 0)
        {
            me.Message(MessageHud.MessageType.Center, string.Format(message, Names(released)));
        }
    }

    private static ZDO Spawn(Pocketed pocketed, Vector3 at, Quaternion turn)
    {
        if (!ZNetScene.instance.GetPrefab(pocketed.Prefab))
        {
            Plugin.ModLogger.LogWarning($"{Feature}: no prefab {pocketed.Prefab} for {pocketed.Name}; kept in the pouch.");
            return null;
        }

        var zdo = ZDOMan.instance.CreateNewZDO(at, pocketed.Prefab);
        zdo.Deserialize(new ZPackage(pocketed.Data));
        // The position and rotation are set after Deserialize, so the object carries the chosen
        // spot and facing.
        zdo.SetPosition(at);
        zdo.SetRotation(turn);

        // Nobody is riding it.
        zdo.Set(ZDOVars.s_user, 0L);
        zdo.IncreaseDataRevision();
        ZNetScene.instance.CreateObject(zdo);
        return zdo;
    }
}
