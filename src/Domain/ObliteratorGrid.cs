using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Highlights the items in the obliterator's hatch grid and supplies their tooltip lines.
/// </summary>
/// <remarks>Each slot's highlight is a copy of the slot's <c>m_queued</c> image, placed as its sibling
/// so it shares its geometry.</remarks>
internal static class ObliteratorGrid
{
    private const string MarkName = "TempestRite_WeatherMark";

    /// <summary>How strongly the slots holding a deciding item are tinted.</summary>
    private const float KeyAlpha = 0.85f;

    /// <summary>What every slot holding a known item that does not decide anything takes instead.</summary>
    private static readonly Color OtherColor = new(0.6f, 0.6f, 0.6f, 0.38f);

    /// <summary>The frame <see cref="Picked"/> and <see cref="_allowed"/> were last worked out on.</summary>
    private static int _frame = -1;

    /// <summary>The items picked from the hatch on this frame.</summary>
    private static readonly List<ObliteratorKeys.Picked> Picked = new();

    /// <summary>Whether the local player may change the weather, as of this frame.</summary>
    private static bool _allowed;

    /// <summary>True when the grid showing is the obliterator's own hatch, with its switch on.</summary>
    private static bool IsObliteratorGrid(InventoryGrid grid, out Inventory inventory)
    {
        inventory = null;
        var gui = InventoryGui.instance;
        if (!gui || grid != gui.m_containerGrid || !gui.m_currentContainer)
        {
            return false;
        }

        Incinerator incinerator;
        if (!ObliteratorKeys.IsObliteratorHatch(gui.m_currentContainer, out incinerator) ||
            !ObliteratorSwitch.IsOn(gui.m_currentContainer))
        {
            return false;
        }

        inventory = gui.m_currentContainer.GetInventory();
        return inventory != null;
    }

    /// <summary>The inventory's picked items as they are right now - worked out once per frame.</summary>
    private static List<ObliteratorKeys.Picked> Current(Inventory inventory)
    {
        // Marks and tooltips ask many times in one frame, so the permission check and the item
        // pick run only once per frame.
        if (_frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            _allowed = WeatherSync.LocalPlayerMayChange();
            Picked.Clear();
            // Without permission the pick is left empty, so no slot is shown as deciding.
            if (_allowed)
            {
                Picked.AddRange(ObliteratorKeys.PickAll(inventory));
            }
        }

        return Picked;
    }

    /// <summary>Shows the marks on the hatch's slots, and hides them anywhere
    /// <paramref name="grid"/> is not it.</summary>
    internal static void UpdateMarks(InventoryGrid grid)
    {
        var gui = InventoryGui.instance;
        if (!gui || grid != gui.m_containerGrid)
        {
            return;
        }

        Inventory inventory = null;
        List<ObliteratorKeys.Picked> picked = null;
        var marked = PluginConfig.ShowItemHighlight.IsOn() && IsObliteratorGrid(grid, out inventory);
        if (marked)
        {
            picked = Current(inventory);
        }

        // _allowed comes from the per-frame work in Current, so it can only be trusted when
        // Current has run this frame, and marked is false when it has not.
        marked &= _allowed;
        var unmaking = marked && Unmaking(picked);
        foreach (var element in grid.m_elements)
        {
            Color? fill = null;
            if (marked)
            {
                var stack = inventory.GetItemAt(element.Position.x, element.Position.y);
                // A known kind takes precedence, and Unmaking's tint only goes on items that stand
                // for no kind at all.
                var quenched = stack != null ? ObliteratorKeys.KindOf(stack) : WeatherKind.None;
                if (quenched != WeatherKind.None && ObliteratorKeys.IsKnown(quenched))
                {
                    var cast = WeatherKinds.Color(quenched);
                    fill = ObliteratorKeys.Contains(picked, quenched)
                        ? new Color(cast.r, cast.g, cast.b, KeyAlpha)
                        : OtherColor;
                }
                else if (unmaking && stack != null && UnmakingReturns.Unmakes(stack))
                {
                    // Unmaking highlights any slot it will undo.
                    var cast = WeatherKinds.Color(WeatherKind.Unmaking);
                    fill = new Color(cast.r, cast.g, cast.b, KeyAlpha);
                }
            }

            var lit = fill.HasValue;
            // A mark is only created when it is about to be lit, so slots that are never lit never
            // get an overlay.
            var mark = Mark(element, lit);
            if (!mark)
            {
                continue;
            }

            // The enabled flag is only set when it changes, so an unchanged slot costs nothing
            // each frame.
            if (mark.enabled != lit)
            {
                mark.enabled = lit;
            }

            if (lit)
            {
                mark.color = fill.Value;
            }
        }
    }

