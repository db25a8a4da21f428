using System;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using static LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain;

/// The Abyssal Draw's gift — items beyond the normal pickup reach, up to the configured draw range, are pulled
/// in toward the player.
///
/// Every client does its own pulling, so a holder yields an item to any other player who is closer to it and
/// could take it: within their own reach (the draw range when they hold the gift too) and not full.
internal static class ItemDraw
{
    private const String Feature = "Abyssal Draw Rite";

    /// <summary>
    /// One fixed buffer shared across frames; any colliders past 256 in one query are skipped.
    /// </summary>
    private static readonly Collider[] Colliders = new Collider[256];

    /// <summary>
    /// Pull speed in metres a second, independent of frame rate.
    /// </summary>
    private const Single Speed = 15f;

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
            return;

        Player? player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting()
            || !Player.m_enableAutoPickup || !Blessings.IsActive(WeatherKind.AbyssalDraw))
            return;

        try
        {
            Draw(player);
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    private static void Draw(Player player)
    {
        Single   draw  = PluginConfig.DrawRange.Value;
        Single   pull  = player.m_autoPickupRange;

        // A draw range no larger than the normal pickup reach adds nothing.
        if (draw <= pull)
            return;

        // Distances are measured from one metre above the feet, as in `ForSomeoneCloser`.
        Vector3  me    = player.transform.position + Vector3.up;
        Int32    count = Physics.OverlapSphereNonAlloc(me, draw, Colliders, player.m_autoPickupMask);
        Inventory inventory = player.GetInventory();

        for (Int32 i = 0; i < count; i++)
        {
            Rigidbody? body = Colliders[i].attachedRigidbody;
            if (!body || body.GetComponent<ItemDrop>() is not { } item)
                continue;

            // The kinds a player would pick up as they pass, minus pieces and unique keys they already have.
            if (!item.m_autoPickup || item.IsPiece() || player.HaveUniqueKey(item.m_itemData.m_shared.m_name))
                continue;

            ZNetView network = item.GetComponent<ZNetView>();
            if (!network || !network.IsValid())
                continue;

            Single distance = Vector3.Distance(item.transform.position, me);

            // The normal reach already takes what is inside it; past the draw range is out of reach; and
            // another player closer to it gets it.
            if (distance <= pull || distance > draw || ForSomeoneCloser(player, item.transform.position, distance))
                continue;

            // Only the owner moves it — ask for it first.
            if (!item.CanPickup())
            {
                item.RequestOwn();
                continue;
            }

            // Items stuck in tar are left alone.
            if (item.InTar())
                continue;

            // Its data is loaded before the inventory and weight checks.
            item.Load();

            // Nowhere for it to go, or too heavy to carry: it stays where it is.
            if (!inventory.CanAddItem(item.m_itemData)
                || item.m_itemData.GetWeight() + inventory.GetTotalWeight() > player.GetMaxCarryWeight())
                continue;

            // Steps it toward the player by at most `Speed` per second; a step at close range may
            // overshoot but the normal pickup takes it there.
            item.transform.position += (me - item.transform.position).normalized * (Speed * Time.deltaTime);
        }
    }

    /// Whether another live player is closer to the item and could take it — within their reach (the draw
    /// range while they hold the gift, their own pickup range otherwise) and with room in their inventory.
    private static Boolean ForSomeoneCloser(Player me, Vector3 position, Single distance)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player || player == me || player.IsDead())
                continue;

            Single theirs = Vector3.Distance(position, player.transform.position + Vector3.up);
            // Equal distance counts as not closer, so a tie leaves the item with this player.
            if (theirs >= distance)
                continue;

            Single reach = Blessings.Has(player, WeatherKind.AbyssalDraw)
                         ? PluginConfig.DrawRange.Value
                         : player.m_autoPickupRange;

            if (theirs > reach)
                continue;

            if (!Blessings.IsFull(player))
                return true;
        }

        return false;
    }
}
