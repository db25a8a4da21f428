using System;
using System.Collections.Generic;
using System.Text;
using LanleRel.AbilityKit;
using LanleRel.ChestKit.Common;
using LanleRel.TempestRite.Common;
using PatchGuard = LanleRel.TempestRite.Common.PatchGuard;
using LanleRel.TempestRite.Settings;
using static LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// Pouch blessing: the shortcut takes tamed creatures near the player into a
// pouch and sets them down again later. The pouch is saved with the character.
internal static partial class PetPouch
{
    private const string Feature = "Morgen-Pouch Rite";
    private const string SlotId = "TempestRite_MorgenPouch";
    // Stored in the character's custom data.
    private const string SaveKey = "TempestRite_MorgenPouch";

    /// <summary>
    /// One HUD slot, identified by SlotId and ordered by its priority.
    /// </summary>
    private static readonly AbilitySlot Slot = new(SlotId, SlotPriority.TempestRitePetPouch);

    /// <summary>
    /// Seconds between candidate scans while the pouch is empty.
    /// </summary>
    private const float PickEvery = 0.5f;
    /// <summary>
    /// Spots per ring, so neighbouring spots are 360/16 = 22.5 degrees apart.
    /// </summary>
    private const int RingSpots = 16;
    /// <summary>
    /// Smallest distance allowed between two release spots, so set-down creatures do not overlap.
    /// </summary>
    private const float Spread = 1.6f;
    // Nearest ring first.
    private static readonly float[] Rings = { 2.5f, 4f, 5.5f };

    /// <summary>
    /// One held creature: enough to recreate it on release and to rank it against the tame limit.
    /// </summary>
    private sealed class Pocketed
    {
        internal bool Mount;
        internal int Prefab;
        // When the creature came to heel.
        internal long Followed;
        // When it was last petted.
        internal float Petted;
        internal string Name = string.Empty;
        /// <summary>
        /// The creature's serialized ZDO. Release deserializes it into a fresh ZDO.
        /// </summary>
        internal byte[] Data = Array.Empty<byte>();
    }

    /// <summary>
    /// The order is kept through save lines, release spots and the names shown.
    /// </summary>
    private static readonly List<Pocketed> Held = new();

    /// <summary>
    /// Stable hashes, so every client reads and writes the same ZDO keys.
    /// </summary>
    private static readonly int FollowedAtKey = StringExtensionMethods.GetStableHashCode("TempestRite_FollowedAt");
    private static readonly int FollowedByKey = StringExtensionMethods.GetStableHashCode("TempestRite_FollowedBy");

    // Creatures the player has petted, by ZDO uid (value: petting time).
    private static readonly Dictionary<ZDOID, float> PettedAt = new();

    // Who the next press takes, up to the room the pouch gives.
    private static readonly List<Character> Picks = new();

    /// <summary>
    /// Time.time of the next scan. Setting it to 0 forces a scan on the next Update.
    /// </summary>
    private static float _nextPick;
    /// <summary>
    /// Set by Saved. The profile is then written once, on the next Update.
    /// </summary>
    private static bool _savePending;