    /// <summary>The tooltip line for an item in the hatch - <see cref="string.Empty"/> when there is nothing to say.</summary>
    internal static string TooltipLine(InventoryGrid grid, ItemDrop.ItemData item)
    {
        if (!PluginConfig.ShowItemHighlight.IsOn() ||
            !IsObliteratorGrid(grid, out var inventory))
        {
            return string.Empty;
        }

        var picked = Current(inventory);
        return _allowed ? ObliteratorHints.Tooltip(inventory, item, picked) : string.Empty;
    }

    /// <summary>The item Unmaking will undo in the hatch slot showing <paramref name="tooltip"/>, or <c>null</c>.</summary>
    internal static ItemDrop.ItemData UnmadeItem(UITooltip tooltip)
    {
        var gui = InventoryGui.instance;
        if (!tooltip || !gui || !PluginConfig.ShowItemHighlight.IsOn())
        {
            return null;
        }

        var grid = gui.m_containerGrid;
        if (!grid || !IsObliteratorGrid(grid, out var inventory))
        {
            return null;
        }

        var picked = Current(inventory);
        if (!_allowed)
        {
            return null;
        }

        if (!Unmaking(picked))
        {
            return null;
        }

        // The slot the tooltip belongs to.
        foreach (var element in grid.m_elements)
        {
            if (element.m_tooltip != tooltip)
            {
                continue;
            }

            var stack = inventory.GetItemAt(element.Position.x, element.Position.y);
            return stack != null && ObliteratorKeys.KindOf(stack) == WeatherKind.None &&
                UnmakingReturns.Unmakes(stack)
                    ? stack
                    : null;
        }

        return null;
    }

    /// <summary>Whether <paramref name="picked"/> holds Unmaking, and Unmaking is known.</summary>
    private static bool Unmaking(List<ObliteratorKeys.Picked> picked)
    {
        return ObliteratorKeys.Contains(picked, WeatherKind.Unmaking) && ObliteratorKeys.IsKnown(WeatherKind.Unmaking);
    }

    /// <summary>This slot's mark overlay - made the first time a mark is about to be shown on it.</summary>
    /// <remarks>A copy of the slot's <c>m_queued</c> image, placed right after it under the same parent,
    /// with the copy's children removed.</remarks>
    private static Image Mark(InventoryElement element, bool create)
    {
        var queued = element.m_queued;
        // An image that sits on the slot's own object cannot be copied as a sibling, so such a
        // slot gets no mark.
        if (!queued || queued.gameObject == element.gameObject)
        {
            return null;
        }

        var parent = queued.transform.parent;
        // The mark is found again by its name under the shared parent, so a slot only ever has
        // one.
        var existing = parent.Find(MarkName);
        if (existing)
        {
            return existing.GetComponent<Image>();
        }

        if (!create)
        {
            return null;
        }

        var mark = Object.Instantiate(queued.gameObject, parent, false);
        mark.name = MarkName;

        // A sibling placed immediately after the queued image.
        mark.transform.SetSiblingIndex(queued.transform.GetSiblingIndex() + 1);

        // Only the image itself is wanted, not whatever children the copy brought along.
        for (var index = mark.transform.childCount - 1; index >= 0; index--)
        {
            Object.Destroy(mark.transform.GetChild(index).gameObject);
        }

        var image = mark.GetComponent<Image>();
        image.raycastTarget = false; // The mark never stops the game's own clicks.
        mark.SetActive(true);
        return image;
    }
}
