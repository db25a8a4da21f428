using System.Collections.Generic;
using LanleRel.ChestKit.Common;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanleRel.ChestKit.Ui;

/// <summary>
/// Greybox building blocks for the sorting panel: UI copies of the game's own buttons (and with them its shader and
/// sounds), tooltips that match the chest grid's, labels and crosses.
/// </summary>
internal static class UiParts
{
    /// <summary>
    /// Inset in pixels between the button edge and its icon on all four sides.
    /// </summary>
    public const float IconPadding = 7f;

    private static readonly Color CrossColor = new(0.9f, 0.15f, 0.1f, 1f);
    private static readonly Color CrossEdge = new(0.1f, 0.05f, 0.03f, 0.85f);
    private static readonly Color FallbackButton = new(0.15f, 0.12f, 0.1f, 0.9f);
    /// <summary>
    /// Shared scratch list reused by RemoveHints; it is cleared at the start and end of each call,
    /// so that method is not reentrant.
    /// </summary>
    private static readonly List<GameObject> Hints = [];

    private const float CrossThickness = 4f;
    /// <summary>
    /// Fraction of the button size left empty on each side of the cross; a 40 px button gives a 10
    /// px inset.
    /// </summary>
    private const float CrossInsetPart = 0.25f;

    /// <summary>
    /// The copy comes from the craft tab with all its children removed, so the icon and cross built
    /// here are the only content.
    /// </summary>
    public static IconButton CreateIconButton(InventoryGui gui, Transform parent, string name, float size,
        UnityAction onClick, GameObject? tooltipPrefab = null)
    {
        // Sound, hover colours, hint removal and the hidden child cleanup all live in the helpers.
        GameObject button = CopyButton(gui, gui.m_tabCraft, parent, name, false, out _);
        button.transform.As<RectTransform>().sizeDelta = new Vector2(size, size);

        Image icon = Child(button.transform, "Icon", IconPadding).gameObject.AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;

        // Built hidden; SetCrossed shows it when the option is off.
        GameObject cross = CreateCross(button.transform, size);
        cross.SetActive(false);

        Button component = button.GetComponent<Button>();
        component.onClick.AddListener(onClick);
        // The tooltip is null when no tooltip prefab could be found, and IconButton.SetTooltip
        // then does nothing.
        return new IconButton(component, icon, cross, AddTooltip(gui, button, tooltipPrefab));
    }