    // The world the held creatures were taken in.
    private static long _world;
    /// <summary>
    /// In ZNet time seconds, and saved with the pouch, so the wait outlasts a log-out.
    /// </summary>
    private static double _readyAt;
    private static Player _owner;
    private static readonly List<(Character, GameObject)> Glowing = new();

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<Vector3>("TempestRite_MorgenPouchPuff", RPC_Puff);
        PouchFlight.Register(rpc);
    }

    // Log-out, so a new login (same SceneController instance) re-reads its own
    // pouch instead of keeping the previous account's wait and creatures.
    internal static void ClearSession()
    {
        Held.Clear();
        PettedAt.Clear();
        Picks.Clear();
        Glowing.Clear();
        PouchOutline.ClearSession();
        PouchFlight.ClearSession();
        _savePending = false;
        _owner = null;
        _world = 0;
        _readyAt = 0;
    }

    internal static string KeyText => "<color=orange>[" + PluginConfig.MorgenPouchShortcut.Value.DisplayName() + "]</color>";

    // Trailing line of the blessing description, whenever something is held.
    internal static string Carrying()
    {
        return Held.Count == 0
            ? string.Empty
            : "\n" + string.Format(Messages.MorgenPouchCarrying, Names(Held));
    }

    private static float Wait()
    {
        // Reads 0 without a ZNet and never goes below 0.
        return !ZNet.instance ? 0f : Mathf.Max(0f, (float)(_readyAt - ZNet.instance.GetTimeSeconds()));
    }

    private static void WaitFor(float seconds)
    {
        // A negative configured cooldown counts as no wait.
        _readyAt = ZNet.instance.GetTimeSeconds() + Mathf.Max(0f, seconds);
    }

    /// <summary>
    /// An empty pouch fits any world. Held creatures are only set down in the world they were taken
    /// in.
    /// </summary>
    private static bool InThisWorld =>
        Held.Count == 0 || (ZNet.instance && _world == ZNet.instance.GetWorldUID());

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            PouchFlight.Update();
            var me = Player.m_localPlayer;
            // A character switch or log-in. Reload before any save, so one character's pouch never
            // lands in another's profile.
            if (me != _owner)
            {
                _owner = me;
                Held.Clear(); // a new character reads its own pouch from the profile
                _savePending = false;
                if (me)
                {
                    Load(me);
                }
            }

            // Deferred save, see Saved.
            if (me && _savePending)
            {
                SaveCharacter(me);
            }

            // The dead or absent clear the candidates and their auras, and take no input.
            if (!me || me.IsDead())
            {
                Picks.Clear();
                Glow();
                return;
            }

            if (!Blessings.IsActive(WeatherKind.MorgenPouch))
            {
                Picks.Clear();
                Glow();
                // The blessing has ended: set the held creatures down once the
                // area around the player has loaded.
                if (Held.Count > 0 && InThisWorld && Settled(me))
                {
                    Release(me, Messages.MorgenPouchEjected);
                }

                return;
            }

            // Candidates are only scanned while there is room to take.
            if (Held.Count == 0)
            {
                Mark(me);
            }
            else
            {
                Picks.Clear(); // nothing to take while something is already held
            }

            Glow();

            if (!RallyHorn.CanTakeInput(me) || !PluginConfig.MorgenPouchShortcut.Value.IsDownWhileMoving())
            {
                return;
            }

            // Held creatures are kept, not released, in a foreign world.
            if (Held.Count > 0 && !InThisWorld)
            {
                me.Message(MessageHud.MessageType.Center, Messages.MorgenPouchOtherWorld);
                return;
            }

            if (Wait() > 0f)
            {
                me.Message(MessageHud.MessageType.Center,
                    string.Format(Messages.MorgenPouchWait, AbilitySlot.TimeText(Wait())));
                return;
            }

            // One shortcut toggles: take when empty, release when holding.
            if (Held.Count == 0)
            {
                Take(me);
            }
            else if (Settled(me))
            {
                // A short wait before the next take.
                WaitFor(PluginConfig.MorgenPouchCaptureCooldown.Value);
                Release(me, Messages.MorgenPouchReleased);
            }
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    internal static void UpdateHud(Hud hud)
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            var me = Player.m_localPlayer;
            // Inactive hides the counter and ignores the wait.
            var active = me && !me.IsDead() && Blessings.IsActive(WeatherKind.MorgenPouch);
            var room = Room();
            // Shown candidates are capped at the room, matching what Pick would take.
            var line = Held.Count > 0
                ? string.Format(Messages.MorgenPouchRelease, Held.Count, room)
                : string.Format(Messages.MorgenPouchTake, Mathf.Min(Picks.Count, room), room);
            var left = active ? Wait() : 0f;
            var counter = !active
                ? string.Empty
                : left > 0f ? AbilitySlot.TimeText(left) : PluginConfig.MorgenPouchShortcut.Value.DisplayName();
            // Ready only in the taking world with no wait left.
            Slot.Update(hud, active, WeatherIcons.For(WeatherKind.MorgenPouch), line, counter,
                InThisWorld && left <= 0f, false);
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    // Death sets the held creatures down.
    internal static void Died(Player player)
    {
        if (PatchGuard.IsDisabled(Feature) || player != Player.m_localPlayer || Held.Count == 0 ||
            !InThisWorld)
        {
            return;
        }

        try
        {
            Release(player, Messages.MorgenPouchEjected);
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    /// <summary>
    /// A tame creature's follow state changed: stamp it with whom it follows and
    /// when it came to heel, or clear the stamp when it follows nobody.
    /// </summary>
    internal static void Commanded(Tameable tameable)
    {
        // Only the ZDO owner writes the stamp, so clients do not fight over it.
        if (!tameable.m_nview || !tameable.m_nview.IsOwner() || tameable.m_nview.GetZDO() is not { } zdo)
        {
            return;
        }

        var follower = zdo.GetString(ZDOVars.s_follow, "");
        if (string.IsNullOrEmpty(follower))
        {
            if (zdo.GetString(FollowedByKey, "").Length > 0)
            {
                zdo.Set(FollowedByKey, string.Empty);
            }

            return;
        }

        if (zdo.GetString(FollowedByKey, "") == follower)
        {
            return; // The same follower: already stamped.
        }

        zdo.Set(FollowedByKey, follower);
        // Server time in ticks. Unsummons orders kin by this, oldest first.
        zdo.Set(FollowedAtKey, ZNet.instance.GetTime().Ticks);
    }

    private static long Followed(ZDO zdo)
    {
        var followed = zdo.GetLong(FollowedAtKey, 0L);
        // Falls back to the spawn time, and to 0 when neither is stored.
        return followed != 0 ? followed : zdo.GetLong(ZDOVars.s_spawnTime, 0L);
    }

    /// <summary>The local player petted a tame creature. Keyed by ZDO uid.</summary>
    internal static void Petted(Tameable tameable, Humanoid user)
    {
        if (user != Player.m_localPlayer || !tameable.m_nview ||
            tameable.m_nview.GetZDO() is not { } petted)
        {
            return;
        }

        // Petting a creature that takes no commands toggles its mark.
        if (tameable.m_commandable || !PettedAt.Remove(petted.m_uid))
        {
            // Commandable creatures are always restamped. For others, a successful Remove means
            // the mark was on, so it is now cleared instead.
            PettedAt[petted.m_uid] = Time.time;
        }

        // A hand changes the scoop, so look again sooner than the slow tick.
        _nextPick = 0f;
    }

    internal static bool Picked(Character character)
    {
        return Picks.Contains(character);
    }

    private static void Take(Player me)
    {
        // Rescan now, since the marked list may be up to PickEvery seconds old.
        Pick(me);

        if (Picks.Count == 0)
        {
            me.Message(MessageHud.MessageType.Center,
                me.IsRiding() ? Messages.MorgenPouchNothingRiding : Messages.MorgenPouchNothing);
            return;
        }

        // The creature being ridden is dismounted before it is taken.
        Character ridden = null;
        // The second test is Unity's check for a destroyed saddle.
        if (me.GetDoodadController() is Sadle sadle && sadle)
        {
            ridden = sadle.GetCharacter();
        }

        foreach (var creature in Picks)
        {
            if (!creature)
            {
                continue;
            }

            var mount = creature == ridden;
            if (mount)
            {
                // Dismount before the mount's object is destroyed in Pocket.
                me.StopDoodadControl();
            }

            Pocket(me, creature, mount);
        }

        Picks.Clear();

        if (Held.Count == 0)
        {
            return; // Nothing could be taken.
        }

        // The world is recorded only when something was actually taken.
        _world = ZNet.instance.GetWorldUID();
        // Taking starts the release cooldown. Releasing starts the capture cooldown.
        WaitFor(PluginConfig.MorgenPouchReleaseCooldown.Value);
        Saved(me);
        me.Message(MessageHud.MessageType.Center, string.Format(Messages.MorgenPouchTaken, Names(Held)));
    }

    private static void Pick(Player me)
    {
        Picks.Clear();
        var position = me.transform.position;
        var range = PluginConfig.MorgenPouchRange.Value;
        var playerId = me.GetPlayerID();
        // Creatures that take commands must be following the player; the rest
        // must have been petted.
        var also = new List<(Character, float)>();
        foreach (var character in Character.GetAllCharacters())
        {
            if (!character || character.IsPlayer() || character.IsDead() || !character.IsTamed() ||
                character.GetComponent<Tameable>() is not { } tameable || !character.m_nview ||
                character.m_nview.GetZDO() is not { } zdo)
            {
                continue;
            }

            var petted = PettedAt.TryGetValue(zdo.m_uid, out var staleness);
            if (tameable.m_commandable)
            {
                if (zdo.GetString(ZDOVars.s_follow, "") != me.GetPlayerName())
                {
                    continue; // Not following the player.
                }

                if (!petted)
                {
                    // MinValue sorts unpetted followers after every petted creature.
                    staleness = float.MinValue;
                }
            }
            else if (!petted)
            {
                continue;
            }

            var user = zdo.GetLong(ZDOVars.s_user, 0L);
            // A nonzero user that is not this player means another player is using it.
            if (user != 0 && user != playerId)
            {
                continue; // Someone else's this very moment.
            }

            if (Vector3.Distance(position, character.transform.position) <= range)
            {
                also.Add((character, staleness));
            }
        }

        // Most recently petted first; followers never petted come last.
        also.Sort((x, y) => y.Item2.CompareTo(x.Item2));
        var room = Room();
        // Stops at the pouch's room. Extra candidates are left out.
        for (var i = 0; i < also.Count && Picks.Count < room; i++)
        {
            Picks.Add(also[i].Item1);
        }
    }

    private static int Room()
    {
        // At least 1, even when the setting is 0 or negative.
        return Mathf.Max(1, PluginConfig.MorgenPouchCount.Value);
    }

    // The scan runs every PickEvery seconds, not every frame.
    private static void Mark(Player me)
    {
        if (Time.time < _nextPick)
        {
            return;
        }

        _nextPick = Time.time + PickEvery;
        Pick(me);
    }

    private static void Glow()
    {
        var on = PluginConfig.ShowMorgenPouchGlow.IsOn();
        // Walks backwards so RemoveAt keeps the remaining indices valid.
        for (var i = Glowing.Count - 1; i >= 0; i--)
        {
            var (creature, aura) = Glowing[i];
            // An aura is kept only while glow is on, both objects are alive and the creature is
            // still a candidate.
            if (on && creature && aura && Picks.Contains(creature))
            {
                continue;
            }

            if (aura)
            {
                UnityEngine.Object.Destroy(aura);
            }

            Glowing.RemoveAt(i);
        }

        if (!on)
        {
            // With glow off the list is empty here, which resets the outline.
            PouchOutline.Show(Glowing, 0f);
            return;
        }

        foreach (var creature in Picks)
        {
            // One aura per creature. Creatures that already glow are skipped.
            if (creature && !Glowing.Exists(glowing => glowing.Item1 == creature) &&
                PouchAura.Make(creature) is { } fresh)
            {
                Glowing.Add((creature, fresh));
            }
        }

        PouchAura.Pulse(Glowing);
    }

    // Drops the aura of one creature.
    private static void Unglow(Character creature)
    {
        // Walks backwards. Removes every entry for this creature.
        for (var i = Glowing.Count - 1; i >= 0; i--)
        {
            if (Glowing[i].Item1 != creature)
            {
                continue;
            }

            if (Glowing[i].Item2)
            {
                UnityEngine.Object.Destroy(Glowing[i].Item2);
            }

            Glowing.RemoveAt(i);
        }
    }

    private static void Pocket(Player me, Character creature, bool mount)
    {
        var nview = creature.m_nview;
        if (!nview || !nview.IsValid())
        {
            return;
        }

        // Only the owner may change the ZDO.
        nview.ClaimOwnership();
        var zdo = nview.GetZDO();

        // A ridden mount is stored without its rider.
        if (mount)
        {
            zdo.Set(ZDOVars.s_user, 0L);
        }

        var package = new ZPackage();
        // Serialized after clearing the user, so the stored data carries no rider.
        zdo.Serialize(package);

        // Petted reads 0 when the creature was never petted. Its mark is dropped either way.
        PettedAt.TryGetValue(zdo.m_uid, out var petted);
        PettedAt.Remove(zdo.m_uid);
        Held.Add(new Pocketed
        {
            Mount = mount,
            Prefab = zdo.GetPrefab(),
            Followed = Followed(zdo),
            Petted = petted,
            Name = CleanName(Localization.instance.Localize(creature.GetHoverName())),
            Data = package.GetArray(),
        });

        // Removes the aura before the creature's object is gone.
        Unglow(creature);

        PouchFlight.In(creature, me);

        Puff(creature.transform.position + Vector3.up * 0.8f, send: true);
        // The creature now exists only as the held record. The networked object is destroyed for
        // everyone.
        ZNetScene.instance.Destroy(creature.gameObject);
    }
}
