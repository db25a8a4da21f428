/*
 * Builds and runs an overlay panel over the inventory screen. It lists the rites of one tab's
 * group and lets the player put each rite's items from their own inventory into the open
 * container. Open builds the overlay once and reuses it, and then fills the rows for the current
 * tab. Toggle and Update drive the panel from outside: while it is open, Update lays it out again
 * every frame, restyles every item slot from both inventories, and closes the panel when the
 * container changes or something covers the overlay. Clicking a slot calls PutIn, which checks the
 * same conditions that RefreshItems shows. A refused clash sets a timed flash that RefreshItems
 * then draws. All state is static and lasts until ClearSession destroys the overlay.
 */
using System.Collections.Generic;
using System.Linq;
using LanleRel.ChestKit.Ui;
using static LanleRel.ChestKit.Ui.UiParts;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain.Networking;
using static LanleRel.TempestRite.Settings.Constants;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanleRel.TempestRite.Domain
{
    internal static class RitesPanel
    {
        // --- sizes and colours -----------------------------------------------

        private const float TabGap = 8f;
        /// <summary>
        /// Space left between the bottom of the header row and the top of the content area; Layout
        /// adds it to the content's top offset.
        /// </summary>
        private const float ContentGap = 10f;
        /// <summary>
        /// Used both as the hint text's height and as the top offset the scroll area leaves free
        /// for it, so the two stay in step when ShowHint hides or shows the hint.
        /// </summary>
        private const float HintHeight = 44f;

        /// <summary>
        /// Fixed height of a rite row, applied through Height so the list's vertical layout does
        /// not stretch it.
        /// </summary>
        private const float RowHeight = 60f;
        private const float RowGap = 6f;
        private const float IconSize = 52f;
        private const float TextGap = 12f;
        private const float ItemGap = 6f;
        private const float FooterHeight = 44f;
        private const float TabIconInset = 4f;
        /// <summary>
        /// A row with more items than this shows one fewer item and puts the expand control in the
        /// last place: with 5 items, 2 slots show and the control reads "+3".
        /// </summary>
        private const int MaxShownItems = 3;
        private const float NameSize = 20f;
        private const float NameHeight = 25f;
        private const float DetailSize = 14f;
        private const float CountSize = 16f;
        private const string DifferentColor = "#d6993f";
        /// <summary>
        /// How long, in unscaled seconds, a rite that is in the way stays flashed after a refused
        /// PutIn.
        /// </summary>
        private const float FlashSeconds = 2.5f;

        private static readonly UnityEngine.Color HintColor = new UnityEngine.Color(0.85f, 0.82f, 0.75f, 1f);

        private static readonly UnityEngine.Color CountColor = UnityEngine.Color.white;
        private static readonly UnityEngine.Color CountLacking = new UnityEngine.Color(1f, 0.42f, 0.38f, 1f);

        private static readonly UnityEngine.Color TabIconColor = new UnityEngine.Color(0.84f, 0.60f, 0.26f, 1f);
        private static readonly UnityEngine.Color TabIconSelected = new UnityEngine.Color(1f, 0.97f, 0.9f, 1f);

        private static readonly UnityEngine.Color ItemUsable = UnityEngine.Color.white;
        /// <summary>
        /// Slot tints chosen in RefreshItems: grey when the player cannot supply the item, red when
        /// the item could be put in but another rite clashes.
        /// </summary>
        private static readonly UnityEngine.Color ItemLacking = new UnityEngine.Color(0.45f, 0.45f, 0.45f, 0.7f);
        private static readonly UnityEngine.Color ItemClashing = new UnityEngine.Color(0.85f, 0.40f, 0.35f, 0.8f);
        private static readonly UnityEngine.Color FlashColor = new UnityEngine.Color(1f, 0.45f, 0.35f, 1f);

        // --- state -----------------------------------------------------------

        private static readonly List<TextButton> Tabs = new List<TextButton>();
        /// <summary>
        /// Index-aligned with Tabs and with WeatherKinds.Groups, so ShowTab can colour the selected
        /// tab by index.
        /// </summary>
        private static readonly List<Image> TabIcons = new List<Image>();
        /// <summary>
        /// The tabs whose group currently has enabled rites, in group order; UpdateShownTabs
        /// rebuilds it on every Layout call, and PlaceTabs positions only these tabs.
        /// </summary>
        private static readonly List<TextButton> ShownTabs = new List<TextButton>();

        /// <summary>
        /// Hides the game's own inventory parts while the panel is open; Close restores them.
        /// </summary>
        private static readonly global::LanleRel.ChestKit.Ui.PanelOverlay.HiddenVanilla Hidden =
            new global::LanleRel.ChestKit.Ui.PanelOverlay.HiddenVanilla("TempestRite");

        /// <summary>
        /// Every GameObject added to the list (rite rows, expanded item grids and footer notes), so
        /// BuildRows can destroy them all before it rebuilds.
        /// </summary>
        private static readonly List<GameObject> Rows = new List<GameObject>();
        /// <summary>
        /// The live rows that RefreshItems and Fit update each frame; it is cleared together with
        /// Rows.
        /// </summary>
        private static readonly List<RiteRow> RiteRows = new List<RiteRow>();

        /// <summary>
        /// Rites whose item list the player has expanded; Open clears it, so each opening starts
        /// collapsed.
        /// </summary>
        private static readonly HashSet<WeatherKind> Expanded = new HashSet<WeatherKind>();
        // The rite that is in the way on the last attempt, and until when it is being flashed.
        private static WeatherKind _flash = WeatherKind.None;
        /// <summary>
        /// Compared against Time.unscaledTime, so the flash keeps its length when game time is
        /// paused or scaled.
        /// </summary>
        private static float _flashUntil;
        /// <summary>
        /// Scratch buffer reused by Arrange on every call, to avoid allocating a list per row per
        /// frame.
        /// </summary>
        private static readonly List<string> Arranged = new List<string>();

        private static RectTransform _overlay;
        private static RectTransform _content;
        private static RectTransform _list;
        private static TextButton _close;
        private static GameObject _hint;
        /// <summary>
        /// The scroll region below the hint; ShowHint moves its top edge.
        /// </summary>
        private static RectTransform _scrollArea;

        /// <summary>
        /// One clickable item icon with its count label.
        /// </summary>
        private sealed class Slot
        {
            public Slot(string item) { Item = item; }
            /// <summary>
            /// Settable because Arrange swaps which item a slot shows while the row stays built.
            /// </summary>
            internal string Item { get; set; }
            internal IconButton Button { get; set; }
            internal TMP_Text Count { get; set; }
        }

        /// <summary>
        /// One rite's row. Its text and icons are only set when they differ from what is
        /// already shown.
        /// </summary>
        private sealed class RiteRow
        {
            /// <summary>
            /// Slots holds only the built icons. Items is the rite's full known item list, which
            /// Arrange draws from to refill the slots.
            /// </summary>
            public RiteRow(WeatherKind kind, List<Slot> slots, List<string> items, TMP_Text text,
                string plain, string ready, string prepared, Image icon, TMP_Text detail, UITooltip detailTooltip)
            {
                Kind = kind;
                Prepared = prepared;
                Icon = icon;
                Slots = slots;
                Items = items;
                Text = text;
                Plain = plain;
                Ready = ready;
                _detail = detail;
                _detailTooltip = detailTooltip;
            }
            internal WeatherKind Kind { get; }
            /// <summary>
            /// The three name-line variants (Plain, Ready, Prepared) are built once in Row, and
            /// RefreshItems picks one per frame.
            /// </summary>
            internal string Prepared { get; }
            internal Image Icon { get; }
            internal List<Slot> Slots { get; }
            internal List<string> Items { get; }
            internal TMP_Text Text { get; }
            internal string Plain { get; }
            internal string Ready { get; }
            private readonly TMP_Text _detail;
            private readonly UITooltip _detailTooltip;

            /// <summary>
            /// Enables the detail tooltip only while the detail text is truncated.
            /// </summary>
            internal void Fit()
            {
                // Rows without a detail text pass null for both references, so there is nothing to
                // fit.
                if (!_detail || !_detailTooltip)
                {
                    return;
                }

                // TextMeshPro updates isTextTruncated when it lays out the text with the Ellipsis
                // overflow mode that DetailText sets.
                bool want = _detail.isTextTruncated;
                if (_detailTooltip.enabled != want)
                {
                    _detailTooltip.enabled = want;
                }
            }
        }

        internal static bool IsOpen
        {
            get { return _open; }
        }

        /// <summary>
        /// The container the panel was opened for; Update closes the panel as soon as the caller
        /// passes a different one.
        /// </summary>
        private static Container _container;
        private static bool _open;
        /// <summary>
        /// The selected group index. Open does not reset it, so the panel reopens on the last tab.
        /// </summary>
        private static int _tab;

        // --- the lifecycle's calls -------------------------------------------

        internal static void Toggle(InventoryGui gui, Container container)
        {
            // A second call while open closes the panel instead of reopening it.
            if (_open)
            {
                Close();
                return;
            }

            Open(gui, container);
        }

        /// <summary>
        /// Called once per frame while the panel may be open, from the inventory's own update.
        /// </summary>
        internal static void Update(InventoryGui gui, Container container)
        {
            // The per-frame work runs only while the panel is open.
            if (!_open)
            {
                return;
            }

            // Closes if the container is gone, has changed, the overlay was destroyed, or another
            // panel covers it. The checks use Unity's object truthiness, so destroyed objects
            // count as missing.
            if (!container || container != _container || !_overlay || PanelOverlay.IsCovered(_overlay))
            {
                Close();
                return;
            }

            // Layout runs every frame so the overlay follows header size changes and tab
            // visibility; it may also switch tabs and rebuild rows before RefreshItems reads them.
            Layout(gui);
            RefreshItems();
            // Fit can only judge truncation after the text has been laid out, so it runs each
            // frame instead of once when the row is built.
            foreach (RiteRow row in RiteRows)
            {
                row.Fit();
            }
        }

        /// <summary>
        /// Restyles every visible row from the current state of the container and the local
        /// player's inventory. Each property is written only when it differs, so an unchanged frame
        /// writes nothing to the UI components.
        /// </summary>
        private static void RefreshItems()
        {
            if (!_container || !Player.m_localPlayer)
            {
                return;
            }

            Inventory inv = _container.GetInventory();
            Inventory player = Player.m_localPlayer.GetInventory();

            // Materialized once per frame because it is searched for every row, both for clashes
            // and for the Ready line.
            List<ObliteratorKeys.Picked> picked = ObliteratorKeys.PickAll(inv).ToList();
            bool obliterator = ObliteratorSwitch.IsOn(_container);
            // The flash ends on its own once _flashUntil has passed; resetting _flash here keeps a
            // stale kind from lighting up again.
            bool flashing = _flash != WeatherKind.None && Time.unscaledTime < _flashUntil;
            if (!flashing)
            {
                _flash = WeatherKind.None;
            }

            foreach (RiteRow r in RiteRows)
            {
                int missing = RiteItems.Missing(inv, r.Kind);
                bool distinct = ObliteratorKeys.Distinct(r.Kind);

                // Slots are reordered only while the rite still needs items. A fully charged rite
                // keeps the order Row gave it, which puts the container's items first.
                if (missing > 0)
                {
                    Arrange(r, player, inv, distinct);
                }

                // A clash only matters while the rite still lacks items, since only then can a
                // slot be clicked.
                WeatherKind clash = missing > 0 ? ObliteratorKeys.ClashingWith(picked, r.Kind)
                    : WeatherKind.None;

                // Distinct rites count each item once per slot, so the pooled count of held items
                // is only needed for the other rites.
                int have = distinct ? 0 : RiteItems.Have(player, r.Kind);

                // The flashed rite shows its Prepared line. Otherwise the Ready line shows when
                // the container's switch is on and the rite is among the picked ones, and the
                // plain name in all other cases.
                bool prepared = flashing && r.Kind == _flash;
                string line = prepared ? r.Prepared
                    : obliterator && ObliteratorKeys.Contains(picked, r.Kind) ? r.Ready : r.Plain;
                if (r.Text.text != line)
                {
                    r.Text.text = line;
                }

                // Mathf.PingPong(t * 4, 1) runs from 0 to 1 and back every half second, so the
                // icon pulses between white and FlashColor while the flash lasts.
                Color tint = prepared
                    ? Color.Lerp(Color.white, FlashColor, Mathf.PingPong(Time.unscaledTime * 4f, 1f))
                    : Color.white;
                if (r.Icon.color != tint)
                {
                    r.Icon.color = tint;
                }

                foreach (Slot slot in r.Slots)
                {
                    IconButton icon = slot.Button;
                    // The number shown on the slot: 1 for distinct rites, the remaining need while
                    // items are missing, and the rite's full amount once it is charged.
                    int amount = distinct ? 1 : missing > 0 ? missing : ObliteratorKeys.Amount(r.Kind);
                    bool has = distinct && RiteItems.Contains(inv, slot.Item);
                    bool holds = Holds(player, slot.Item);
                    // What the player can give toward this slot: 0 if they hold none of the item,
                    // 1 for a distinct rite, otherwise the rite's pooled count.
                    int worth = !holds ? 0 : distinct ? 1 : have;
                    // Example for a non-distinct rite: missing 3, have 2 and the item held gives
                    // amount 3 and worth 2, so 2 < 3 and the slot is greyed with a red count.
                    bool lacks = missing > 0 && !has && worth < amount;
                    // A slot can be clicked only when the rite needs items, this item is not
                    // already in for a distinct rite, and the player can cover the amount. These
                    // are the same conditions PutIn checks.
                    bool fits = missing > 0 && !has && !lacks;
                    bool clashes = fits && clash != WeatherKind.None;
                    Color face = lacks ? ItemLacking : clashes ? ItemClashing : ItemUsable;
                    if (icon.Icon.color != face)
                    {
                        icon.Icon.color = face;
                    }

                    string amountText = amount.ToString();
                    if (slot.Count.text != amountText)
                    {
                        slot.Count.text = amountText;
                    }
                    Color countColor = lacks ? CountLacking : CountColor;
                    if (slot.Count.color != countColor)
                    {
                        slot.Count.color = countColor;
                    }

                    // Only clickable slots get the colour-tint hover feedback, so greyed or
                    // satisfied slots do not react to the pointer.
                    Selectable.Transition cursor = fits
                        ? UnityEngine.UI.Selectable.Transition.ColorTint
                        : UnityEngine.UI.Selectable.Transition.None;
                    if (icon.Button.transition != cursor)
                    {
                        icon.Button.transition = cursor;
                    }

                    string name = ObliteratorKeys.ItemName(slot.Item);
                    // The tooltip cases are checked in order: lacking, clashing, ready to put in.
                    // With nothing missing, a distinct rite whose item is not in shows the
                    // "enough" text, and everything else shows the "already in" text.
                    if (lacks)
                    {
                        icon.SetTooltip(Messages.PanelItemMissing,
                            name + "\n" + string.Format(Messages.PanelItemNeeds, amount, worth));
                    }
                    else if (clashes)
                    {
                        icon.SetTooltip(Messages.PanelItemClash,
                            name + "\n" + string.Format(Messages.PanelItemClashDetail, WeatherKinds.Colored(clash)));
                    }
                    else if (fits)
                    {
                        icon.SetTooltip("", name + "\n" + string.Format(Messages.PanelItemPut, amount));
                    }
                    else if (distinct && !has)
                    {
                        icon.SetTooltip("", name + "\n" + Messages.PanelItemEnough);
                    }
                    else
                    {
                        icon.SetTooltip("", name + "\n" + Messages.PanelItemIn);
                    }
                }
            }
        }

        /// <summary>
        /// Puts a rite's usable items first into its slots, then the items the slots already showed.
        /// </summary>
        private static void Arrange(RiteRow row, Inventory inventory, Inventory obliterator, bool distinct)
        {
            // Fills the row's n slots in two passes: first the rite's items that the player can
            // use, in the order of the rite's list, then the items the slots already showed, so
            // that familiar icons keep their places.
            int n = row.Slots.Count;
            Arranged.Clear();
            foreach (string item in row.Items)
            {
                // Stops at n so a rite with many usable items never pushes the list past the slot
                // count.
                if (Arranged.Count == n)
                {
                    break;
                }
                if (Usable(item, inventory, obliterator, distinct))
                {
                    Arranged.Add(item);
                }
            }
            // The second pass skips items already taken in the first pass, so no item appears in
            // two slots.
            foreach (Slot slot in row.Slots)
            {
                if (Arranged.Count == n)
                {
                    break;
                }
                if (!Arranged.Contains(slot.Item))
                {
                    Arranged.Add(slot.Item);
                }
            }

            // Only slots whose item changed get a new sprite; the click handler reads slot.Item
            // when clicked, so it follows the swap.
            for (int i = 0; i < n; i++)
            {
                Slot slot = row.Slots[i];
                if (slot.Item == Arranged[i])
                {
                    continue;
                }
                slot.Item = Arranged[i];
                slot.Button.Icon.sprite = ObliteratorKeys.ItemIcon(slot.Item);
            }
        }

        /// <summary>
        /// An item is usable when the player holds some of it and, for a distinct rite, the
        /// container does not already hold it.
        /// </summary>
        private static bool Usable(string item, Inventory inventory, Inventory obliterator, bool distinct)
        {
            return Holds(inventory, item)
                && (!distinct || !RiteItems.Contains(obliterator, item));
        }

        /// <summary>
        /// Handles a click on an item slot. It checks the conditions again against the live
        /// inventories, because the state can change after the frame that drew the slot.
        /// </summary>
        private static void PutIn(WeatherKind kind, string item)
        {
            if (!_container || !Player.m_localPlayer)
            {
                return;
            }

            Inventory inv = _container.GetInventory();
            Inventory player = Player.m_localPlayer.GetInventory();
            int missingItems = RiteItems.Missing(inv, kind);
            bool distinct = ObliteratorKeys.Distinct(kind);

            // A charged rite takes nothing more.
            if (missingItems <= 0)
            {
                return;
            }
            // Distinct rites need the one item held and not yet in the container. Other rites need
            // the clicked item held and enough pooled items to cover the whole remaining need.
            if (distinct
                ? !Usable(item, player, inv, true)
                : !Holds(player, item) || RiteItems.Have(player, kind) < missingItems)
            {
                return;
            }

            // A clashing rite is refused: warn, and flash the rite that is in the way.
            WeatherKind clash = ObliteratorKeys.ClashingWith(ObliteratorKeys.PickAll(inv), kind);
            // The move is refused, the player gets a warning naming both rites, and the clashing
            // rite flashes for FlashSeconds through RefreshItems.
            if (clash != WeatherKind.None)
            {
                PlayerMessages.Warning(string.Format(Messages.PanelClashWarning,
                    WeatherKinds.Colored(kind), WeatherKinds.Colored(clash)));
                _flash = clash;
                _flashUntil = Time.unscaledTime + FlashSeconds;
                return;
            }

            // Distinct rites move one item at a time; the others move through RiteItems.PutIn,
            // which receives the kind and the clicked item.
            if (distinct)
            {
                RiteItems.PutOne(player, inv, kind, item);
                return;
            }
            RiteItems.PutIn(player, inv, kind, item);
        }

        // --- opening, closing ---------------------------------------------------

        private static void Open(InventoryGui gui, Container container)
        {
            // The panel only opens alongside the game's own container view.
            if (!gui.m_container)
            {
                return;
            }

            // The overlay is built once and then reused across openings until ClearSession
            // destroys it.
            if (!_overlay)
            {
                Create(gui);
            }
            // Covers the case where Create did not produce an overlay.
            if (!_overlay)
            {
                return;
            }

            _container = container;
            _open = true;
            // Expanded rows are forgotten on each open.
            Expanded.Clear();
            // The game's parts are hidden before the overlay is shown, and Close restores them.
            Hidden.Hide(gui);
            PanelOverlay.BringToFront(_overlay);
            _overlay.gameObject.SetActive(true);
            Layout(gui);
            // The hint and the reserved space above the scroll list follow
            // ObliteratorHints.Explaining at each opening.
            ShowHint(ObliteratorHints.Explaining);
            ShowTab(gui, _tab);
        }

        private static void Close()
        {
            // The overlay and its rows stay built; they are only deactivated, so the next Open
            // reuses them.
            _open = false;
            _container = null;

            Hidden.Restore();
            if (_overlay)
            {
                _overlay.gameObject.SetActive(false);
            }
        }

        private static void ShowTab(InventoryGui gui, int tab)
        {
            // Clamped so a stale or out-of-range index still selects an existing group.
            _tab = Mathf.Clamp(tab, 0, WeatherKinds.Groups.Length - 1);
            for (int i = 0; i < TabIcons.Count; i++)
            {
                Color face = i == _tab ? TabIconSelected : TabIconColor;
                if (TabIcons[i].color != face)
                {
                    TabIcons[i].color = face;
                }
            }
            // The rows are rebuilt for the chosen group, which destroys the previous tab's rows.
            BuildRows(gui, WeatherKinds.Groups[_tab]);
        }

        /// <summary>
        /// A tab is shown only when its group has rites; if the current tab has none, the first
        /// shown tab is opened.
        /// </summary>
        private static void UpdateShownTabs(InventoryGui gui)
        {
            // Tabs are index-aligned with WeatherKinds.Groups, so index i checks group i.
            ShownTabs.Clear();
            int first = -1;
            for (int i = 0; i < Tabs.Count; i++)
            {
                bool any = GroupHasRites(WeatherKinds.Groups[i]);
                GameObject tabObject = Tabs[i].Button.gameObject;
                if (tabObject.activeSelf != any)
                {
                    tabObject.SetActive(any);
                }
                if (any)
                {
                    ShownTabs.Add(Tabs[i]);
                    if (first < 0)
                    {
                        first = i;
                    }
                }
            }

            // If no group has enabled rites, first stays -1 and the current tab is left as it is.
            if (first >= 0 && !GroupHasRites(WeatherKinds.Groups[_tab]))
            {
                ShowTab(gui, first);
            }
        }

        /// <summary>
        /// True when at least one enabled rite belongs to the group, known or not, so a tab with
        /// only undiscovered rites still shows and carries the footer count.
        /// </summary>
        private static bool GroupHasRites(RiteGroup group)
        {
            foreach (WeatherKind kind in ObliteratorKeys.Enabled())
            {
                if (WeatherKinds.Group(kind) == group)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Layout(InventoryGui gui)
        {
            // Runs every frame from Update and once in Open, after the overlay's rect has a size.
            Rect panel = _overlay.rect;
            PanelOverlay.HeaderRow header = PanelOverlay.Header(gui, _overlay);

            // PlaceClose returns the x position where the tabs may start, to the left of the close
            // button.
            float tabsLeft = PanelOverlay.PlaceClose(_close, header, panel);
            // The visible tabs are refreshed before placing them, so PlaceTabs sees only the tabs
            // with rites.
            UpdateShownTabs(gui);
            PanelOverlay.PlaceTabs(ShownTabs, header, tabsLeft, panel, TabGap);

            Vector2 min = new Vector2(header.Margin, header.Margin);
            // The top offset is the distance from the panel's top to the header's bottom, plus
            // ContentGap. For example, yMax 300, Top 290 and Height 40 put the header's bottom at
            // 250, so offsetMax.y is -(300 - 250 + 10) = -60.
            Vector2 max = new Vector2(-header.Margin, -(panel.yMax - (header.Top - header.Height) + ContentGap));
            if (_content.offsetMin != min)
            {
                _content.offsetMin = min;
            }
            if (_content.offsetMax != max)
            {
                _content.offsetMax = max;
            }
        }

        // --- building the overlay --------------------------------------------------

        private static void Create(InventoryGui gui)
        {
            // Read before the overlay exists, so it does not depend on anything this method
            // creates.
            float sensitivity = PanelOverlay.ScrollSensitivity(gui, null);

            _overlay = PanelOverlay.Create(gui, "TempestRite");

            Tabs.Clear();
            TabIcons.Clear();
            for (int i = 0; i < WeatherKinds.Groups.Length; i++)
            {
                // Copied because a C# for loop shares one loop variable among the lambdas; using i
                // directly would give every tab the final value of i.
                int index = i;
                RiteGroup group = WeatherKinds.Groups[i];

                // An icon-only tab; the group's name is in the tab's tooltip.
                TextButton tab = UiParts.CreateTextButton(gui, _overlay, string.Format("Tab{0}", group), "",
                    () => ShowTab(gui, index));
                // The label is hidden because the tab shows only an icon.
                if (tab.Label)
                {
                    tab.Label.gameObject.SetActive(false);
                }

                // The icon ignores raycasts so clicks pass through to the tab's button.
                Image image = UiParts.Child(tab.Button.transform, "Icon", TabIconInset).gameObject.AddComponent<Image>();
                image.sprite = WeatherIcons.Tab(group);
                image.preserveAspect = true;
                image.raycastTarget = false;
                image.color = TabIconColor;
                // AddTooltip may return null, so the topic and text are set only when a tooltip
                // was made.
                UITooltip tip = UiParts.AddTooltip(gui, tab.Button.gameObject, null);
                if (tip)
                {
                    tip.m_topic = "";
                    tip.m_text = WeatherKinds.GroupName(group);
                }
                Tabs.Add(tab);
                TabIcons.Add(image);
            }

            // The close button calls Close directly, the same path Toggle uses.
            _close = PanelOverlay.CreateCloseButton(gui, _overlay, Close, Messages.CloseTooltip);

            _content = UiParts.Child(_overlay, "Content", 0f);

            // --- the hint ---
            TextMeshProUGUI hint = UiParts.CreateText(gui, _content, "Hint", 16f, HintColor, TextAlignmentOptions.TopLeft);
            hint.text = Messages.PanelHint;
            // Auto sizing shrinks the hint from 16 to as small as 11 points to fit its fixed
            // HintHeight box.
            hint.enableAutoSizing = true;
            hint.fontSizeMin = 11f;
            hint.fontSizeMax = 16f;
            RectTransform hintRect = hint.rectTransform;
            // The hint is pinned to the top edge across the full width, above the scroll area.
            hintRect.anchorMin = new Vector2(0f, 1f);
            hintRect.anchorMax = new Vector2(1f, 1f);
            hintRect.pivot = new Vector2(0.5f, 1f);
            hintRect.anchoredPosition = Vector2.zero;
            hintRect.sizeDelta = new Vector2(0f, HintHeight);
            _hint = hint.gameObject;

            RectTransform scroll = UiParts.Child(_content, "Scroll", 0f);
            // Leaves HintHeight free at the top for the hint; ShowHint changes this when the hint
            // is toggled.
            scroll.offsetMax = new Vector2(0f, -HintHeight);
            _scrollArea = scroll;

            _list = PanelOverlay.ScrollContent(gui, scroll, sensitivity);

            // The list stacks rows top-down. Each row's height comes from its own layout element,
            // or from its grid in MoreRow, because the group controls the children's heights
            // without forcing them to expand.
            VerticalLayoutGroup layout = _list.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = RowGap;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
        }

        private static void ShowHint(bool show)
        {
            if (_hint && _hint.activeSelf != show)
            {
                _hint.SetActive(show);
            }

            if (_scrollArea)
            {
                // When the hint is hidden, the scroll area takes over the hint's space.
                _scrollArea.offsetMax = new Vector2(0f, show ? -HintHeight : 0f);
            }
        }

        // --- rows ----------------------------------------------------------------

        private static void BuildRows(InventoryGui gui, RiteGroup group)
        {
            // Unity destroys these objects at the end of the frame, and the lists are cleared at
            // once so nothing refers to them any more.
            foreach (GameObject row in Rows)
            {
                if (row)
                {
                    Object.Destroy(row);
                }
            }
            Rows.Clear();
            RiteRows.Clear();
            if (!_list)
            {
                return;
            }

            // When the local player may not change the weather, a note is placed at the top of the
            // list, but the rows are still built.
            if (!WeatherSync.LocalPlayerMayChange())
            {
                Footer(gui, Messages.LeverNotAllowed);
            }

            int shown = 0;
            int undiscovered = 0;
            // Rows follow the order of ObliteratorKeys.Enabled().
            foreach (WeatherKind kind in ObliteratorKeys.Enabled())
            {
                if (WeatherKinds.Group(kind) != group)
                {
                    continue;
                }

                // A rite that is not known yet is only counted, and announced at the foot.
                if (!ObliteratorKeys.IsKnown(kind))
                {
                    undiscovered++;
                    continue;
                }

                shown++;
                Row(gui, kind);
            }

            // A single undiscovered rite has its own message; two or more use the counted message.
            if (undiscovered == 1)
            {
                Footer(gui, Messages.PanelOneMoreToFind);
            }
            else if (undiscovered > 1)
            {
                Footer(gui, string.Format(Messages.PanelMoreToFind, undiscovered));
            }
        }

        private static void Row(InventoryGui gui, WeatherKind kind)
        {
            // The rite row is a plain RectTransform with a fixed height. Its children are placed
            // by anchors, not by a layout group.
            GameObject row = new GameObject(string.Format("Rite_{0}", kind), typeof(RectTransform));
            row.transform.SetParent(_list, false);
            Height(row, RowHeight);
            Rows.Add(row);

            // --- the rite's own icon ---
            GameObject iconObject = new GameObject("RiteIcon", typeof(RectTransform));
            iconObject.transform.SetParent(row.transform, false);
            RectTransform iconRect = (RectTransform)iconObject.transform;
            // The icon is anchored to the row's left edge and centered vertically.
            iconRect.pivot = iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = Vector2.zero;
            iconRect.sizeDelta = new Vector2(IconSize, IconSize);

            Image icon = iconObject.AddComponent<Image>();
            icon.sprite = WeatherIcons.For(kind);
            icon.preserveAspect = true;

            // Pressing the icon opens the rite in the compendium.
            Button open = iconObject.AddComponent<Button>();
            // No transition, so the rite's icon keeps the tint that RefreshItems sets for
            // flashing.
            open.transition = Selectable.Transition.None;
            open.targetGraphic = icon;
            open.onClick.AddListener(() => RiteCompendium.Open(gui, kind));
            // Uses the game's item tooltip as a card-style template.
            UITooltip tip = UiParts.AddTooltip(gui, iconObject, CardTooltip(gui));
            if (tip)
            {
                tip.m_topic = WeatherKinds.Name(kind);
                tip.m_text = Messages.PanelOpenCompendium;
            }

            // --- the items ---
            List<string> knownNames = ObliteratorKeys.KnownItems(kind);
            // The list is ordered so the items most relevant right now fill the first slots.
            List<string> listed = ShownOrder(kind, knownNames);
            bool longList = listed.Count > MaxShownItems;
            bool extended = longList && Expanded.Contains(kind);
            // Example with 5 items: collapsed, 2 slots show and span is 3, the third place holding
            // "+3". Expanded, no slots show in the row, span is 1 for the "-" control, and all 5
            // items go to MoreRow. With 2 items, both show and span is 2.
            int shown = extended ? 0 : longList ? MaxShownItems - 1 : listed.Count;
            int span = extended ? 1 : longList ? MaxShownItems : listed.Count;

            List<Slot> slots = new List<Slot>();
            for (int i = 0; i < shown; i++)
            {
                Slot slot = ItemSlot(gui, row.transform, kind, listed[i]);
                // i = 0 gets the place farthest from the right edge, so the items read left to
                // right and end at the row's right edge.
                Place(slot.Button.Rect, span - 1 - i);
                slots.Add(slot);
            }
            if (longList)
            {
                // The control always takes the rightmost place (fromRight 0).
                MoreButton(gui, row.transform, kind, extended, listed.Count - shown);
            }

            // --- the name and the detail ---
            float itemsWidth = span > 0 ? span * IconSize + (span - 1) * ItemGap + TextGap : 0f;

            // The rite's flavour line shows only while hints are on.
            string detail = ObliteratorHints.Explaining ? "<color=#c9c9c9>" + WeatherKinds.Flavour(kind) + "</color>" : "";
            int amount = ObliteratorKeys.Amount(kind);
            // A prefix asking for that many different items goes before any flavour line.
            if (ObliteratorKeys.Distinct(kind) && amount > 1)
            {
                detail = "<color=" + DifferentColor + ">" + string.Format(Messages.PanelAnyDifferent, amount) + "</color>"
                    + (detail.Length > 0 ? "  " + detail : "");
            }

            string name = WeatherKinds.Colored(kind);
            // Ready and Prepared add a smaller suffix after the coloured name.
            string ready = name + "  <size=75%>" + Messages.PanelReady + "</size>";
            string prepared = name + "  <size=75%>" + Messages.PanelPrepared + "</size>";

            // With a detail line, the name sits at the bottom of a top strip of NameHeight.
            // Without one, it is centered vertically in the full row.
            TextMeshProUGUI label = UiParts.CreateText(gui, row.transform, "Text", NameSize, Color.white,
                detail.Length > 0 ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.Left);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.text = name;
            RectTransform textRect = label.rectTransform;
            // The left offset of 64 equals IconSize plus TextGap, so the text starts right after
            // the rite's icon.
            textRect.anchorMin = new Vector2(0f, detail.Length > 0 ? 1f : 0f);
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.offsetMin = new Vector2(64f, detail.Length > 0 ? -NameHeight : 0f);
            // The text stops before the item places. For span 3, itemsWidth is 3 × 52 + 2 × 6 + 12
            // = 180; for span 0 it is 0, so the text reaches the right edge.
            textRect.offsetMax = new Vector2(-itemsWidth, 0f);

            TMP_Text detailText = null;
            UITooltip detailTip = null;
            if (detail.Length > 0)
            {
                detailText = DetailText(gui, row.transform, kind, detail, itemsWidth, out detailTip);
            }

            // Knownnames goes in as the full item list used by Arrange. The slots list is passed
            // by reference.
            RiteRow r = new RiteRow(kind, slots, knownNames, label, name, ready, prepared, icon, detailText, detailTip);
            RiteRows.Add(r);
            if (extended)
            {
                // MoreRow appends the expanded slots to that same list, so RefreshItems also
                // styles the items of the extra row.
                MoreRow(gui, kind, listed, shown, r.Slots);
            }
        }

        /// <summary>
        /// The detail text under a rite's name, cut off with an ellipsis, with the full text in a
        /// tooltip that is enabled only while the text is cut off.
        /// </summary>
        private static TMP_Text DetailText(InventoryGui gui, Transform row, WeatherKind kind, string content,
            float itemsWidth, out UITooltip tooltip)
        {
            // The detail fills the rest of the row below the name strip, between the icon and the
            // item places.
            TextMeshProUGUI detail = UiParts.CreateText(gui, row, "Detail", DetailSize, Color.white, TextAlignmentOptions.TopLeft);
            detail.textWrappingMode = TextWrappingModes.Normal;
            detail.overflowMode = TextOverflowModes.Ellipsis;
            // Negative line spacing tightens the wrapped lines so more of the text fits in the
            // row's height.
            detail.lineSpacing = -12f;
            detail.raycastTarget = true; // to receive the tooltip's own pointer
            detail.text = content;
            RectTransform rect = detail.rectTransform;
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.offsetMin = new Vector2(64f, 0f);
            rect.offsetMax = new Vector2(-itemsWidth, -NameHeight);

            tooltip = UiParts.AddTooltip(gui, detail.gameObject, CardTooltip(gui));
            if (tooltip)
            {
                tooltip.m_topic = WeatherKinds.Name(kind);
                tooltip.m_text = content;
                // Fit switches it on each frame when the text is cut off.
                tooltip.enabled = false; // switched on while the text is truncated
            }
            return detail;
        }

        /// <summary>
        /// Only the prefab is needed here; the out value is discarded.
        /// </summary>
        private static GameObject CardTooltip(InventoryGui gui)
        {
            RectTransform drawn;
            return UiParts.ItemTooltipPrefab(gui, out drawn);
        }

        // --- which items to lay out, and how --------------------------------------

        /// <summary>
        /// Orders a rite's items: those already in the container (when the rite is fully charged)
        /// or usable by the player first, the rest after.
        /// </summary>
        private static List<string> ShownOrder(WeatherKind kind, List<string> items)
        {
            // Without a player or container there is nothing to sort by, and the input list itself
            // is returned unchanged.
            Inventory player = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
            Inventory obliterator = _container ? _container.GetInventory() : null;
            if (player == null || obliterator == null)
            {
                return items;
            }

            bool distinct = ObliteratorKeys.Distinct(kind);
            // For a charged rite, the items already in the container come first; otherwise the
            // items the player can use now come first. Both groups keep their original relative
            // order.
            bool charged = RiteItems.Missing(obliterator, kind) <= 0;

            List<string> usable = new List<string>();
            List<string> rest = new List<string>();
            foreach (string item in items)
            {
                ((charged
                    ? RiteItems.Contains(obliterator, item)
                    : Usable(item, player, obliterator, distinct)) ? usable : rest).Add(item);
            }
            usable.AddRange(rest);
            return usable;
        }

        /// <summary>
        /// Whether the inventory holds any stack of the item.
        /// </summary>
        private static bool Holds(Inventory inventory, string item)
        {
            // Matching is delegated to ObliteratorKeys.IsItem, and the search stops at the first
            // matching stack.
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                if (ObliteratorKeys.IsItem(stack, item))
                {
                    return true;
                }
            }
            return false;
        }

        // --- the items ---------------------------------------------------------------

        private static Slot ItemSlot(InventoryGui gui, Transform parent, WeatherKind kind, string item)
        {
            Slot slot = new Slot(item);
            // The lambda reads slot.Item when it is clicked, not when it is built, so clicks
            // follow the item Arrange last placed in the slot.
            slot.Button = UiParts.CreateIconButton(gui, parent, "Item_" + item, IconSize, () => PutIn(kind, slot.Item), null);

            slot.Button.Icon.sprite = ObliteratorKeys.ItemIcon(item);
            slot.Button.SetTooltip("", ObliteratorKeys.ItemName(item));

            TextMeshProUGUI amount = UiParts.CreateText(gui, slot.Button.Button.transform, "Count", CountSize, CountColor,
                TextAlignmentOptions.Bottom);
            amount.textWrappingMode = TextWrappingModes.NoWrap;
            amount.fontStyle = FontStyles.Bold;
            amount.outlineWidth = 0.25f;
            amount.outlineColor = new Color32(0, 0, 0, 255);
            // The count label covers the icon, inset by 2, and is bottom-aligned over it.
            UiParts.Stretch(amount.rectTransform, 2f);
            slot.Count = amount;
            return slot;
        }

        private static void Place(RectTransform rect, int fromRight)
        {
            // Anchors at the row's right-middle. Each place is IconSize + ItemGap = 58 apart, so
            // fromRight 2 gives x = -116.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-fromRight * (IconSize + ItemGap), 0f);
        }

        /// <summary>
        /// The control that expands or collapses a row's items: `-` to collapse, `+n` for the hidden ones.
        /// </summary>
        private static void MoreButton(InventoryGui gui, Transform parent, WeatherKind kind,
            bool expanded, int hidden)
        {
            IconButton control = UiParts.CreateIconButton(gui, parent, "More", IconSize,
                () =>
                {
                    // HashSet.Remove returns false when the kind was absent, so one click toggles
                    // between expanded and collapsed.
                    if (!Expanded.Remove(kind))
                    {
                        Expanded.Add(kind);
                    }
                    BuildRows(gui, WeatherKinds.Groups[_tab]);
                }, null);

            // The icon image is hidden; a text glyph is drawn instead.
            control.Icon.gameObject.SetActive(false);
            control.SetTooltip("", expanded ? Messages.PanelFewerItems : string.Format(Messages.PanelMoreItems, hidden));
            Place(control.Rect, 0);

            TextMeshProUGUI glyph = UiParts.CreateText(gui, control.Button.transform, "Label", 22f, TabIconColor,
                TextAlignmentOptions.Center);
            glyph.text = expanded ? "-" : string.Format("+{0}", hidden);
            glyph.raycastTarget = false;
            UiParts.Stretch(glyph.rectTransform, 0f);
        }

        /// <summary>
        /// The extra row of an expanded rite: its remaining items in a grid.
        /// </summary>
        private static void MoreRow(InventoryGui gui, WeatherKind kind, List<string> items, int from, List<Slot> slots)
        {
            // Added to Rows so the next BuildRows destroys it with the other rows.
            GameObject row = new GameObject(string.Format("Rite_{0}_More", kind), typeof(RectTransform));
            row.transform.SetParent(_list, false);
            Rows.Add(row);

            // The grid flows left to right from below the rite's text column, padded 64 from the
            // left like the row's text, and wraps as the list width allows.
            GridLayoutGroup grid = row.AddComponent<GridLayoutGroup>();
            grid.padding = new RectOffset(64, 0, 0, 0);
            grid.cellSize = new Vector2(IconSize, IconSize);
            grid.spacing = new Vector2(ItemGap, ItemGap);
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperLeft;

            // The items start at index from, which is 0 when expanded, so every listed item
            // appears here.
            for (int i = from; i < items.Count; i++)
            {
                slots.Add(ItemSlot(gui, row.transform, kind, items[i]));
            }
        }

        /// <summary>A line of the list that is not a rite.</summary>
        private static void Footer(InventoryGui gui, string message)
        {
            // Notes are counted in Rows so that each rebuild clears them.
            TextMeshProUGUI line = UiParts.CreateText(gui, _list, "Note", 16f, HintColor, TextAlignmentOptions.Left);
            line.text = message;
            Height(line.gameObject, FooterHeight);
            Rows.Add(line.gameObject);
        }

        private static void Height(GameObject gameObject, float height)
        {
            LayoutElement element;
            // Reuses an existing LayoutElement so a second call does not add another one.
            if (!gameObject.TryGetComponent(out element))
            {
                element = gameObject.AddComponent<LayoutElement>();
            }
            element.minHeight = height;
            element.preferredHeight = height;
        }

        // --- clearing the session ------------------------------------------------------

        /// <summary>
        /// Closes the panel, destroys the overlay and forgets everything that pointed into it.
        /// </summary>
        internal static void ClearSession()
        {
            // Close restores the hidden vanilla parts before the overlay goes away.
            Close();

            Rows.Clear();
            RiteRows.Clear();
            Expanded.Clear();
            _flash = WeatherKind.None;
            Tabs.Clear();
            TabIcons.Clear();
            ShownTabs.Clear();

            // Destroying the overlay also destroys its children, which include the tabs and every
            // row, so the lists above are only cleared, not destroyed one by one.
            if (_overlay)
            {
                Object.Destroy(_overlay.gameObject);
            }

            _overlay = null;
            _content = null;
            _list = null;
            _close = null;
            _hint = null;
            _scrollArea = null;
        }
    }
}