    public static TextButton CreateTextButton(InventoryGui gui, Transform parent, string name, string text,
        UnityAction onClick)
    {
        // The take-all button is preferred because it carries a text label; the craft tab is used
        // when it is missing.
        Button? source = gui.m_takeAllButton ? gui.m_takeAllButton : gui.m_tabCraft;
        GameObject button = CopyButton(gui, source, parent, name, true, out TMP_Text? label);
        if (label)
        {
            label!.text = text;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        Button component = button.GetComponent<Button>();
        component.onClick.AddListener(onClick);
        // The label is non-null here because CopyButton creates one whenever keepLabel is set and
        // none was found.
        return new TextButton(component, label!);
    }

    /// <summary>
    /// A working copy of a game button, with anything it shouldn't have removed. The copy keeps the source's sound
    /// and hover colours because it runs the game's <see cref="Button"/> and images, and it uses the same material as
    /// the source button.
    ///
    /// <remarks>
    /// Use this <see cref="GameObject"/> as a button slot that you can edit as you like.
    /// </remarks>
    /// </summary>
    private static GameObject CopyButton(InventoryGui gui, Button? source, Transform parent, string name,
        bool keepLabel, out TMP_Text? label)
    {
        label = null;
        GameObject button;
        if (source)
        {
            // Instantiate copies the whole hierarchy, including the gamepad prompts and hidden
            // children removed below.
            button = Object.Instantiate(source!.gameObject, parent);
            RemoveHints(button);
            // These components would keep resetting the label colour on hover and override
            // SetSelected's dimming.
            foreach (ButtonTextColor textColor in button.GetComponentsInChildren<ButtonTextColor>(true))
            {
                Object.Destroy(textColor);
            }

            if (keepLabel)
            {
                // Keep the source's label and its font.
                foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
                {
                    // Children destroyed earlier this frame still exist until the frame ends, so
                    // they must be skipped when picking the label.
                    if (text && !IsBeingRemoved(text.transform, button.transform))
                    {
                        label = text;
                        break;
                    }
                }
            }
            else
            {
                // Iterating the transform while destroying is fine because Object.Destroy defers
                // the actual removal to the end of the frame.
                foreach (Transform child in button.transform)
                {
                    Destroy(child.gameObject);
                }
            }
        }
        else
        {
            // Fallback when the game button is missing: a plain tinted square with no sound or
            // hover colours.
            button = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(parent, false);
            button.GetComponent<Image>().color = FallbackButton;
        }

        button.name = name;
        Unhide(button);
        // A label picked from a hidden child is gone once Unhide removes that child.
        if (label && IsBeingRemoved(label!.transform, button.transform))
        {
            label = null;
        }
        button.SetActive(true);

        RectTransform rect = button.transform.As<RectTransform>();
        // Centre anchors and pivot so the caller can place the copy with anchoredPosition and
        // sizeDelta regardless of the source layout.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;

        Button component = button.GetComponent<Button>();
        if (!button.TryGetComponent(out Image image))
        {
            image = button.AddComponent<Image>();
            if (source && source!.targetGraphic is Image sourceImage && sourceImage)
            {
                image.sprite = sourceImage.sprite;
                image.type = sourceImage.type;
                image.color = sourceImage.color;
            }
            else
            {
                image.color = FallbackButton;
            }
        }
        component.targetGraphic = image;
        // A fresh event drops every listener copied from the source, so a click cannot trigger the
        // game's own action.
        component.onClick = new Button.ButtonClickedEvent();
        component.interactable = true;

        // A label is wanted but the source had none, so make one.
        if (!label && keepLabel)
        {
            label = CreateText(gui, button.transform, "Label", 18f, Color.white, TextAlignmentOptions.Center);
            Stretch(label!.transform.As<RectTransform>(), 4f);
        }

        return button;
    }

    /// <summary>
    /// A duplicated button can keep <c>ChestKit_Hidden|</c> children and a hidden canvas group. Give the copy back
    /// its own alpha.
    /// </summary>
    public static void Unhide(GameObject copy)
    {
        // The source may sit in a faded-out panel; without this the copy would inherit zero alpha
        // and ignore clicks.
        if (copy.TryGetComponent(out CanvasGroup group))
        {
            group.alpha = 1f;
            group.blocksRaycasts = true;
            group.interactable = true;
        }

        foreach (Transform child in copy.transform)
        {
            // Ordinal comparison keeps the prefix match independent of the current culture.
            if (child.name.StartsWith("ChestKit_Hidden|", System.StringComparison.Ordinal))
            {
                Destroy(child.gameObject);
            }
        }
    }

    /// <summary>
    /// Keyboard and gamepad prompts belong to panels meant to be focused. The copies keep their art and lose the
    /// prompt.
    /// </summary>
    public static void RemoveHints(GameObject root)
    {
        // Hint objects are collected first and destroyed after the components, because a hint can
        // be shared by several components or nested in the root.
        Hints.Clear();
        foreach (UIGamePad pad in root.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint)
            {
                Hints.Add(pad.m_hint);
            }

            Object.Destroy(pad);
        }

        foreach (UIInputHint hint in root.GetComponentsInChildren<UIInputHint>(true))
        {
            if (hint.m_gamepadHint)
            {
                Hints.Add(hint.m_gamepadHint);
            }

            if (hint.m_mouseKeyboardHint)
            {
                Hints.Add(hint.m_mouseKeyboardHint);
            }

            if (hint.m_gamepadMouseHint)
            {
                Hints.Add(hint.m_gamepadMouseHint);
            }

            foreach (UIInputHint.InputLayoutElement extra in hint.m_inputLayoutSettings)
            {
                if (extra.m_hintObject)
                {
                    Hints.Add(extra.m_hintObject);
                }
            }

            Object.Destroy(hint);
        }

        foreach (GameObject hint in Hints)
        {
            // IsChildOf is also true for the root itself, so the extra check keeps the copy from
            // destroying itself.
            if (hint && hint.transform.IsChildOf(root.transform) && hint != root)
            {
                Destroy(hint);
            }
        }

        Hints.Clear();
    }

