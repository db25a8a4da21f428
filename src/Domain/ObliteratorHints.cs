using System;
using System.Collections.Generic;
using System.Text;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using static LanleRel.TempestRite.Domain.ObliteratorKeys;
using static LanleRel.TempestRite.Domain.WeatherKinds;
using static LanleRel.TempestRite.Domain.WeatherState;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The hint lines shown on the obliterator's pieces - the incinerator and its
/// hatch - and on the items inside the hatch.
/// </summary>
internal static class ObliteratorHints
{
    private static readonly StringBuilder Text = new();
    private static readonly List<UnmakingReturns.Return> Returns = new();

    /// <summary>The incinerator's hint: what its contents would decide, then every rite active here.</summary>
    internal static string Lever(Incinerator incinerator)
    {
        return LeverRites(incinerator) + Active(incinerator.transform.position);
    }

    private static string LeverRites(Incinerator incinerator)
    {
        // Text is shared between calls, so it is cleared first. These hints are only built one at
        // a time.
        Text.Clear();

        var lit = ObliteratorSwitch.IsOn(incinerator);
        foreach (var piece in ObliteratorKeys.PickAll(incinerator.m_container.GetInventory()))
        {
            if (!ObliteratorKeys.IsKnown(piece.Kind))
            {
                continue;
            }

            Text.Append('\n').AppendFormat("{0}{1}", piece.Kind.Colored(), Explain(piece.Kind));
        }

        // Text is only empty when no known kind was picked, and in that case nothing is shown, not
        // even the switch or permission notes.
        if (Text.Length == 0)
        {
            return string.Empty;
        }

        if (!lit)
        {
            return "\n" + Messages.LeverSwitchedOff;
        }

        return WeatherSync.LocalPlayerMayChange() ? Text.ToString() : "\n" + Messages.LeverNotAllowed;
    }

    /// <summary>The hatch's hint: which item brings which rite, then every rite active here.</summary>
    internal static string Hatch(Container hatch)
    {
        return HatchItems(hatch) + Active(hatch.transform.position);
    }

    private static string HatchItems(Container hatch)
    {
        Text.Clear();

        // Nothing when the switch is off.
        if (!ObliteratorSwitch.IsOn(hatch))
        {
            return string.Empty;
        }

        // Only the known kinds are listed.
        foreach (var kind in Known())
        {
            // The title goes in only before the first listed kind, so a hatch with no known kinds
            // shows nothing at all.
            if (Text.Length == 0)
            {
                Text.Append('\n').Append(Messages.HatchTitle);
            }

            var colored = kind.Colored();
            Text.Append('\n').AppendFormat("  <color=orange>{0}</color>: {1}{2}", ObliteratorKeys.ItemLabel(kind),
                colored, Explain(kind));
        }

        if (Text.Length > 0 && !WeatherSync.LocalPlayerMayChange())
        {
            Text.Append('\n').Append(Messages.LeverNotAllowed);
        }

        return Text.ToString();
    }

    /// <summary>Every located, active rite within two metres of <paramref name="at"/>.</summary>
    internal static void ActiveAt(Vector3 at, List<WeatherKind> found)
    {
        found.Clear();
        foreach (var kind in All)
        {
            // A rite counts only once it has a position and is active, and only within 2 metres on
            // the ground plane.
            if (Located(kind) && IsActive(kind) && Utils.DistanceXZ(Position(kind), at) < 2f)
            {
                found.Add(kind);
            }
        }
    }

    /// <summary>Reused between calls of <see cref="ActiveLines"/>.</summary>
    private static readonly List<WeatherKind> ActiveKinds = new List<WeatherKind>();

    internal static string Active(Vector3 at)
    {
        var lines = ActiveLines(at);
        return lines.Length == 0 ? string.Empty : "\n" + Messages.ActiveTitle + "\n" + lines;
    }

    /// <summary>Every rite active at <paramref name="at"/>, one per line, with how long it has left.</summary>
    internal static string ActiveLines(Vector3 at)
    {
        ActiveAt(at, ActiveKinds);

        // A new builder is used here, not Text, because Lever and Hatch join this result onto
        // Text's result while it is still being used.
        var lines = new StringBuilder();
        foreach (var kind in ActiveKinds)
        {
            var left = TimeText.Duration(Remaining(kind));
            // An untimed rite shows no time left. A timed rite shows either its time left or that
            // it is paused at this spot.
            var whence = Untimed(kind)
                ? Messages.ActiveUntimed
                : string.Format(Suspended(kind, at) ? Messages.ActivePaused : Messages.ActiveLeft, left);

            if (lines.Length > 0)
            {
                lines.Append('\n');
            }

            lines.AppendFormat("  {0}: {1}", kind.Colored(), whence);
        }

        return lines.ToString();
    }

    /// <summary>The tooltip line for an item in the hatch.</summary>
    internal static string Tooltip(Inventory inventory, ItemDrop.ItemData item,
        IReadOnlyList<ObliteratorKeys.Picked> picked)
    {
        var kind = ObliteratorKeys.KindOf(item);
        if (kind == WeatherKind.None)
        {
            return Unmade(item, picked);
        }

        if (!ObliteratorKeys.IsKnown(kind))
        {
            return string.Empty; // Off.
        }

        if (ObliteratorKeys.Contains(picked, kind))
        {
            return string.Format(Messages.TooltipDecides, kind.Colored(), Explain(kind));
        }

        var needed = ObliteratorKeys.Amount(kind);
        var held = ObliteratorKeys.Count(inventory, kind);
        // A kind that is known and not picked, with too few items held, is reported as needing
        // more before any outranking rite is checked.
        if (held < needed)
        {
            if (!Explaining)
            {
                return string.Format(Messages.TooltipNeedsMoreShort, needed);
            }

            return string.Format(Messages.TooltipNeedsMore, needed, kind.Colored(), held);
        }

        // The kind has enough items but was not picked, so another picked rite must have outranked
        // it.
        var outranker = ObliteratorKeys.ClashingWith(picked, kind);
        // Without a known outranker, the short line is shown.
        if (!Explaining || outranker == WeatherKind.None)
        {
            return Messages.TooltipOverruledShort;
        }

        return string.Format(Messages.TooltipOverruled, outranker.Colored());
    }

    /// <summary>The item's tooltip line while Unmaking holds the hatch - <see cref="string.Empty"/> for a thing Unmaking will not undo.</summary>
    private static string Unmade(ItemDrop.ItemData item, IReadOnlyList<ObliteratorKeys.Picked> picked)
    {
        if (!ObliteratorKeys.Contains(picked, WeatherKind.Unmaking) ||
            !ObliteratorKeys.IsKnown(WeatherKind.Unmaking))
        {
            return string.Empty;
        }

        // Items Unmaking does not undo get no line, and items it does undo with nothing coming
        // back get their own message.
        if (!UnmakingReturns.Returns(item, Returns))
        {
            return string.Empty;
        }

        var format = Returns.Count > 0 ? Messages.TooltipUnmade : Messages.TooltipUnmadeNothing;
        return string.Format(format, WeatherKind.Unmaking.Colored());
    }

    /// <summary>Whether to say in words what a rite does.</summary>
    internal static bool Explaining => PluginConfig.ShowExplanations.IsOn();

    /// <summary>What a rite does in plain words - <see cref="string.Empty"/> while explanations are off.</summary>
    internal static string Explain(WeatherKind kind)
    {
        return Explaining ? string.Format(" <color=#c9c9c9>({0})</color>", kind.Plain()) : string.Empty;
    }
}
