/*
 * Wraps the incinerator's burn coroutine so the rite work happens around one advance of it. At the
 * original routine's second MoveNext, items of kinds from ObliteratorPull.KeptKinds are lifted
 * out, the pull is reported, the no-coal decision is made and Unmaking items are swapped for their
 * tallied returns. The burn then advances with or without its conversions, and afterwards the
 * returns and the kept items go back into the container or are dropped beside it. Each helper
 * checks its own PatchGuard feature and hands any exception to PatchGuard.Fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches;

[HarmonyPatch(typeof(Incinerator), nameof(Incinerator.Incinerate))]
internal static class UnmakingPatch
{
    private const string Feature = "Unmaking Rite";
    private const string ReportFeature = "Rites decided as it burns";
    private const string NoCoalFeature = "No coal from rites";
    private const string KeepFeature = "Refused rites keep their items";

    /// <summary>
    /// Harmony hands over the coroutine Incinerate built; replacing __result makes the game run
    /// Wrap instead, which drives the original one step at a time.
    /// </summary>
    private static void Postfix(Incinerator __instance, long uid, ref IEnumerator __result)
    {
        __result = Wrap(__result, __instance, uid);
    }

    private static IEnumerator Wrap(IEnumerator burn, Incinerator incinerator, long puller)
    {
        // step counts advances of the original routine: step 0 is its first MoveNext, step 1 its
        // second, where all rite work is done; later steps pass straight through.
        for (int step = 0;; step++)
        {
            // Kept items leave the inventory before the rite check and Take scan it, and they
            // return only after the burn step, so that step cannot consume them.
            List<ItemDrop.ItemData> kept = step == 1 ? Keep(incinerator) : null;
            if (step == 1) Report(incinerator, puller);
            bool rite = step == 1 && PerformsRite(incinerator);
            Dictionary<GameObject, int> back = step == 1 ? Take(incinerator) : null;
            bool more = NoCoalBurn(burn, incinerator, rite);
            // Returns go back before kept items, so both compete for the same free slots; whatever
            // no longer fits is dropped outside.
            if (back != null) Give(incinerator, back);
            if (kept != null) PutBack(incinerator, kept);
            if (!more) yield break;
            // Forwarding Current keeps the original routine's yield values, so the game schedules
            // the wrapped routine the same way.
            yield return burn.Current;
        }
    }

    /// <summary>
    /// True only on the owning peer with the switch on and at least one picked key whose kind is
    /// enabled in the config; that makes the burn produce no coal.
    /// </summary>
    private static bool PerformsRite(Incinerator incinerator)
    {
        if (PatchGuard.IsDisabled(NoCoalFeature)) return false;
        try
        {
            if (!incinerator.m_nview.IsValid() || !incinerator.m_nview.IsOwner()) return false;
            if (!ObliteratorSwitch.IsOn(incinerator)) return false;
            foreach (ObliteratorKeys.Picked picked in
                     ObliteratorKeys.PickAll(incinerator.m_container.GetInventory()))
                if (PluginConfig.IsEnabled(picked.Kind)) return true;
            return false;
        }
        catch (Exception e)
        {
            PatchGuard.Fail(NoCoalFeature, e);
            return false;
        }
    }

    private static void Report(Incinerator incinerator, long puller)
    {
        if (PatchGuard.IsDisabled(ReportFeature)) return;
        try
        {
            ObliteratorPull.Report(incinerator, puller);
        }
        catch (Exception e)
        {
            PatchGuard.Fail(ReportFeature, e);
        }
    }

    /// <summary>
    /// Returns null when nothing is held back, which makes Wrap skip PutBack.
    /// </summary>
    private static List<ItemDrop.ItemData> Keep(Incinerator incinerator)
    {
        if (PatchGuard.IsDisabled(KeepFeature)) return null;
        try
        {
            if (!incinerator.m_nview.IsValid() || !incinerator.m_nview.IsOwner()) return null;
            // A container someone has open is left untouched, here and in Take.
            if (incinerator.m_container.IsInUse()) return null;
            if (!ObliteratorSwitch.IsOn(incinerator)) return null;
            HashSet<WeatherKind> kept = ObliteratorPull.KeptKinds(incinerator);
            if (kept.Count == 0) return null;

            Inventory inventory = incinerator.m_container.GetInventory();
            List<ItemDrop.ItemData> set = new();
            // Iterates a copy because RemoveItem changes the list being enumerated.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                if (kept.Contains(ObliteratorKeys.KindOf(item)))
                {
                    inventory.RemoveItem(item);
                    set.Add(item);
                }

            return set;
        }
        catch (Exception e)
        {
            PatchGuard.Fail(KeepFeature, e);
            return null;
        }
    }

    private static void PutBack(Incinerator incinerator, List<ItemDrop.ItemData> kept)
    {
        try
        {
            Inventory inventory = incinerator.m_container.GetInventory();
            // Items that no longer fit are dropped 1.5 units in front of the incinerator and one
            // unit up.
            Vector3 dropAt = incinerator.transform.position + incinerator.transform.forward * 1.5f + Vector3.up;
            foreach (ItemDrop.ItemData item in kept)
                if (!inventory.AddItem(item))
                    ItemDrop.DropItem(item, item.m_stack, dropAt, Quaternion.identity);
        }
        catch (Exception e)
        {
            PatchGuard.Fail(KeepFeature, e);
        }
    }

    //With no coal the burn yields nothing: the conversions are emptied for its duration
    private static bool NoCoalBurn(IEnumerator burn, Incinerator incinerator, bool noCoal)
    {
        if (!noCoal) return burn.MoveNext();
        // The originals are held locally and restored in finally, so an exception inside the burn
        // still leaves the incinerator with its conversions and default result.
        List<Incinerator.IncineratorConversion> conversions = incinerator.m_conversions;
        ItemDrop fallback = incinerator.m_defaultResult;
        incinerator.m_conversions = new List<Incinerator.IncineratorConversion>();
        incinerator.m_defaultResult = null;
        try
        {
            return burn.MoveNext();
        }
        finally
        {
            incinerator.m_conversions = conversions;
            incinerator.m_defaultResult = fallback;
        }
    }

    /// <summary>
    /// Scratch list reused for every item; UnmakingReturns.Returns writes an item's returns into it
    /// and Take sums them.
    /// </summary>
    private static readonly List<UnmakingReturns.Return> Returns = new();

    private static Dictionary<GameObject, int> Take(Incinerator incinerator)
    {
        if (PatchGuard.IsDisabled(Feature)) return null;
        try
        {
            if (!incinerator.m_nview.IsValid() || !incinerator.m_nview.IsOwner()) return null;
            if (incinerator.m_container.IsInUse()) return null;
            if (!ObliteratorSwitch.IsOn(incinerator)) return null;

            Inventory inventory = incinerator.m_container.GetInventory();
            // Acts only when the Unmaking kind is enabled and one of the picked keys in the
            // inventory is of that kind.
            if (!PluginConfig.IsEnabled(WeatherKind.Unmaking) ||
                !ObliteratorKeys.Contains(ObliteratorKeys.PickAll(inventory), WeatherKind.Unmaking)) return null;

            Dictionary<GameObject, int> back = new();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (!UnmakingReturns.Returns(item, Returns)) continue;
                foreach (UnmakingReturns.Return taken in Returns)
                {
                    GameObject part = taken.Item.gameObject;
                    // Returns are summed per prefab: two items each returning 3 of the same part
                    // leave back[part] at 6.
                    back[part] = back.TryGetValue(part, out int owed) ? owed + taken.Amount : taken.Amount;
                }

                // Only items that have returns are removed, so the burn never sees them;
                // everything else burns as usual.
                inventory.RemoveItem(item);
            }

            return back;
        }
        catch (Exception e)
        {
            PatchGuard.Fail(Feature, e);
            return null;
        }
    }

    private static void Give(Incinerator incinerator, Dictionary<GameObject, int> back)
    {
        try
        {
            Inventory inventory = incinerator.m_container.GetInventory();
            Vector3 dropAt = incinerator.transform.position + incinerator.transform.forward * 1.5f + Vector3.up;
            foreach (KeyValuePair<GameObject, int> entry in back)
            {
                // Amounts are handed out in stacks no larger than the prefab's max stack size, at
                // least 1 so a zero size cannot loop forever: 120 owed with a limit of 50 gives
                // 50, 50 and 20.
                int limit = Mathf.Max(1, entry.Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                int remaining = entry.Value;
                while (remaining > 0)
                {
                    int give = Mathf.Min(remaining, limit);
                    remaining -= give;
                    // A stack that cannot be added is spawned as a loose item within 0.4 units of
                    // the drop point.
                    if (!inventory.CanAddItem(entry.Key, give) || !inventory.AddItem(entry.Key, give))
                        UnityEngine.Object.Instantiate(entry.Key, dropAt + UnityEngine.Random.insideUnitSphere * 0.4f,
                            Quaternion.identity).GetComponent<ItemDrop>().SetStack(give);
                }
            }
        }
        catch (Exception e)
        {
            PatchGuard.Fail(Feature, e);
        }
    }
}