    private static bool IsBeingRemoved(Transform transform, Transform root)
    {
        // Destroy() hides and renames an object before Unity removes it at the end of the frame; skip those.
        for (Transform? current = transform; current && current != root; current = current.parent)
        {
            // The name suffix comes from the Destroy helper below; inactive objects without it are
            // kept, as they may simply be hidden.
            if (!current.gameObject.activeSelf && current.name.EndsWith("_removed", System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Deactivating right away hides the object this frame, and the suffix lets IsBeingRemoved
    /// recognise it before Unity deletes it.
    /// </summary>
    private static void Destroy(GameObject gameObject)
    {
        gameObject.SetActive(false);
        gameObject.name += "_removed";
        Object.Destroy(gameObject);
    }

    /// <summary>
    /// Uses the game's tooltip panel so the text looks like the one on the chest.
    /// </summary>
    public static UITooltip? AddTooltip(InventoryGui gui, GameObject target, GameObject? prefab = null)
    {
        if (!target.TryGetComponent(out UITooltip tooltip))
        {
            tooltip = target.AddComponent<UITooltip>();
        }

        // An explicit prefab wins; the craft button's prefab only fills in when none is set yet.
        if (prefab)
        {
            tooltip!.m_tooltipPrefab = prefab;
        }

        UITooltip? craft = gui.m_craftButton ? gui.m_craftButton.GetComponent<UITooltip>() : null;
        if (craft && !tooltip!.m_tooltipPrefab)
        {
            tooltip.m_tooltipPrefab = craft!.m_tooltipPrefab;
        }

        // Returns null when no prefab was found, so callers can tell the tooltip would never show.
        return tooltip!.m_tooltipPrefab ? tooltip : null;
    }

    /// <summary>
    /// The tooltip prefab of the inventory grid's item elements, and the grid's tooltip anchor.
    /// </summary>
    public static GameObject? ItemTooltipPrefab(InventoryGui gui, out RectTransform? anchor)
    {
        // The container grid is preferred so the tooltip matches the chest's; the player grid is
        // the fallback.
        InventoryGrid? grid = gui.m_containerGrid ? gui.m_containerGrid : gui.m_playerGrid;
        anchor = grid ? grid!.m_tooltipAnchor : null;
        UITooltip? item = grid && grid!.m_elementPrefab
            ? grid.m_elementPrefab.GetComponentInChildren<UITooltip>(true)
            : null;
        return item ? item!.m_tooltipPrefab : null;
    }

    public static TextMeshProUGUI CreateText(InventoryGui gui, Transform parent, string name, float size, Color color,
        TextAlignmentOptions alignment)
    {
        GameObject child = new(name, typeof(RectTransform));
        // The object stays inactive while the font is assigned so TextMeshPro does not set itself
        // up first with its default font.
        child.SetActive(false);
        child.transform.SetParent(parent, false);
        TextMeshProUGUI text = child.AddComponent<TextMeshProUGUI>();

        // The description text is UI text with the game's shared fonts; the container name is the fallback.
        TMP_Text? from = gui.m_recipeDecription ? gui.m_recipeDecription : gui.m_containerName;
        if (from)
        {
            text.font = from!.font!;
        }

        child.SetActive(true);
        if (from)
        {
            // The material is set after activation, once the component has built its default, so
            // the game's material is the one kept.
            text.fontSharedMaterial = from!.fontSharedMaterial!;
        }

        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.Normal;
        return text;
    }

    /// <summary>
    /// Two rotated bars drawn above the button's sprite.
    /// </summary>
    public static GameObject CreateCross(Transform button, float size)
    {
        // A red cross over a dark edge marks "none".
        float inset = size * CrossInsetPart;
        RectTransform root = Child(button, "Cross", inset);

        // Cross geometry uses the button's inner square.
        float length = (size - inset * 2f) * 1.41f;
        foreach (float angle in new[] { 45f, -45f })
        {
            // The dark bars are 3 px longer and thicker and drawn first, so they show as an
            // outline around the red bars.
            Bar(root, angle, length + 3f, CrossThickness + 3f, CrossEdge);
        }

        foreach (float angle in new[] { 45f, -45f })
        {
            Bar(root, angle, length, CrossThickness, CrossColor);
        }

        return root.gameObject;
    }

    private static void Bar(RectTransform parent, float angle, float length, float thickness, Color color)
    {
        GameObject gameObject =
            new("Bar", typeof(RectTransform), typeof(Image));
        gameObject.transform.SetParent(parent, false);
        RectTransform rect = gameObject.transform.As<RectTransform>();
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(length, thickness);
        rect.localRotation = Quaternion.Euler(0f, 0f, angle);
        Image image = gameObject.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    /// <summary>
    /// The transform as the kind it was made with; UI objects are made with a RectTransform.
    /// </summary>
    public static T As<T>(this Transform transform) where T : Transform => (T)transform;

    public static RectTransform Child(Transform parent, string name, float inset)
    {
        GameObject gameObject = new(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);
        RectTransform rect = gameObject.transform.As<RectTransform>();
        Stretch(rect, inset);
        return rect;
    }

    /// <summary>
    /// Fills the parent and leaves the inset on every side; a negative inset would grow past the
    /// parent.
    /// </summary>
    public static void Stretch(RectTransform rect, float inset)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
        ((Transform)rect).localScale = Vector3.one;
    }

    public static Sprite? FindSprite(string name)
    {
        // Icons come from the game's loaded assets.
        foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (sprite.name == name)
            {
                return sprite;
            }
        }

        return null;
    }

    /// <summary>A settings button sized like a toolbar button with an icon over it.</summary>
    public sealed class IconButton(Button button, Image icon, GameObject cross, UITooltip? tooltip)
    {
        public Button Button { get; } = button;
        public Image Icon { get; } = icon;
        public GameObject Cross { get; } = cross;
        public UITooltip? Tooltip { get; } = tooltip;
        public RectTransform? TooltipAnchor { get; set; }

        public RectTransform Rect => ((Component)Button).transform.As<RectTransform>();

        public void SetCrossed(bool crossed)
        {
            // Only writes on change, so calling this every frame does not keep activating the
            // object.
            if (Cross.activeSelf != crossed)
            {
                Cross.SetActive(crossed);
            }
        }

        public void SetTooltip(string topic, string text)
        {
            // Skipping unchanged text avoids rebuilding the tooltip each time this is called.
            if (!Tooltip || (Tooltip.m_topic == topic && Tooltip.m_text == text))
            {
                return;
            }

            Tooltip!.Set(topic, text, TooltipAnchor!, default);
        }
    }

    /// <summary>A toolbar text button whose label dims to 55% when it is not selected.</summary>
    public sealed class TextButton(Button button, TMP_Text label)
    {
        private const float DimmedPart = 0.55f;
        /// <summary>
        /// The original colour is captured once; dimming always starts from it, so repeated calls
        /// never darken further.
        /// </summary>
        private readonly Color _labelColor = label ? label.color : Color.white;
        public Button Button { get; } = button;
        public TMP_Text Label { get; } = label;

        public RectTransform Rect => ((Component)Button).transform.As<RectTransform>();

        public void SetSelected(bool selected)
        {
            if (!Label)
            {
                return;
            }

            Color color = selected
                ? _labelColor
                : new Color(_labelColor.r * DimmedPart, _labelColor.g * DimmedPart, _labelColor.b * DimmedPart,
                    _labelColor.a);
            if (Label.color != color)
            {
                Label.color = color;
            }
        }
    }
}
