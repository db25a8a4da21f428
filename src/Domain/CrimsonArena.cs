/*
 * Handles a Crimson raid on each peer. It registers four routed RPCs from the server (kill count,
 * wave, ending and catch-up), and every handler drops calls that IncursionArena.FromServer
 * rejects. The owner of a dead hostile creature inside the weather sends the kill RPC. Waves and
 * endings clear creatures inside the radius and may strike lightning for a player nearby. The
 * catch-up step count stays in static fields until ClearSession, which the ending handler also
 * calls. Reward puts the configured item into an obliterator and drops whatever does not fit.
 */
using BepInEx.Configuration;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static class CrimsonArena
{
    /// <summary>
    /// Extra distance beyond the Crimson radius within which a player still sees a strike. For
    /// example, a radius of 30 gives 80 units.
    /// </summary>
    private const float StrikeSeenFrom = 50f;

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<int, Vector3>("TempestRite_CrimsonKills", RPC_Kills);
        rpc.Register<int, int, int, Vector3>("TempestRite_CrimsonEnded", RPC_Ended);
        rpc.Register<Vector3>("TempestRite_CrimsonWave", RPC_Wave);
        rpc.Register<string, int, Vector3>("TempestRite_CrimsonCatchUp", RPC_CatchUp);
    }

    // The catch-up the server last sent, kept for the raid it names.
    private static string _catchUpRaid;
    private static int _catchUpSteps;

    private static void RPC_CatchUp(long sender, string raid, int steps, Vector3 center)
    {
        if (!IncursionArena.FromServer(sender)) { return; }
        _catchUpRaid = raid;
        // A negative step count is clamped to zero.
        _catchUpSteps = Mathf.Max(0, steps);
    }

    /// <summary>
    /// Any raid other than the one last named reads zero, so an older catch-up never applies to a
    /// new raid.
    /// </summary>
    internal static int CatchUpSteps(string raid) => raid == _catchUpRaid ? _catchUpSteps : 0;

    internal static void ClearSession()
    {
        _catchUpRaid = null;
        _catchUpSteps = 0;
    }

    private static bool Active => WeatherState.IsActive(WeatherKind.Crimson);
    private static float Radius => PluginConfig.Radius(WeatherKind.Crimson);

    // Only the owner of the dead creature reports the kill, so each is counted once.
    internal static void CreatureDied(Character character)
    {
        // Nothing is reported while Crimson is inactive, for a creature that is not hostile, or
        // for one already cleared by the arena.
        if (!Active || !IncursionArena.Hostile(character) || IncursionArena.WasCleared(character)) { return; }
        var nview = character.m_nview;
        if (!nview || !nview.IsValid() || !nview.IsOwner()) { return; }
        var position = character.transform.position;
        // Deaths outside the weather's reach are not counted.
        if (!WeatherState.Reaches(WeatherKind.Crimson, position)) { return; }
        // Sends the creature's ZDO id with the place of death. With no routed RPC instance,
        // nothing is sent.
        ZRoutedRpc.instance?.InvokeRoutedRPC("TempestRite_CrimsonKill", nview.GetZDO().m_uid, position);
    }

    private static void RPC_Kills(long sender, int kills, Vector3 center)
    {
        // The count is shown only where the arena is here for this player.
        if (!IncursionArena.FromServer(sender) || !IncursionArena.Here(center, WeatherKind.Crimson)) { return; }
        Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, string.Format(Constants.Messages.CrimsonKillCount, kills));
    }

    // Each wave clears everything inside; the strike is drawn only for a player near
    // enough to see it.
    private static void RPC_Wave(long sender, Vector3 center)
    {
        if (!IncursionArena.FromServer(sender)) { return; }
        IncursionArena.ClearInside(center, Radius, Constants.Messages.CrimsonName);
        if (Near(center)) { BlessingLightning.Strike(center); }
    }

    private static bool Near(Vector3 center) => Player.m_localPlayer
                                                && Utils.DistanceXZ(Player.m_localPlayer.transform.position, center)
                                                <= Radius + StrikeSeenFrom;

    // Every ending, a survival included, is reported as a warning.
    private static void RPC_Ended(long sender, int ending, int kills, int reward, Vector3 center)
    {
        if (!IncursionArena.FromServer(sender)) { return; }
        // Ending the raid drops the catch-up, so a later raid starts from zero steps.
        ClearSession();
        IncursionArena.ClearInside(center, Radius, Constants.Messages.CrimsonName);
        // A survival that earned a reward is marked by a strike for players nearby.
        if (ending == (int)CrimsonRaids.Ending.Survived && reward > 0 && Near(center)) { BlessingLightning.Strike(center); }

        // A player who was neither inside nor is here gets only the short distant notice, told
        // whether the raid was survived.
        if (!IncursionArena.WasInside(center) && !IncursionArena.Here(center, WeatherKind.Crimson))
        {
            IncursionArena.TellFar(WeatherKind.Crimson, ending == (int)CrimsonRaids.Ending.Survived);
            return;
        }

        // Any ending value not listed falls to the generic failed message.
        var message = (CrimsonRaids.Ending)ending switch
        {
            CrimsonRaids.Ending.Survived => reward > 0
                ? Constants.Messages.CrimsonSurvived
                : Constants.Messages.CrimsonSurvivedNoReward,
            CrimsonRaids.Ending.Obliterator => Constants.Messages.CrimsonFailedObliterator,
            CrimsonRaids.Ending.Fallen => Constants.Messages.CrimsonFailedFallen,
            _ => Constants.Messages.CrimsonFailedEnded,
        };
        PlayerMessages.Warning(message);
    }

    internal static void Reward(Incinerator incinerator, long sender, int amount)
    {
        // Only the obliterator's owner acts, and an amount of zero or less does nothing.
        if (amount <= 0 || !incinerator || !incinerator.m_nview || !incinerator.m_nview.IsOwner()) { return; }
        // Only the server's word counts: a client may claim an ending it was never sent.
        if (ZRoutedRpc.instance == null
            || (sender != ZRoutedRpc.instance.GetServerPeerID() && sender != ZRoutedRpc.instance.m_id))
        {
            return;
        }

        var prefab = RewardPrefab();
        // A name that resolves to nothing, or to a prefab without ItemDrop, is logged with the
        // configured text and gives no reward.
        if (!prefab || !prefab.GetComponent<ItemDrop>())
        {
            Plugin.ModLogger.LogWarning(
                $"Crimson Rite: reward item \"{PluginConfig.CrimsonRewardItem.Value}\" is not an item the game knows.");
            return;
        }

        PutIn(incinerator, prefab, amount);
        Plugin.ModLogger.LogInfo($"Crimson Rite: put {amount} {prefab.name} in the obliterator.");
    }

    // Fills the obliterator a stack at a time; what does not fit is dropped above it.
    internal static void PutIn(Incinerator incinerator, GameObject prefab, int amount)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        var inventory = incinerator.m_container.GetInventory();
        // A stack size of at least one keeps both loops moving even when the item's max stack is
        // zero.
        var stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        var left = amount;
        while (left > 0)
        {
            var take = Mathf.Min(left, stack);
            // Example: amount 120 with stack 50 tries 50, 50 and then 20. If the second add fails,
            // 70 are left, and the loop below drops them as 50 and 20.
            if (!inventory.CanAddItem(prefab, take) || !inventory.AddItem(prefab, take))
            {
                break;
            }

            left -= take;
        }

        // Leftovers appear 1.5 units above the obliterator.
        var at = incinerator.transform.position + (Vector3.up * 1.5f);
        while (left > 0)
        {
            var take = Mathf.Min(left, stack);
            ItemDrop.DropItem(drop.m_itemData, take, at, Quaternion.identity);
            left -= take;
        }
    }

    /// <summary>
    /// Surrounding whitespace in the setting is trimmed. Without ObjectDB this returns null, which
    /// Reward reports as an unknown item.
    /// </summary>
    private static GameObject RewardPrefab() =>
        ObjectDB.instance
            ? ObjectDB.instance.GetItemPrefab(PluginConfig.CrimsonRewardItem.Value.Trim())
            : null;
}
