/*
 * Keeps a list of Flight records that Dropped adds to and each Update drains. Update first retries
 * any pending re-equip. It then either releases every flight, when the feature is disabled, or
 * runs Fly. Fly steps each owned item toward the player and catches it when close. A caught weapon
 * for free hands goes into _toEquip, which EquipCaught uses until EquipWaitSeconds pass. An
 * exception while flying releases every item to ordinary physics.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The Tendril-Draw Rite draws thrown weapons home. A landed drop's colliders are
    /// disabled and its body frozen kinematic (<see cref="Dropped"/>), then every Update
    /// flies the owned ones toward the player's center at the configured speed and picks
    /// them up on arrival, equipping the item again if the hands were free.
    /// <see cref="SavesAmmo"/> gives bows and crossbows a configurable chance to save ammo.
    /// Only the local player's items return.
    /// </summary>
    internal static class TendrilReturn
    {
        /// <summary>
        /// Started holds Time.time at the drop; both the give-up limit and the instant-catch window
        /// read it.
        /// </summary>
        private sealed class Flight
        {
            public Flight(ItemDrop item, float started) { Item = item; Started = started; }
            internal ItemDrop Item { get; }
            internal float Started { get; }
        }

        private const string Feature = "Tendril-Draw Rite";

        // Within this distance in the flight's first moment, the catch happens at once.
        private const float AtOnce = 2.5f;

        // The distance at which a flying item is caught.
        private const float CatchDistance = 0.8f;
        /// <summary>
        /// Flights older than this go back to ordinary physics where they lie.
        /// </summary>
        private const float GiveUpSeconds = 20f;   // never chase an item forever
        private const float EquipWaitSeconds = 3f;

        /// <summary>
        /// Fly walks this backwards, so removing by index never skips an entry.
        /// </summary>
        private static readonly List<Flight> Flights = new List<Flight>();

        /// <summary>
        /// Whether a shot by the local player saves its ammo: bows and crossbows only, while
        /// the rite is active, at the configured chance.
        /// </summary>
        internal static bool SavesAmmo(Humanoid shooter, ItemDrop.ItemData weapon)
        {
            // Any missing piece, another shooter, or an inactive rite means no ammo is saved.
            if (!shooter || shooter != Player.m_localPlayer || weapon == null || !Blessings.IsActive(WeatherKind.TendrilDraw)) return false;

            // Clamped, so 1.5 acts as 1 and always saves, while 0 or below never saves.
            float chance = Mathf.Clamp01(PluginConfig.TendrilAmmoChance.Value);
            // At a chance of 0.25, about one bow or crossbow shot in four is saved.
            return chance > 0f && (weapon.m_shared.m_skillType == Skills.SkillType.Bows
                                   || weapon.m_shared.m_skillType == Skills.SkillType.Crossbows)
                   && UnityEngine.Random.value < chance;
        }

        /// <summary>
        /// Whether a weapon dropped by the local player returns while the rite is active.
        /// </summary>
        internal static bool Returns(Character thrower, ItemDrop.ItemData item) =>
            thrower && thrower == Player.m_localPlayer && item != null && item.IsWeapon() && Blessings.IsActive(WeatherKind.TendrilDraw);

        internal static void Dropped(ItemDrop item)
        {
            if (!item) return;

            Rigidbody body = item.GetComponent<Rigidbody>();
            if (body)
            {
                // Velocity is zeroed and the body made kinematic, so physics no longer moves what
                // Fly moves by transform.
                body.linearVelocity = Vector3.zero;
                body.isKinematic = true;
            }

            // Colliders are off while flying, so the item passes through terrain and objects on
            // its way home.
            SetColliders(item, false);
            Flights.Add(new Flight(item, Time.time));
        }

        /// <summary>Whether the mod is still flying this item home.</summary>
        internal static bool IsReturning(ItemDrop item)
        {
            if (!item) return false;
            // A linear scan, compared against the drop.
            foreach (Flight flight in Flights) if (flight.Item == item) return true;
            return false;
        }

        internal static void Update()
        {
            // Runs before the empty-list return, so a pending equip goes on after the last flight
            // ends.
            if (_toEquip != null) EquipCaught();
            if (Flights.Count == 0) return;

            if (PatchGuard.IsDisabled(Feature))
            {
                LetAllGo();
                return;
            }

            try { Fly(); }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
                // Any failure releases every flight, so no item is left frozen and without
                // colliders.
                LetAllGo();
            }
        }

        private static void Fly()
        {
            Player me = Player.m_localPlayer;
            // When true, every flight is released this frame.
            bool cannot = !me || me.IsDead() || me.IsTeleporting();
            // Speed is floored at 1 unit per second. At a speed of 10 and 60 frames per second,
            // each step is about 0.167.
            float step = Mathf.Max(1f, PluginConfig.TendrilReturnSpeed.Value) * Time.deltaTime;

            for (int i = Flights.Count - 1; i >= 0; i--)
            {
                Flight flight = Flights[i];
                ItemDrop item = flight.Item;
                // A destroyed item is dropped from the list without LetGo, since there is nothing
                // to restore.
                if (!item) { Flights.RemoveAt(i); continue; }

                ZNetView view = item.GetComponent<ZNetView>();
                // An item no longer owned here, with an invalid view, or past the give-up limit
                // goes back to physics.
                if (cannot || !view || !view.IsValid() || !view.IsOwner() || Time.time - flight.Started > GiveUpSeconds)
                {
                    Flights.RemoveAt(i);
                    LetGo(item);
                    continue;
                }

                // The target is read each frame, so the item follows a moving player.
                Vector3 target = me.GetCenterPoint();
                Vector3 toward = target - item.transform.position;
                float distance = toward.magnitude;
                // && binds tighter than ||: the item is caught within 0.8, or within 2.5 during
                // the first 0.1 seconds.
                bool catchNow = distance <= CatchDistance || distance <= AtOnce
                                && Time.time - flight.Started < 0.1f;
                if (!catchNow)
                {
                    // Catches when the step would reach the catch radius: at distance 1.0 with
                    // step 0.3, 0.3 >= 0.2 catches rather than overshooting.
                    if (step >= distance - CatchDistance) catchNow = true;
                    else item.transform.position += toward / distance * step;
                }

                if (catchNow)
                {
                    Flights.RemoveAt(i);
                    // Snapped onto the player's center before the pickup attempt.
                    item.transform.position = target;

                    // A refused pickup leaves the item at the player's feet as a plain drop;
                    // a caught item is equipped again if the hands were free.
                    ItemDrop.ItemData carried = item.m_itemData;
                    // Both values are read before Pickup, so they reflect the drop and the hands
                    // as they were when the item arrived.
                    bool handsFree = HandsFree(me);
                    if (!me.Pickup(item.gameObject, true))
                    {
                        // Checked again, since the drop may no longer exist after the pickup
                        // attempt.
                        if (item)
                        {
                            item.transform.position = me.transform.position + Vector3.up * 0.3f;
                            LetGo(item);
                        }
                    }
                    else if (handsFree && !me.IsItemEquiped(carried))
                    {
                        _toEquip = carried;
                        // The deadline is measured from the catch, EquipWaitSeconds later.
                        _toEquipUntil = Time.time + EquipWaitSeconds;
                    }
                }
            }
        }

        /// <summary>Both hands empty, visible or hidden, and no two-handed item on the left.</summary>
        private static bool HandsFree(Player player) =>
            player.m_rightItem == null && player.m_hiddenRightItem == null &&
            player.m_leftItem?.IsTwoHanded() != true && player.m_hiddenLeftItem?.IsTwoHanded() != true;

        // Equips the caught item once the player is free to: given up when the wait runs
        // out or the item is gone, equipped or the hands are taken; held back while
        // attacking or dodging.
        private static void EquipCaught()
        {
            Player me = Player.m_localPlayer;
            var wanted = _toEquip;
            // Any of these conditions drops the pending equip for good.
            if (!me || me.IsDead() || Time.time > _toEquipUntil || !me.GetInventory().ContainsItem(wanted) || me.IsItemEquiped(wanted)
                || !HandsFree(me))
            { _toEquip = null; return; }

            // While the player is attacking or dodging, the equip stays pending and is retried
            // next frame until the deadline.
            if (me.InAttack() || me.InDodge()) return;

            // Cleared before EquipItem, so an equip that throws is not retried every frame.
            _toEquip = null;
            try { me.EquipItem(wanted); }
            catch (Exception e) { PatchGuard.Fail(Feature, e); }
        }

        private static ItemDrop.ItemData _toEquip;

        private static float _toEquipUntil;
        private static void LetAllGo()
        {
            // Destroyed items are skipped, but the list is cleared either way.
            foreach (Flight flight in Flights)
                if (flight.Item) LetGo(flight.Item);
            Flights.Clear();
        }

        /// <summary>
        /// Settles the item back to a plain drop: colliders back on, body back to simulation.
        /// </summary>
        private static void LetGo(ItemDrop item)
        {
            SetColliders(item, true);

            Rigidbody body = item.GetComponent<Rigidbody>();
            // Back to simulation; the velocity was zeroed in Dropped.
            if (body) body.isKinematic = false;
        }

        /// <summary>Every non-trigger collider under the item (its root's children included) on/off.</summary>
        private static void SetColliders(ItemDrop item, bool on)
        {
            // Inactive children are included. Trigger colliders are never touched, here or in
            // Dropped.
            foreach (Collider c in item.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger) c.enabled = on;
        }
    }
}
