using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Shows the materials the Obliterator returns below the hovered item. The row is built once and
    /// only changed when the list changes, not per frame. The game can rebuild the box under us, so
    /// our row is rebuilt from its template when it is missing.
    /// Not thread safe.
    /// </summary>
    internal static class UnmakingTooltip
    {
        private const string RowName = "TempestRite_UnmakingRow";
        private const int Columns = 4;
        private const float Spacing = 4f;
        private const int Padding = 6;

        private static readonly FieldInfo CurrentField = AccessTools.Field(typeof(UITooltip), "m_current");
        private static readonly FieldInfo TooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");

        private static GameObject _row;
        private static readonly List<UnmakingReturns.Return> Returns = new List<UnmakingReturns.Return>();
        private static readonly List<UnmakingReturns.Return> Shown = new List<UnmakingReturns.Return>();

        internal static void Update(InventoryGui gui)
        {
            // The box and the hovered element are static fields on UITooltip; a missing box or no
            // item from the Obliterator grid takes our row away.
            var box = TooltipField?.GetValue(null) as GameObject;
            var itemData = box ? ObliteratorGrid.UnmadeItem(CurrentField?.GetValue(null) as UITooltip) : null;
            // The returns list is refilled on each call, so a false answer or an empty list both
            // mean nothing to show.
            if (itemData == null || !UnmakingReturns.Returns(itemData, Returns) || Returns.Count == 0)
            {
                Remove();
                return;
            }

            // The row goes into the box's first child when it has one, so it sits with the rest of
            // the content; a box with no children takes it directly.
            var holder = box.transform.childCount > 0 ? box.transform.GetChild(0) : box.transform;
            // Nothing is rebuilt while our row still hangs under the same holder and shows the
            // same list; this keeps the per-frame cost to one comparison.
            if (_row && _row.transform.parent == holder && Same())
            {
                return;
            }

            // A box the game reset under us, or a new hover: one change, one rebuild.
            Remove();
            // Build may return null when the game has no requirement row yet; the list is still
            // recorded, so the next frame retries only if the holder changes.
            _row = Build(gui, holder);
            Shown.Clear();
            Shown.AddRange(Returns);
        }

        /// <summary>Whether what is on screen is what is to be shown, so a box the game rebuilt gets
        /// its row back.</summary>
        private static bool Same()
        {
            // Order matters: the same materials in another order count as a change and rebuild the
            // row.
            if (Shown.Count != Returns.Count)
            {
                return false;
            }

            for (var index = 0; index < Shown.Count; index++)
            {
                if (Shown[index].Item != Returns[index].Item || Shown[index].Amount != Returns[index].Amount)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Remove()
        {
            if (_row)
            {
                Object.Destroy(_row);
            }

            // Cleared even when the object was already destroyed by the game, so a stale reference
            // never passes the check in Update.
            _row = null;
            Shown.Clear();
        }

        /// <summary>A copy of the game's own requirement row, so each slot is the game's own picture
        /// and frame. The copies are inert, with their hover parts taken out and their buttons
        /// disabled, so nothing of theirs acts.</summary>
        private static GameObject Build(InventoryGui gui, Transform panel)
        {
            if (gui.m_recipeRequirementList == null || gui.m_recipeRequirementList.Length == 0 ||
                !gui.m_recipeRequirementList[0])
            {
                return null;
            }

            var template = gui.m_recipeRequirementList[0];
            // A template not laid out yet reports a zero rect; the fallback keeps the cells
            // visible.
            var size = ((RectTransform)template.transform).rect.size;
            if (size.x <= 0f || size.y <= 0f)
            {
                size = new Vector2(64f, 64f);
            }

            var row = new GameObject(RowName, typeof(RectTransform));
            var rectangle = (RectTransform)row.transform;
            rectangle.SetParent(panel, false);

            var columns = Mathf.Min(Returns.Count, Columns);
            // Rows round up: 5 returns with 4 columns give 2 rows, 4 give 1.
            var rows = (Returns.Count + Columns - 1) / Columns;
            // With 64 by 64 cells and 5 returns: 4*64 + 3*4 + 12 = 280 wide, 2*64 + 4 + 12 = 144
            // high.
            var content = new Vector2(columns * size.x + (columns - 1) * Spacing + Padding * 2f,
                rows * size.y + (rows - 1) * Spacing + Padding * 2f);
            rectangle.sizeDelta = content;

            var grid = row.AddComponent<GridLayoutGroup>();
            grid.cellSize = size;
            grid.spacing = new Vector2(Spacing, Spacing);
            grid.padding = new RectOffset(Padding, Padding, Padding, Padding);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            grid.childAlignment = TextAnchor.UpperLeft;

            // Sized to the row, so a panel that sizes itself adds no space between this and the rest.
            var element = row.AddComponent<LayoutElement>();
            element.minWidth = element.preferredWidth = content.x;
            element.minHeight = element.preferredHeight = content.y;

            if (!panel.GetComponent<LayoutGroup>())
            {
                // With no layout on the panel, the row hangs centred below its bottom edge.
                rectangle.anchorMin = rectangle.anchorMax = new Vector2(0.5f, 0f);
                rectangle.pivot = new Vector2(0.5f, 1f);
                rectangle.anchoredPosition = Vector2.zero;

                // The box's own panel picture behind the row, so the row reads as part of the same
                // box rather than a loose line of slots.
                var backing = panel.GetComponent<Image>();
                if (backing)
                {
                    var backed = row.AddComponent<Image>();
                    backed.sprite = backing.sprite;
                    backed.type = backing.type;
                    backed.color = backing.color;
                    backed.raycastTarget = false;
                }
            }

            foreach (var wanted in Returns)
            {
                Slot(template, rectangle, wanted);
            }

            // Without this the panel keeps its old size until something else marks it dirty.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)panel);
            return row;
        }

        private static void Slot(GameObject template, Transform row, UnmakingReturns.Return part)
        {
            var slot = Object.Instantiate(template, row, false);
            slot.name = "TempestRite_UnmakingSlot";

            // Nothing in the copy may react: it has to read as a label, not something to press.
            foreach (var tooltip in slot.GetComponentsInChildren<UITooltip>(true))
            {
                // Destroyed rather than disabled, so hovering a slot can never open a tooltip of
                // its own.
                Object.Destroy(tooltip);
            }

            foreach (var selectable in slot.GetComponentsInChildren<Selectable>(true))
            {
                selectable.enabled = false;
            }

            foreach (var graphic in slot.GetComponentsInChildren<Graphic>(true))
            {
                // The copies must not catch the pointer, or they would take the hover away from
                // the item underneath.
                graphic.raycastTarget = false;
            }

            var item = part.Item.m_itemData;
            var image = slot.transform.Find("res_icon");
            if (image && image.GetComponent<Image>() is { } picture)
            {
                image.gameObject.SetActive(true);
                picture.sprite = item.GetIcon();
                picture.color = Color.white;
            }

            var name = slot.transform.Find("res_name");
            if (name && name.GetComponent<TMP_Text>() is { } label)
            {
                name.gameObject.SetActive(true);
                label.text = Localization.instance.Localize(item.m_shared.m_name);
            }

            var amount = slot.transform.Find("res_amount");
            if (amount && amount.GetComponent<TMP_Text>() is { } count)
            {
                amount.gameObject.SetActive(true);
                count.text = part.Amount.ToString();
                count.color = Color.white;
            }

            // The template may be inactive, which the copy inherits, so it is switched on last.
            slot.SetActive(true);
        }
    }
}
