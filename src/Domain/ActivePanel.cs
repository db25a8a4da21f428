/*
 * Shows an overlay window over the inventory that lists the rites in effect near one container and
 * keeps it live. Toggle calls Open or Close. Open builds the overlay the first time it is needed,
 * hides the marked game parts, and takes the kinds from ObliteratorHints into the shared Active
 * list. It then builds one row per kind and fills in their text. On each Update the window closes
 * itself when any of these holds: the container changes, the overlay is covered, or no kind is
 * left. Otherwise it lays the window out again, rebuilds the rows only when the kinds differ, and
 * rewrites the text. ClearSession destroys the overlay, so the next Open creates it again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LanleRel.ChestKit.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ColorUtility = UnityEngine.ColorUtility;
using PanelOverlay = LanleRel.ChestKit.Ui.PanelOverlay;
using Constants = LanleRel.TempestRite.Settings.Constants;

namespace LanleRel.TempestRite.Domain;

// The carrier's own window. Opening it lists one row per rite in effect,
// with its own icon, its time left, and who called it. The overlay is plain
// rows laid out by a vertical layout group.
internal static class ActivePanel
{
    /// <summary>
    /// Vertical space left between the bottom of the header and the top of the scrolling content
    /// (see Layout).
    /// </summary>
    private const float ContentGap = 10f;
    private const float RowHeight = 58f;
    private const float RowGap = 6f;
    private const float IconSize = 52f;
    private const float TextGap = 12f;

    /// <summary>
    /// Only the RGB part reaches the row text: Refresh turns it into a hex colour tag, so alpha is
    /// dropped.
    /// </summary>
    private static readonly Color DetailColor = new(0.85f, 0.82f, 0.75f, 1f);
    private static readonly PanelOverlay.HiddenVanilla Hidden = new("TempestRiteActive");
    /// <summary>
    /// Kept parallel to Active, index for index; SameRites relies on that order.
    /// </summary>
    private static readonly List<Row> Rows = new();
    private static readonly List<WeatherKind> Active = new();

    private static RectTransform _overlay;
    private static RectTransform _content;
    private static RectTransform _list;
    private static TextMeshProUGUI _title;
    private static UiParts.TextButton _close;
    /// <summary>
    /// The container the window was opened for. Update closes the window when it is called with any
    /// other one.
    /// </summary>
    private static Container _container;
    private static bool _open;

    internal static bool IsOpen => _open;

    internal static void Toggle(InventoryGui gui, Container container)
    {
        if (_open) Close();
        else Open(gui, container);
    }

    // Called from InventoryGui.Update; keeps the rows live.
    internal static void Update(InventoryGui gui, Container container)
    {
        if (!_open) return;

        // Closed elsewhere, switched to another chest, or already hidden --
        // and a dialog or the menu can open over the inventory without the
        // game hiding it. Never draw over somebody else's window.
        if (!container || container != _container || !_overlay
            || PanelOverlay.IsCovered(_overlay))
        {
            Close();
            return;
        }

        // The shared Active list is passed in and its count is read straight after, so the call
        // decides which kinds are listed here.
        ObliteratorHints.ActiveAt(container.transform.position, Active);
        if (Active.Count == 0)
        {
            Close();
            return;
        }

        Layout(gui);

        // The rites in effect changed while the window was open: rebuild the
        // rows instead of only refreshing them.
        if (!SameRites()) BuildRows(gui);
        Refresh(container.transform.position);
    }

    /// <summary>
    /// Compares in order, so the same kinds in a different order count as a change and cause a full
    /// rebuild.
    /// </summary>
    private static bool SameRites()
    {
        if (Rows.Count != Active.Count) return false;
        for (var i = 0; i < Rows.Count; i++)
            if (Rows[i].Kind != Active[i]) return false;
        return true;
    }

    private static void Open(InventoryGui gui, Container container)
    {
        // Without a container shown in the inventory the window does not open at all.
        if (!gui.m_container) return;

        if (!_overlay) Create(gui);
        // Checked again in case Create left no overlay.
        if (!_overlay) return;

        _container = container;
        _open = true;
        // Paired with Hidden.Restore in Close, so whatever is hidden here comes back however the
        // window closes.
        Hidden.Hide(gui);
        PanelOverlay.BringToFront(_overlay);
        _overlay.gameObject.SetActive(true);
        Layout(gui);
        ObliteratorHints.ActiveAt(container.transform.position, Active);
        BuildRows(gui);
        Refresh(container.transform.position);
    }

    private static void Close()
    {
        _open = false;
        _container = null;
        Hidden.Restore();
        // The overlay may already be destroyed by ClearSession, hence the check.
        if (_overlay) _overlay.gameObject.SetActive(false);
    }

    // The title sits in the header beside the close button, the rows below it.
    // Runs every tick: follows the resolution and rebuilds nothing.
    private static void Layout(InventoryGui gui)
    {
        var size = _overlay.rect;
        var header = PanelOverlay.Header(gui, _overlay);
        var closeWidth = PanelOverlay.PlaceClose(_close, header, size);
        // For example, with closeWidth 300 and header.Left 20 the title is 272 wide and centred at
        // x = 20 + 136 = 156. It never gets narrower than 40.
        var titleWidth = Mathf.Max(40f, closeWidth - 8f - header.Left);
        var x = header.Left + titleWidth / 2f;
        PanelOverlay.Put(_title.rectTransform, new Vector2(x, header.CenterY),
            new Vector2(titleWidth, header.Height), size);

        var stretch = new Vector2(header.Margin, header.Margin);
        // The top offset is the distance from the overlay's top to the header's bottom, plus
        // ContentGap. For example, with yMax 200, Top 180 and Height 40: 200 − 140 + 10 = 70, so
        // offsetMax.y is −70. Offsets are written only when they differ.
        var right = new Vector2(-header.Margin, -(size.yMax - (header.Top - header.Height) + ContentGap));
        if (_content.offsetMin != stretch) _content.offsetMin = stretch;
        if (_content.offsetMax != right) _content.offsetMax = right;
    }

    private static void Create(InventoryGui gui)
    {
        // Read before the overlay exists, with null for the second argument.
        var sensitivity = PanelOverlay.ScrollSensitivity(gui, null);
        _overlay = PanelOverlay.Create(gui, "TempestRiteActive");
        _title = UiParts.CreateText(gui, _overlay, "Title", 22, Color.white, TextAlignmentOptions.Left);
        _title.text = Constants.Messages.ActiveTooltip;
        var t = _title.rectTransform;
        t.pivot = new Vector2(0.5f, 0.5f);
        t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);

        _close = PanelOverlay.CreateCloseButton(gui, _overlay, Close, Constants.Messages.CloseTooltip);

        _content = UiParts.Child(_overlay, "Content", 0f);
        _list = PanelOverlay.ScrollContent(gui, _content, sensitivity);
        var stack = _list.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.spacing = RowGap;
        stack.childAlignment = TextAnchor.UpperLeft;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        // Rows are stretched to the list's width but not its height, so each keeps the fixed
        // height set by its LayoutElement.
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
    }

    private static void BuildRows(InventoryGui gui)
    {
        foreach (var row in Rows)
            if (row.Text) UnityEngine.Object.Destroy(row.Text.transform.parent.gameObject);
        Rows.Clear();
        // With no list, Rows stays empty and Refresh does nothing.
        if (!_list) return;

        foreach (var kind in Active) Rows.Add(MakeRow(gui, kind));
    }

    private static Row MakeRow(InventoryGui gui, WeatherKind kind)
    {
        var row = new GameObject($"Active_{kind}", typeof(RectTransform), typeof(LayoutElement));
        row.transform.SetParent(_list, false);
        var size = row.GetComponent<LayoutElement>();
        // Min and preferred height are both RowHeight, so the layout group gives every row 58
        // units.
        size.minHeight = RowHeight;
        size.preferredHeight = RowHeight;

        var iconObject = new GameObject("RiteIcon", typeof(RectTransform));
        iconObject.transform.SetParent(row.transform, false);
        var iconRect = (RectTransform)iconObject.transform;
        // The icon is pinned to the row's left middle. The text starts IconSize + TextGap = 64
        // units in, so the two never overlap.
        iconRect.pivot = new Vector2(0f, 0.5f);
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
        iconRect.anchoredPosition = Vector2.zero;
        iconRect.sizeDelta = new Vector2(IconSize, IconSize);
        var image = iconObject.AddComponent<Image>();
        image.sprite = WeatherIcons.For(kind);
        image.preserveAspect = true;
        image.raycastTarget = false;

        var text = UiParts.CreateText(gui, row.transform, "Text", 20, Color.white, TextAlignmentOptions.Left);
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        var trect = text.rectTransform;
        trect.anchorMin = new Vector2(0f, 0f);
        trect.anchorMax = new Vector2(1f, 1f);
        trect.offsetMin = new Vector2(IconSize + TextGap, 0f);
        trect.offsetMax = Vector2.zero;

        return new Row(kind, text);
    }

    private static void Refresh(Vector3 at)
    {
        foreach (var row in Rows)
        {
            // Untimed kinds show a fixed message. Timed kinds show the time left, in the paused
            // wording when the rite is suspended at this position.
            var left = TimeText.Duration(WeatherState.Remaining(row.Kind));
            var when = WeatherKinds.Untimed(row.Kind)
                ? Constants.Messages.ActiveUntimed
                : string.Format(WeatherState.Suspended(row.Kind, at)
                    ? Constants.Messages.ActivePaused
                    : Constants.Messages.ActiveLeft, left);

            var caller = WeatherState.CalledBy(row.Kind);
            var who = string.IsNullOrEmpty(caller) ? Constants.Messages.SomeoneName : caller;
            var plain = WeatherKinds.Plain(row.Kind);
            // Only the first character is upper-cased, so "mist" becomes "Mist". An empty name
            // stays empty, which avoids indexing past the end.
            var pathName = plain.Length > 0
                ? char.ToUpperInvariant(plain[0]) + plain.Substring(1) : plain;
            var detail = string.Format(Constants.Messages.ActiveDetail, pathName, who);

            // The name in its own colour; the rest of the line calm and small.
            var line = WeatherKinds.Colored(row.Kind)
                + "  <size=75%>" + when + "</size>\n"
                + "<size=75%><color=#" + ColorUtility.ToHtmlStringRGB(DetailColor) + ">"
                + detail + "</color></size>";
            // Refresh runs every tick, so the text is assigned only when the built line differs.
            if (row.Text.text != line) row.Text.text = line;
        }
    }

    internal static void ClearSession()
    {
        // Close runs first so the hidden game parts are restored before the overlay is destroyed.
        // The nulled fields make the next Open call Create.
        Close();
        Rows.Clear();
        Active.Clear();
        if (_overlay) UnityEngine.Object.Destroy(_overlay.gameObject);
        _overlay = null;
        _content = null;
        _list = null;
        _title = null;
        _close = null;
    }

    /// <summary>
    /// Pairs a kind with the text component of its row. The row object itself is that text's
    /// parent.
    /// </summary>
    private sealed class Row
    {
        public Row(WeatherKind kind, TMP_Text text) { Kind = kind; Text = text; }
        internal WeatherKind Kind { get; }
        internal TMP_Text Text { get; }
    }
}
