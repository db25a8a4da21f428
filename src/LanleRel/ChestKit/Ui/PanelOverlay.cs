/*
 * Builds a mod page inside Valheim's InventoryGui container panel, lays out its header and
 * scrolling list, and hides the vanilla container parts underneath it. Create adds an inactive,
 * stretched child whose name carries the page prefix, and IsCovered compares sibling indices among
 * active children with that prefix. Layout runs as Header, then PlaceClose, then PlaceTabs with
 * the left edge PlaceClose returns; each placement goes through Put. ScrollContent returns the
 * content column that rows are added to. HiddenVanilla keeps its hide records as marker children
 * on the hidden objects, so several mods can hide the same part and restore it independently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanleRel.ChestKit.Ui;

// PanelOverlay hosts a mod page's UI in a child of Valheim's container panel and lays out its header,
// tabs and scrolling content. The most recently brought-forward page sits in front of the others.
internal static class PanelOverlay
{
    /// <summary>
    /// Any sibling whose name starts with this counts as a page in IsCovered, whichever mod created
    /// it.
    /// </summary>
    public const string PageNamePrefix = "ChestKit_Page|";
    /// <summary>
    /// Marker names read prefix, owner, alpha, raycasts, interactable, so splitting on '|' gives
    /// five fields with the saved state in fields 2 to 4, for example
    /// "ChestKit_Hidden|mymod|1|1|1".
    /// </summary>
    public const string HiddenMarkerPrefix = "ChestKit_Hidden|";

    private const float FallbackMargin = 16f;
    private const float FallbackRowHeight = 40f;
    private const float FallbackButtonWidth = 150f;
    private const float FallbackScrollSensitivity = 40f;
    private const float FallbackScrollbarWidth = 10f;
    private const float ScrollbarSpacing = 4f;

    /// <summary>
    /// Header fills this buffer with GetWorldCorners and reads it back straight away; it is shared
    /// by every call.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// Values are in the overlay's local space and Top is the upper edge, so Top 200 with Height 40
    /// gives CenterY 180.
    /// </summary>
    public readonly struct HeaderRow(float left, float top, float height, float buttonWidth, float margin)
    {
        public float Left { get; } = left;
        public float Top { get; } = top;
        public float Height { get; } = height;
        public float ButtonWidth { get; } = buttonWidth;
        public float Margin { get; } = margin;
        public float CenterY => Top - (Height / 2);
    }

    public static RectTransform Create(InventoryGui gui, string modId)
    {
        var go = new GameObject(PageNamePrefix + modId, typeof(RectTransform));
        // Passing false keeps the local layout instead of preserving the world position.
        go.transform.SetParent(gui.m_container, false);
        var rect = (RectTransform)go.transform;
        UiParts.Stretch(rect, 0);
        // The page starts inactive, and IsCovered skips inactive siblings, so it covers nothing
        // until the caller activates it.
        go.SetActive(false);
        return rect;
    }

    /// <summary>
    /// The last sibling draws on top and has the highest index, which is what IsCovered compares.
    /// </summary>
    public static void BringToFront(RectTransform overlay) => overlay.SetAsLastSibling();

    /// <summary>
    /// Returns true when any active page sibling has a higher index; for example, an overlay at
    /// index 3 with an active page at index 5 is covered. Non-page siblings are ignored, and an
    /// overlay with no parent is never covered.
    /// </summary>
    public static bool IsCovered(RectTransform overlay)
    {
        var parent = overlay.parent;
        if (!parent)
        {
            return false;
        }
        var index = overlay.GetSiblingIndex();
        foreach (Transform child in parent)
        {
            if (child == overlay || !child.gameObject.activeSelf)
            {
                continue;
            }
            if (child.name.StartsWith(PageNamePrefix, StringComparison.Ordinal) && child.GetSiblingIndex() > index)
            {
                return true;
            }
        }
        return false;
    }

    // Header reads the band Valheim's Take All button occupies, so the Close button and tab row
    // take that spot. When the button is missing, fallback sizes at the panel's top left are used.
    public static HeaderRow Header(InventoryGui gui, RectTransform overlay)
    {
        var panel = overlay.rect;
        var margin = FallbackMargin;
        var height = FallbackRowHeight;
        var buttonWidth = FallbackButtonWidth;
        var left = panel.xMin + margin;
        var top = panel.yMax - margin;
        if (gui.m_takeAllButton)
        {
            ((RectTransform)gui.m_takeAllButton.transform).GetWorldCorners(Corners);
            // Corners[0] is the bottom-left and Corners[2] the top-right corner, both converted
            // from world space into the overlay's local space.
            var buttonLeft = overlay.InverseTransformPoint(Corners[0]);
            var buttonTop = overlay.InverseTransformPoint(Corners[2]);
            // Zero-size or flipped rectangles fail this check, so the fallback sizes stay in
            // place.
            if (buttonTop.x > buttonLeft.x && buttonTop.y > buttonLeft.y)
            {
                left = buttonLeft.x;
                top = buttonTop.y;
                height = buttonTop.y - buttonLeft.y;
                buttonWidth = buttonTop.x - buttonLeft.x;
                // The margin is the button's inset from the panel's left edge, at least 4, and
                // PlaceClose repeats it on the right edge.
                margin = Mathf.Max(4, buttonLeft.x - panel.xMin);
            }
        }
        return new HeaderRow(left, top, height, buttonWidth, margin);
    }

    public static Vector2 ButtonSize(InventoryGui gui)
    {
        var size = gui.m_takeAllButton ? ((RectTransform)gui.m_takeAllButton.transform).rect.size : Vector2.zero;
        // A zero size, for example before layout has run, falls back to 150 by 40.
        return size.x > 0 && size.y > 0 ? size : new Vector2(FallbackButtonWidth, FallbackRowHeight);
    }

    public static UiParts.TextButton CreateCloseButton(
        InventoryGui gui,
        RectTransform overlay,
        UnityAction onClose,
        string tooltip)
    {
        var button = UiParts.CreateTextButton(gui, overlay, "Close", "X", onClose);
        var tip = UiParts.AddTooltip(gui, button.Button.gameObject, null);
        // The topic and text are set only when AddTooltip returned a component.
        if (tip)
        {
            tip.m_topic = "";
            tip.m_text = tooltip;
        }
        return button;
    }

    // PlaceClose fits the button into the header band's right end and returns its left edge so the
    // tab row knows how much width it has to work with.
    public static float PlaceClose(UiParts.TextButton close, HeaderRow header, Rect panel)
    {
        // The Close button is a square with the header's height; with xMax 400, margin 16 and
        // height 40, left is 344 and the centre x is 364.
        var left = panel.xMax - header.Margin - header.Height;
        Put(close.Rect, new Vector2(left + (header.Height / 2), header.CenterY), new Vector2(header.Height, header.Height), panel);
        return left;
    }

    public static void PlaceTabs(IReadOnlyList<UiParts.TextButton> tabs, HeaderRow header, float right, Rect panel, float gap = 8)
    {
        var count = tabs.Count;
        if (count == 0)
        {
            return;
        }
        // This is the width from the header's left edge up to one gap before the Close button.
        var available = right - gap - header.Left;
        // Each tab gets an equal share after the gaps, capped at the Take All width and never
        // below 40. For example, Left 16, right 344, gap 8 and 3 tabs give 320 available and (320
        // - 16) / 3 ≈ 101.3 per tab. With enough tabs, the 40 floor takes precedence and the row
        // runs past right.
        var width = Mathf.Max(40, Mathf.Min(header.ButtonWidth, (available - (gap * (count - 1))) / count));
        for (var i = 0; i < count; i++)
        {
            // Tab i is centred at Left + width/2 + i(width + gap).
            Put(tabs[i].Rect, new Vector2(header.Left + (width / 2) + (i * (width + gap)), header.CenterY), new Vector2(width, header.Height), panel);
        }
    }

    /// <summary>
    /// An index outside the list leaves every tab unselected.
    /// </summary>
    public static void SelectTab(IReadOnlyList<UiParts.TextButton> tabs, int selected)
    {
        for (var i = 0; i < tabs.Count; i++)
        {
            tabs[i].SetSelected(i == selected);
        }
    }

    // Put converts a panel-relative centre into the overlay's centre-pivot space, rewriting only
    // values that changed.
    public static void Put(RectTransform rect, Vector2 center, Vector2 size, Rect panel)
    {
        // With a panel centre of (10, -5), a centre of (364, 130) becomes an anchored position of
        // (354, 135).
        var anchored = center - panel.center;
        if (rect.anchoredPosition != anchored)
        {
            rect.anchoredPosition = anchored;
        }
        if (rect.sizeDelta != size)
        {
            rect.sizeDelta = size;
        }
    }

    // ScrollContent builds a content column inside a clipped viewport with a copy of Valheim's scrollbar.
    public static RectTransform ScrollContent(InventoryGui gui, RectTransform area, float sensitivity)
    {
        var viewport = UiParts.Child(area, "Viewport", 0f);
        // RectMask2D clips rows to the viewport. The clear Image gives the empty viewport a
        // raycast target, so wheel and drag input over blank space still reaches the ScrollRect.
        viewport.gameObject.AddComponent<RectMask2D>();
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        var content = new GameObject("Items", typeof(RectTransform));
        content.transform.SetParent(viewport, false);
        var rect = (RectTransform)content.transform;
        // The content is anchored to the top edge across the full width and pivots at its top, so
        // rows grow downward from the top.
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        var fitter = content.AddComponent<ContentSizeFitter>();
        // The fitter sets the height from the children's preferred size, which gives the
        // ScrollRect its scroll range; the width follows the anchors.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        var scrollRect = area.gameObject.AddComponent<ScrollRect>();
        scrollRect.viewport = viewport;
        scrollRect.content = rect;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        // Clamped movement without inertia stops scrolling exactly at the ends.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.inertia = false;
        scrollRect.scrollSensitivity = sensitivity;
        var scrollbar = CopyScrollbar(gui, area);
        if (scrollbar)
        {
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // The viewport's right edge is pulled in by the scrollbar width plus 4, so a 10-wide
            // bar gives an offsetMax.x of -14 and rows never sit under the bar.
            viewport.offsetMax = new Vector2(-(((RectTransform)scrollbar.transform).sizeDelta.x + ScrollbarSpacing), 0);
        }
        return rect;
    }

    // CopyScrollbar duplicates Valheim's own scrollbar, strips its hints, pins it to the area's right
    // edge and activates it even when the source was hidden.
    public static Scrollbar CopyScrollbar(InventoryGui gui, RectTransform area)
    {
        // The container grid's scrollbar is preferred, then the player grid's, then the recipe
        // list's.
        var source = gui.m_containerGrid && gui.m_containerGrid.m_scrollbar
            ? gui.m_containerGrid.m_scrollbar
            : gui.m_playerGrid && gui.m_playerGrid.m_scrollbar ? gui.m_playerGrid.m_scrollbar : gui.m_recipeListScroll;
        if (!source)
        {
            return null;
        }
        var go = UnityEngine.Object.Instantiate(source.gameObject, area);
        go.name = "Scrollbar";
        UiParts.RemoveHints(go);
        var scrollbar = go.GetComponent<Scrollbar>();
        // Instantiate copies the serialized listeners, so the event is replaced to keep the copy
        // from driving the source's scroll view.
        scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        var width = ((RectTransform)source.transform).rect.width;
        // The source reports a width of 0 before it has been laid out, so 10 is used instead.
        if (width <= 0)
        {
            width = FallbackScrollbarWidth;
        }
        var rect = (RectTransform)go.transform;
        // The bar stretches over the full height of the right edge with a fixed width, and scale
        // and rotation are reset in case the source had its own.
        rect.anchorMin = new Vector2(1, 0);
        rect.anchorMax = new Vector2(1, 1);
        rect.pivot = new Vector2(1, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, 0);
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        UiParts.Unhide(go);
        go.SetActive(true);
        return scrollbar;
    }

    /// <summary>
    /// The recipe list's ScrollRect wins outright; otherwise the largest sensitivity found,
    /// inactive ScrollRects included, is used. Values of 1 or less fall back to 40. ScrollRects
    /// under ignore, including ignore itself, are skipped so a page does not read its own setting.
    /// </summary>
    public static float ScrollSensitivity(InventoryGui gui, Transform ignore = null)
    {
        var value = 0f;
        foreach (var scrollRect in gui.GetComponentsInChildren<ScrollRect>(true))
        {
            if (ignore && scrollRect.transform.IsChildOf(ignore))
            {
                continue;
            }
            if (gui.m_recipeListScroll && scrollRect.verticalScrollbar == gui.m_recipeListScroll)
            {
                return scrollRect.scrollSensitivity;
            }
            value = Mathf.Max(value, scrollRect.scrollSensitivity);
        }
        return value > 1 ? value : FallbackScrollSensitivity;
    }

    // HiddenVanilla hides Valheim's container parts through a CanvasGroup and records each part's
    // previous state in an inactive marker child named after its owner. A part is only restored once
    // no other owner still keeps it hidden.
    public sealed class HiddenVanilla
    {
        private const string MarkerPrefix = HiddenMarkerPrefix;
        private const char Separator = '|';

        /// <summary>
        /// Replacing '|' keeps the owner a single field, so "a|b" becomes "a_b".
        /// </summary>
        private readonly string _owner;
        /// <summary>
        /// These are the parts this instance has marked; Restore walks them.
        /// </summary>
        private readonly List<GameObject> _tucked;

        public HiddenVanilla(string modId)
        {
            _owner = modId.Replace(Separator, '_');
            _tucked = [];
        }

        public void Hide(InventoryGui gui)
        {
            // Restoring first removes this owner's earlier markers, so repeated Hide calls leave
            // one marker per part.
            Restore();
            if (gui.m_containerGrid)
            {
                var scrollRect = gui.m_containerGrid.GetComponentInParent<ScrollRect>();
                // The enclosing ScrollRect is hidden only when it lies inside the container and is
                // not the container itself; hiding m_container would also hide the overlays
                // parented to it.
                var grid = scrollRect && scrollRect.transform.IsChildOf(gui.m_container) && scrollRect.transform != gui.m_container
                    ? scrollRect.gameObject
                    : gui.m_containerGrid.gameObject;
                HideOne(grid);
                // The scrollbar is hidden on its own only when it lies outside the grid's own
                // hierarchy.
                if (gui.m_containerGrid.m_scrollbar && !gui.m_containerGrid.m_scrollbar.transform.IsChildOf(gui.m_containerGrid.transform))
                {
                    HideOne(gui.m_containerGrid.m_scrollbar.gameObject);
                }
            }
            if (gui.m_takeAllButton)
            {
                HideOne(gui.m_takeAllButton.gameObject);
            }
            if (gui.m_stackAllButton)
            {
                HideOne(gui.m_stackAllButton.gameObject);
            }
            if (gui.m_containerName)
            {
                HideOne(gui.m_containerName.gameObject);
            }
        }

        public void Restore()
        {
            foreach (var part in _tucked)
            {
                if (part)
                {
                    RestoreOne(part);
                }
            }
            _tucked.Clear();
        }

        private void HideOne(GameObject part)
        {
            // An added CanvasGroup stays on the part after restore; only its values are reset.
            if (!part.TryGetComponent<CanvasGroup>(out var group))
            {
                group = part.AddComponent<CanvasGroup>();
            }
            string state;
            // When another marker exists, its saved state is copied, because the group already
            // shows that owner's zeroed values. If mod A saved "1|1|1" and set alpha to 0, mod B
            // copies "1|1|1" rather than "0|0|0". Only the first marker is read, and it is used
            // only when it splits into five fields.
            if (FirstMarker(part, out var existing))
            {
                var fields = existing.name.Split(Separator);
                state = fields.Length == 5 ? $"{fields[2]}{Separator}{fields[3]}{Separator}{fields[4]}" : Describe(group);
            }
            else
            {
                state = Describe(group);
            }
            var marker = new GameObject($"{MarkerPrefix}{_owner}{Separator}{state}");
            // The marker is inactive so it never renders, and it lives under the part so other
            // owners can find it.
            marker.SetActive(false);
            marker.transform.SetParent(part.transform, false);
            _tucked.Add(part);
            group.alpha = 0;
            group.blocksRaycasts = false;
            group.interactable = false;
        }

        /// <summary>
        /// The "R" format with the invariant culture lets RestoreOne parse alpha back exactly, for
        /// example "0.5|1|0".
        /// </summary>
        private static string Describe(CanvasGroup group) =>
            string.Join(
                Separator.ToString(),
                group.alpha.ToString("R", CultureInfo.InvariantCulture),
                group.blocksRaycasts ? "1" : "0",
                group.interactable ? "1" : "0");

        private void RestoreOne(GameObject part)
        {
            // The trailing separator keeps owner "ab" from matching the markers of owner "abc".
            var prefix = $"{MarkerPrefix}{_owner}{Separator}";
            string state = null;
            var otherOwner = false;
            foreach (Transform child in part.transform)
            {
                if (!child.name.StartsWith(MarkerPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                if (child.name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Only the first of this owner's markers supplies the state, but all of them
                    // are destroyed. Renaming comes first because Destroy takes effect at the end
                    // of the frame, and until then the old name would still match.
                    state ??= child.name.Substring(prefix.Length);
                    child.name = "ChestKit_Removed";
                    UnityEngine.Object.Destroy(child.gameObject);
                }
                else
                {
                    // While another owner still holds a marker, the group stays hidden; the last
                    // owner to restore writes the state that was copied down from the first owner.
                    otherOwner = true;
                }
            }
            // Without a marker from this owner there is nothing to restore, so the group is left
            // as it is.
            if (otherOwner || state == null || !part.TryGetComponent<CanvasGroup>(out var group))
            {
                return;
            }
            var fields = state.Split(Separator);
            // A missing or unparsable alpha becomes 1, and missing flags default to true.
            group.alpha = fields.Length > 0 && float.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var alpha) ? alpha : 1;
            group.blocksRaycasts = fields.Length <= 1 || fields[1] == "1";
            group.interactable = fields.Length <= 2 || fields[2] == "1";
        }

        /// <summary>
        /// The first marker in child order is returned, whoever owns it.
        /// </summary>
        private static bool FirstMarker(GameObject part, out Transform marker)
        {
            foreach (Transform child in part.transform)
            {
                if (child.name.StartsWith(MarkerPrefix, StringComparison.Ordinal))
                {
                    marker = child;
                    return true;
                }
            }
            marker = null;
            return false;
        }
    }
}
