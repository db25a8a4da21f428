/*
 * Puff draws a burst and, when asked, broadcasts it as a routed RPC. RPC_Puff then draws the same
 * burst on other clients within 80 units, skipping dedicated servers and the sender. Names joins
 * creature names with commas, and CleanName keeps a name on one save line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanleRel.TempestRite.Common;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// The burst shown when a creature goes in or out of the pouch.
internal static partial class PetPouch
{
    private static void Puff(Vector3 at, bool send)
    {
        DomainVisuals.Burst(WeatherKind.MorgenPouch, at, DomainVisuals.RiteColor(WeatherKind.MorgenPouch), 1.4f, always: true);
        if (send && ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "TempestRite_MorgenPouchPuff", at);
        }
    }

    private static void RPC_Puff(long sender, Vector3 at)
    {
        // The sender drew its own burst before broadcasting, so it is skipped here.
        if (PatchGuard.IsDisabled(Feature) || !ZNet.instance || ZNet.instance.IsDedicated() ||
            sender == ZDOMan.GetSessionID())
        {
            return;
        }

        try
        {
            var me = Player.m_localPlayer;
            if (me && Vector3.Distance(me.transform.position, at) < 80f)
            {
                // Passing send false keeps a received burst from being broadcast again.
                Puff(at, send: false);
            }
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    private static string Names(List<Pocketed> pocketed)
    {
        var text = new StringBuilder();
        foreach (var creature in pocketed)
        {
            if (text.Length > 0)
            {
                text.Append(", ");
            }

            text.Append(creature.Name);
        }

        return text.ToString();
    }

    // A creature name must fit on one line of the blob without malforming it.
    private static string CleanName(string name)
    {
        // Commas may stay, because Load splits each line into at most five fields and the name is
        // the last of them.
        return name.Replace("\n", " ").Replace("\r", " ");
    }
}
