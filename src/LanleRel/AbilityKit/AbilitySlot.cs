using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using LanleRel.ChestKit.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

namespace LanleRel.AbilityKit
{
    /// An extra ability button on the HUD, cloned from the HUD's own power element.
    ///
    /// Slots of every plugin that bundles this file line up beside the power, ordered by
    /// priority and then by id. Create one slot per ability and update it each tick:
    ///
    ///     private readonly AbilitySlot _slot = new AbilitySlot("MyMod.MyAbility", SlotPriority.MyAbility);
    ///
    /// IsShown tells whether the slot is currently up.
    internal sealed class AbilitySlot
    {
        /// Name prefix of a slot's root, followed by its priority, the separator and its id.
        public const string NamePrefix = "AbilityKit_Slot|";

        /// Name prefix of a marker that hides the names while it exists, followed by its owner.
        public const string HideNamesPrefix = "AbilityKit_HideNames|";

        /// Separates the fields of a slot's name.
        private const char NameSeparator = '|';

        /// Space between icons.
        private const float IconGap = 8f;

        /// How much wider than the icon a name may be.
        private const float NameExtra = 18f;

        /// Space between names.
        private const float NameGap = 4f;

        /// Padding kept on each side of a name.
        private const float NamePadding = 3f;

        /// Smallest font size a name may shrink to, as part of its full size.
        private const float MinNameScale = 0.55f;

        /// Localised text the HUD shows for a ready power.
        public static string ReadyText => Localization.instance.Localize("$hud_ready");

        /// Thickness of the cross's bars.
        private const float CrossThickness = 4f;

        /// How far the cross is inset from the icon's edges, as part of its side.
        private const float CrossInsetPart = 0.25f;

        /// Icon tint while on cooldown.
        private readonly static Color CooldownColor = new(1, 0, 1, 0);

        /// Scratch list of the slots in the row.
        private static readonly List<(int Priority, string Id, RectTransform Root)> Row = new();

        /// Last text and width each name was fitted for.
        private static readonly Dictionary<TMP_Text, (string, float)> Fitted = new();

        /// <summary>
        /// Red of the cross's inner bars.
        /// </summary>
        private readonly static Color CrossColor = new Color(0.90f, 0.15f, 0.10f, 1f);
        private readonly string _id;
        private readonly int _priority;
        private RectTransform _root;
        private TMP_Text _name;
        private TMP_Text _text;
        private Image _icon;
        private GameObject _cross;
        /// <summary>
        /// Dark outline drawn under the red bars.
        /// </summary>
        private readonly static Color CrossEdge = new Color(0.10f, 0.05f, 0.03f, 0.85f);

        public AbilitySlot(string id, int priority)
        {
            // The separator is ours alone: an id carrying it would parse as two fields.
            _id = id.Replace(NameSeparator, '_');
            _priority = priority;
        }

        /// <summary>
        /// Same as the int constructor; the enum keeps the order of all known slots in one place.
        /// </summary>
        public AbilitySlot(string id, SlotPriority priority) : this(id, (int)priority)
        {
        }

        /// Whether the slot exists and is shown.
        public bool IsShown { get => _root && _root.gameObject.activeSelf; }

        /// Formats a remaining time the way status effects do.
        public static string TimeText(float seconds) => StatusEffect.GetTimeString(seconds, false, false);

        /// Updates the slot; call it each tick. The slot is created the first time it is shown.
        /// Ready leaves the icon untinted, crossed marks it with a red X.
        public void Update(Hud hud, bool show, Sprite icon, string name, string text, bool ready, bool crossed = false)
        {
            // Nothing is created for a slot that has never been shown.
            if (!_root)
            {
                if (!show)
                {
                    return;
                }

                Create(hud);
            }

            // Changes the active state only when it differs, so an unchanged slot causes no UI
            // rebuild.
            if (_root.gameObject.activeSelf != show)
            {
                _root.gameObject.SetActive(show);
            }

            if (!show)
            {
                return;
            }

            if (_icon.sprite != icon)
            {
                _icon.sprite = icon;
            }

            // The cooldown colour has zero alpha, so an icon on cooldown is not visible.
            _icon.color = ready ? Color.white : CooldownColor;
            if (_cross.activeSelf != crossed)
            {
                _cross.SetActive(crossed);
            }

            if (_name.text != name)
            {
                _name.text = name;
            }

            if (_text.text != text)
            {
                _text.text = text;
            }

            // Placed on every update, since other slots, the power or the hide markers may have
            // changed.
            Place(hud);
        }

