using System;
using System.Collections.Generic;
using BepInEx.Logging;
using LanleRel.TempestRite.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The offering and the recall, seen: the tamed creature flies into the player and disappears,
/// and reappears doing the reverse, like stepping out of the pouch. Purely visual; nothing about
/// where the creature really is changes. The flight plays out locally and over a routed RPC for
/// the players who can see it.
/// </summary>
internal static class PouchFlight
{
    private const string Feature = "Morgen-Pouch Rite";
    private const float Seconds = 0.7f;

    /// <summary>Arriving and leaving both end at this fraction of the creature's size, so the
    /// pop and the reappearance also read as a change of scale rather than pure teleport lag.</summary>
    private const float Smallest = 0.05f;
    private const float Arc = 0.8f;
    private const float Spin = 540f;

    /// <summary>If the creature isn't there yet when the recall arrives, keep watching for it
    /// for a few seconds, then give up.</summary>
    private const float WaitForCreature = 3f;

    /// <summary>The flight is shown only within this range of the local player.</summary>
    private const float SeenWithin = 80f;

    /// <summary>A portal's sound isn't played on top of itself when flights start close together:
    /// the first flight makes the sound, the rest within the gap are quiet.</summary>
    private const float SoundGap = 0.15f;

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<ZDOID, ZDOID, bool>("TempestRite_MorgenPouchFlight", RPC_Flight);
    }

    /// <summary>One flight's own record: whose object is moved, which way, and the start.</summary>
    private sealed class Flight
    {
        internal bool Into;
        internal float Start;
        internal Transform Moved;
        internal GameObject Copy;
        internal Vector3 From;
        internal Vector3 Scale;
        internal Vector3 LocalPosition;
        internal Quaternion Rotation;
        internal Player Player;
        internal Vector3 PlayerAt;
    }

    private static float _lastSound = -1f;
    private static readonly List<Flight> Flights = new List<Flight>();
    private static readonly List<(ZDOID Creature, ZDOID Player, float Until)> Waiting = new List<(ZDOID, ZDOID, float)>();

    /// <summary>Ends the session's flights: copies in the air are removed, originals land where
    /// they belong, and the recall waits are dropped.</summary>
    internal static void ClearSession()
    {
        foreach (Flight flight in Flights) Finish(flight);
        Flights.Clear();
        Waiting.Clear();
    }

    /// <summary>The creature flies to the player, starting from where it is. A copy of its
    /// render flies; the creature itself isn't moved.</summary>
    internal static void In(Character creature, Player player)
    {
        Fly(creature, player, into: true);
        Send(creature, player, into: true);
    }

    /// <summary>The creature reappears at the player, moving out toward where it was.</summary>
    internal static void Out(ZDOID creature, Player player)
    {
        Character c = Find(creature);
        if (c != null)
        {
            Fly(c, player, into: false);
        }
        else
        {
            // The creature may not be loaded on this client yet; the recall waits up to 3 s for it
            // to appear.
            Waiting.Add((creature, player.GetZDOID(), Time.time + WaitForCreature));
        }
        if (ZRoutedRpc.instance != null)
        {
            // The recall is sent even when the creature wasn't found here, so other clients still
            // try to show it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_MorgenPouchFlight", creature, player.GetZDOID(), false);
        }
    }

    private static void Send(Character creature, Player player, bool into)
    {
        // A creature without a net view or ZDO has no id other clients could find, so it flies
        // only locally.
        if (ZRoutedRpc.instance == null || !creature.m_nview) return;
        ZDO zdo = creature.m_nview.GetZDO();
        if (zdo == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TempestRite_MorgenPouchFlight", zdo.m_uid, player.GetZDOID(), into);
    }

    private static void RPC_Flight(long sender, ZDOID creature, ZDOID player, bool into)
    {
        if (PatchGuard.IsDisabled(Feature) || ZNet.instance == null || ZNet.instance.IsDedicated() || sender == ZDOMan.GetSessionID()) return;
        try
        {
            if (into)
            {
                Character c = Find(creature);
                if (c == null) return;
                Player p = FindPlayer(player);
                // The range check is against the player, not the creature, so the flight shows
                // only when the player is within 80 m of the local player.
                if (p == null || !Near(p.transform.position)) return;
                Fly(c, p, into: true);
            }
            else
            {
                // Received recalls always go through the wait list; it finds the creature on the
                // next Update or drops it after 3 s.
                Waiting.Add((creature, player, Time.time + WaitForCreature));
            }
        }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }

    /// <summary>Each frame: the recall waits that found their creature start flying, and every
    /// flight in the air moves on.</summary>
    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature)) return;
        try
        {
            // Backwards so RemoveAt doesn't skip the entry after the removed one.
            for (int i = Waiting.Count - 1; i >= 0; --i)
            {
                (ZDOID id, ZDOID given, float until) = Waiting[i];
                Character c = Find(id);
                if (c != null)
                {
                    Waiting.RemoveAt(i);
                    Player p = FindPlayer(given);
                    if (p != null && Near(p.transform.position))
                    {
                        Fly(c, p, into: false);
                    }
                }
                else if (Time.time > until)
                {
                    Waiting.RemoveAt(i);
                }
            }
            for (int i = Flights.Count - 1; i >= 0; --i)
            {
                Flight flight = Flights[i];
                // A moved object destroyed mid-flight ends its flight at once.
                if (!flight.Moved || Step(flight))
                {
                    Finish(flight);
                    Flights.RemoveAt(i);
                }
            }
        }
        catch (Exception e) { PatchGuard.Fail(Feature, e); }
    }

    /// <returns>True when the flight is over.</returns>
    private static bool Step(Flight flight)
    {
        // The flight always lasts 0.7 s; t is clamped so a late frame ends it at exactly the
        // target.
        float t = Mathf.Clamp01((Time.time - flight.Start) / Seconds);
        // The player may move over the flight; the target follows.
        if (flight.Player)
        {
            flight.PlayerAt = flight.Player.GetCenterPoint();
        }
        if (flight.Into)
        {
            // from the creature toward the player (an arc overhead), shrinking and spinning.
            float toward = t * t;
            flight.Moved.position = Vector3.Lerp(flight.From, flight.PlayerAt, toward) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * Arc);
            flight.Moved.localScale = flight.Scale * Mathf.Lerp(1f, Smallest, toward);
            flight.Moved.rotation = Quaternion.AngleAxis(Spin * toward, Vector3.up) * flight.Rotation;
        }
        else
        {
            // from the player back to the creature, growing and settling, back on its own
            // parent (which may itself have moved over the flight).
            float back = 1f - (1f - t) * (1f - t);
            Vector3 home = flight.Moved.parent ? flight.Moved.parent.TransformPoint(flight.LocalPosition) : flight.LocalPosition;
            flight.Moved.position = Vector3.Lerp(flight.PlayerAt, home, back) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * Arc);
            flight.Moved.localScale = flight.Scale * Mathf.Lerp(Smallest, 1f, back);
        }
        // The arc height is sin(t·π), which is zero at both ends, so no jump is seen at start or
        // finish.
        return t >= 1f;
    }

    /// <summary>A copy finally disappears at the player; an original lands exactly where it belongs.</summary>
    private static void Finish(Flight flight)
    {
        if (flight.Copy)
        {
            Object.Destroy(flight.Copy);
        }
        else if (flight.Moved)
        {
            // Local position and scale restore the visual exactly under its parent; rotation isn't
            // restored because the recall never changes it.
            flight.Moved.localPosition = flight.LocalPosition;
            flight.Moved.localScale = flight.Scale;
        }
    }

    /// <summary>
    /// A flight starts from the creature's own render (its visual child, or the whole creature
    /// when the prefab has none): an offering flies a copy (into), and the recall flies the
    /// original visual back (out).
    /// </summary>
    private static void Fly(Character creature, Player player, bool into)
    {
        if (!creature || !player) return;
        GameObject render = creature.m_visual ? creature.m_visual : creature.gameObject;
        Flight flight = new Flight
        {
            Into = into,
            Start = Time.time,
            Player = player,
            PlayerAt = player.GetCenterPoint()
        };
        if (into)
        {
            GameObject made = Copy(render);
            if (!made) return;
            flight.Copy = made;
            flight.Moved = made.transform;
            flight.From = made.transform.position;
            flight.Scale = made.transform.localScale;
            flight.Rotation = made.transform.rotation;
        }
        else
        {
            // The creature's visual flies back home; a creature without a separate visual
            // isn't moved.
            if (render == creature.gameObject) return;
            flight.Moved = render.transform;
            flight.LocalPosition = render.transform.localPosition;
            flight.Scale = render.transform.localScale;
            // The visual is put at the player and shrunk at once, before the first Step, so it
            // never shows at home first.
            render.transform.localScale = flight.Scale * Smallest;
            render.transform.position = flight.PlayerAt;
        }
        Flights.Add(flight);
        // Starts within 0.15 s of the last sound are silent, so a group of creatures makes one
        // portal sound.
        if (Time.time - _lastSound >= SoundGap)
        {
            _lastSound = Time.time;
            Sound(into ? render.transform.position + Vector3.up * Arc : flight.PlayerAt);
        }
    }

    /// <summary>The wooden portal's connection sound: a throwaway local copy of each of its
    /// sound effect prefabs, with visuals and lights off and the pitch lowered.</summary>
    private const string PortalPrefab = "portal_wood";
    private const float SoundPitch = 0.75f;
    private const float SoundSeconds = 6f;
    private static bool _warnedNoSound;

    private static void Sound(Vector3 at)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(PortalPrefab) : null;
        TeleportWorld world = prefab ? prefab.GetComponent<TeleportWorld>() : null;
        if (!world || world.m_connected == null)
        {
            WarnNoSound();
            return;
        }
        foreach (EffectList.EffectData data in world.m_connected.m_effectPrefabs)
        {
            if (!data.m_enabled || !data.m_prefab || !data.m_prefab.GetComponentInChildren<ZSFX>(true)) continue;
            ZNetView.m_forceDisableInit = true;
            GameObject made;
            try { made = Object.Instantiate(data.m_prefab, at, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Light l in made.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (ZSFX sfx in made.GetComponentsInChildren<ZSFX>(true)) sfx.SetPitchModifier(SoundPitch);
            Object.Destroy(made, SoundSeconds);
        }
    }

    private static void WarnNoSound()
    {
        if (_warnedNoSound) return;
        _warnedNoSound = true;
        Plugin.ModLogger.LogWarning("Morgen-Pouch Rite: no portal_wood found: its flights go without a sound.");
    }

    private static GameObject Copy(GameObject visual)
    {
        GameObject shell = new GameObject("TempestRite_MorgenPouchFlight");
        // Inactive until stripped, so the copied components never get Awake or OnEnable.
        shell.SetActive(false);
        // lossyScale, not localScale: the shell has no parent, so the copy keeps its world size.
        shell.transform.SetPositionAndRotation(visual.transform.position, visual.transform.rotation);
        shell.transform.localScale = visual.transform.lossyScale;
        try
        {
            GameObject copy = Object.Instantiate(visual, shell.transform, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // The copy sits at identity under the shell, so the shell alone holds its world place
            // and size.
            copy.transform.localScale = Vector3.one;
            Strip<MonoBehaviour>(copy);
            Strip<Animator>(copy);
            Strip<Joint>(copy);
            Strip<Collider>(copy);
            Strip<Rigidbody>(copy);
            // Active only now, after the strip, so none of the removed scripts ever wakes.
            shell.SetActive(true);
            return shell;
        }
        catch (Exception e)
        {
            Object.Destroy(shell);
            Plugin.ModLogger.LogWarning("Morgen-Pouch Rite: no flight for " + visual.name + ": " + e.Message);
            return null;
        }
    }

    /// <summary>A copy has no brain: everything that would animate it, move it, or collide.
    /// DestroyImmediate, not Destroy, so nothing of it runs before it is gone.</summary>
    private static void Strip<T>(GameObject copy) where T : Component
    {
        T[] doomed = copy.GetComponentsInChildren<T>(true);
        // Reverse order and a swallow per item, so a component that another needs, or one already
        // gone with its parent, doesn't stop the rest.
        for (int i = doomed.Length - 1; i >= 0; --i)
        {
            try { Object.DestroyImmediate(doomed[i]); }
            catch (Exception) { }
        }
    }

    private static Character Find(ZDOID id)
    {
        GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        Character character = instance != null ? instance.GetComponent<Character>() : null;
        // Also drops a Character destroyed but not yet collected.
        return character != null && character ? character : null;
    }

    private static Player FindPlayer(ZDOID id)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player && player.GetZDOID() == id) return player;
        }
        return null;
    }

    private static bool Near(Vector3 at)
    {
        return Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, at) < SeenWithin;
    }

}