        /// <summary>
        /// Hides or shows the names of the slots and of the HUD's power for one owner.
        /// The names stay hidden while any owner's marker exists.
        /// </summary>
        public static void SetNamesHidden(Hud hud, string owner, bool hidden)
        {
            var parent = hud.m_gpRoot.parent;
            // An owner containing the separator is given the same underscore replacement as slot
            // ids.
            var marker = HideNamesPrefix + owner.Replace(NameSeparator, '_');
            var found = parent.Find(marker);
            if (hidden && !found)
            {
                // The marker only has to exist, so it is kept inactive.
                var go = new GameObject(marker, typeof(RectTransform));
                go.SetActive(false);
                go.transform.SetParent(parent, false);
            }
            else if (!hidden && found)
            {
                // Destroyed right away so that the check just below no longer sees the marker.
                UnityEngine.Object.DestroyImmediate(found.gameObject);
            }

            // The power name is shown again only when no owner's marker is left.
            ShowPowerName(hud, !NamesHidden(parent));
        }

        /// Positions the slot in the row and fits the names.
        private void Place(Hud hud)
        {
            var gpRoot = hud.m_gpRoot;
            var parent = gpRoot.parent;
            // Row is shared by all slots; it is cleared before and after each use so no entries
            // carry over.
            Row.Clear();
            foreach (Transform child in parent)
            {
                // Inactive slots take no place in the row, so the others close up.
                if (!child.gameObject.activeSelf || child as RectTransform is not { } rect)
                {
                    continue;
                }

                if (TryParse(child.name, out var priority, out var id))
                {
                    Row.Add((priority, id, rect));
                }
            }

            Row.Sort((a, b) => Compare(a.Priority, a.Id, b.Priority, b.Id));
            // When the power itself is shown it holds index 0 and slots begin at 1; with it hidden
            // the first slot takes its place.
            var index = gpRoot.gameObject.activeSelf ? 1 : 0;
            var inRow = index;
            foreach (var (_, _, rect) in Row)
            {
                if (rect == _root)
                {
                    inRow = index;
                }

                index++;
            }

            Row.Clear();
            var hideNames = NamesHidden(parent);
            ShowPowerName(hud, !hideNames);
            // The comparison is true exactly when the name's state disagrees with the wanted one.
            if (_name.gameObject.activeSelf == hideNames)
            {
                _name.gameObject.SetActive(!hideNames);
            }

            var source = hud.m_gpIcon.rectTransform;
            var icon = Width(source, parent);
            // Example: a 60-wide icon gives names 78 units.
            var name = icon + NameExtra;
            if (!hideNames)
            {
                FitName(hud.m_gpName, name, parent);
                FitName(_name, name, parent);
            }

            // With names shown, slots are spaced wide enough for the names too.
            var gap = hideNames ? icon + IconGap : Mathf.Max(icon + IconGap, name + NameGap);
            _root.anchoredPosition = gpRoot.anchoredPosition + new Vector2(inRow * gap, 0f);
        }

        private static bool NamesHidden(Transform parent)
        {
            foreach (Transform child in parent)
            {
                if (child.name.StartsWith(HideNamesPrefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
        private static void ShowPowerName(Hud hud, bool show)
        {
            // A name that is the root itself would take the whole element with it.
            var name = hud.m_gpName.gameObject;
            // The power element may use a single object for both.
            if (name == hud.m_gpRoot.gameObject)
            {
                return;
            }

            if (name.activeSelf != show)
            {
                name.SetActive(show);
            }
        }

        /// Fits a name into the given width, shrinking its font when it is too long.
        private static void FitName(TMP_Text name, float width, Transform parent)
        {
            var rect = name.rectTransform;
            // Turns the width from parent units into the name's own units; scales are clamped so a
            // zero scale never divides.
            var target = width * Mathf.Max(parent.lossyScale.x, 0.0001f) / Mathf.Max(rect.lossyScale.x, 0.0001f);
            // Differences under half a unit are ignored so layout does not churn.
            if (Mathf.Abs(rect.rect.width - target) > 0.5f)
            {
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target);
            }

            if (!IsFitted(name))
            {
                Prepare(name);
            }

            // Same text and width as the last fit: the font size already computed still holds.
            if (Fitted.TryGetValue(name, out var last) && last.Item1 == name.text && Mathf.Abs(last.Item2 - target) < 0.5f)
            {
                return;
            }

            // Drop the entries of destroyed names once the table grows.
            if (Fitted.Count > 32)
            {
                foreach (var stale in new List<TMP_Text>(Fitted.Keys))
                {
                    if (!stale)
                    {
                        Fitted.Remove(stale);
                    }
                }
            }

            Fitted[name] = (name.text, target);

            var limit = name.fontSizeMax;
            name.fontSize = limit;

            // Padding shrinks as a share of the width, then the text's horizontal margins are
            // removed.
            var inner = target * (1f - NamePadding * 2f / width) - name.margin.x - name.margin.z;
            var preferred = name.GetPreferredValues(name.text).x;
            // Shrink to fit, but not below the minimum scale.
            float fit = preferred > inner && preferred > 0f ? limit * inner / preferred : limit;

            // With limit 20, the size never drops below 11.
            name.fontSize = Mathf.Max(fit, limit * MinNameScale);
        }

        /// <summary>
        /// Whether the name still carries the settings Prepare gave it; something else may have changed them since.
        /// </summary>
        private static bool IsFitted(TMP_Text name) =>
            !name.enableAutoSizing && name.textWrappingMode == TextWrappingModes.NoWrap
            && name.verticalAlignment == VerticalAlignmentOptions.Bottom
            && Mathf.Approximately(name.fontSizeMin, name.fontSizeMax * MinNameScale);

        /// Sets a name up for fitting: a single line at a fixed size, bottom aligned,
        /// with its margin raised so the text stays where it was drawn before.
        private static void Prepare(TMP_Text name)
        {
            // An auto-sized name is pinned at its largest size.
            var size = name.enableAutoSizing ? name.fontSizeMax : name.fontSize;
            name.enableAutoSizing = false;
            name.fontSize = size;
            // Height of a single line of text at this size.
            var capBand = name.GetPreferredValues("A").y;
            // Empty vertical space left above a single line inside the margins.
            var slack = Mathf.Max(0f, name.rectTransform.rect.height - name.margin.y - name.margin.w - capBand);
            // The padding is the space that was below the text under its old alignment, so after
            // switching to bottom alignment the line stays where it was drawn.
            var pad = name.verticalAlignment switch
            {
                VerticalAlignmentOptions.Top => slack,
                VerticalAlignmentOptions.Bottom => 0f,
                _ => slack / 2f
            };

            var margin = name.margin;
            margin.w += pad;
            name.margin = margin;
            name.verticalAlignment = VerticalAlignmentOptions.Bottom;
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Overflow;
            // The min and max sizes are what IsFitted checks to recognise a name prepared here.
            name.fontSizeMax = size;
            name.fontSizeMin = size * MinNameScale;
        }

        /// Width of a rect in the parent's units.
        private static float Width(RectTransform rect, Transform parent)
        {
            // Brings the width into the parent's units; the parent scale is clamped away from
            // zero.
            return rect.rect.width * rect.lossyScale.x / Mathf.Max(parent.lossyScale.x, 0.0001f);
        }

        /// <summary>
        /// Orders slots by priority, then by id in ordinal order.
        /// </summary>
        private static int Compare(int priorityA, string idA, int priorityB, string idB)
        {
            return priorityA != priorityB ? priorityA.CompareTo(priorityB) : string.CompareOrdinal(idA, idB);
        }

        private static bool TryParse(string name, out int priority, out string id)
        {
            priority = 0;
            id = "";
            // A slot's name reads prefix, priority, separator, id, as built in Create.
            if (!name.StartsWith(NamePrefix, StringComparison.Ordinal))
            {
                return false;
            }

            string[] fields = name.Split(NameSeparator);
            // The prefix itself ends in the separator, so the fields come out as the prefix text,
            // then the priority, then the id.
            if (fields.Length < 3 || !int.TryParse(fields[1], out priority))
            {
                return false;
            }

            id = fields[2];
            return true;
        }
        private void Create(Hud hud)
        {
            RectTransform original = hud.m_gpRoot;
            // The slot is a copy of the HUD's power element, so it wears the same frame.
            var go = UnityEngine.Object.Instantiate(original.gameObject, original.parent);
            // The name carries the priority and id so slots of other plugins can be found and
            // ordered without sharing code.
            go.name = $"{NamePrefix}{_priority}{NameSeparator}{_id}";
            _root = (RectTransform)go.transform;
            // Parts of the copy are found by the same path they have under the original.
            _name = Find(original, hud.m_gpName, _root);
            _text = Find(original, hud.m_gpCooldown, _root);
            _icon = Find(original, hud.m_gpIcon, _root);
            foreach (var handler in go.GetComponentsInChildren<UIInputHandler>(true))
            {
                // The copy has no actions of its own.
                handler.enabled = false;
            }

            // The cross is sized from the icon as it is at creation time.
            _cross = CreateCross(_icon.rectTransform);
            _cross.SetActive(false);
        }

        private static GameObject CreateCross(RectTransform icon)
        {
            var side = Mathf.Min(icon.rect.width, icon.rect.height);
            var inset = side * CrossInsetPart;
            var cross = new GameObject("Cross", typeof(RectTransform));
            cross.transform.SetParent(icon, false);
            var rect = (RectTransform)cross.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);

            // The bars span the diagonals of the inset square.
            var reach = (side - inset * 2f) * 1.41f;
            foreach (var angle in new[] { 45f, -45f })
            {
                // Outline bars are drawn first, longer and thicker, so the red bars drawn after
                // lie on top.
                Bar(rect, angle, reach + 3f, 7f, CrossEdge);
            }

            foreach (var angle in new[] { 45f, -45f })
            {
                Bar(rect, angle, reach, CrossThickness, CrossColor);
            }

            return cross;
        }

        private static void Bar(RectTransform parent, float angle, float length, float thickness, Color color)
        {
            var go = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var bar = (RectTransform)go.transform;
            bar.anchorMin = bar.anchorMax = bar.pivot = new Vector2(0.5f, 0.5f);
            bar.sizeDelta = new Vector2(length, thickness);
            bar.localRotation = Quaternion.Euler(0f, 0f, angle);
            var image = go.GetComponent<Image>();
            image.color = color;
            // The bars do not take pointer hits.
            image.raycastTarget = false;
        }
        private static T Find<T>(Transform root, T original, Transform copy) where T : Component
        {
            string path = PathOf(root, original);
            // An empty path means the component sits on the root itself.
            return path.Length == 0
                ? copy.GetComponent<T>()
                : copy.Find(path).GetComponent<T>();
        }

        private static string PathOf(Transform root, Component child)
        {
            string path = "";
            // The child is expected to lie under the root; the path runs from just below the root
            // down to the child.
            for (Transform step = child.transform; step != root; step = step.parent)
            {
                path = path.Length == 0 ? step.name : step.name + "/" + path;
            }

            return path;
        }
    }
}
