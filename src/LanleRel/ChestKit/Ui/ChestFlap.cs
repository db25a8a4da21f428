using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace LanleRel.ChestKit.Ui;

/// <summary>
/// A small strip of icon buttons hung beside the top right corner of Valheim's container panel.
/// Every mod carrying ChestKit may own one; the flaps stand side by side outwards from the panel,
/// the lowest <see cref="FlapPriority"/> nearest to it.
/// </summary>
internal sealed class ChestFlap
{
    public const string FlapNamePrefix = "ChestKit_Flap|";

    // Space in pixels between the panel and the first flap, between flaps and between buttons.
    private const float Gap = 4f;

    private readonly string _name;
    private readonly int _columns;
    private readonly List<(string Name, UnityAction OnClick)> _specs = [];
    private readonly List<bool> _shown = [];
    private readonly List<UiParts.IconButton> _buttons = [];
    private RectTransform? _root;
    private float _size;

    /// <summary>
    /// The buttons fill <paramref name="columns"/> columns row by row, so 1 gives a single column.
    /// </summary>
    public ChestFlap(string modId, FlapPriority priority, int columns)
    {
        // The flaps of other mods are only known by their object names, so the priority is written
        // with a fixed width: an ordinal compare of two names then orders by priority, then mod id.
        _name = $"{FlapNamePrefix}{(int)priority:D5}|{modId}";
        _columns = Mathf.Max(1, columns);
    }

    // The built buttons in the order they were added; empty until the flap is first shown.
    public IReadOnlyList<UiParts.IconButton> Buttons => _buttons;

    public bool Exists => _root;
    public bool IsShown { get; private set; }
    public bool IsGrown { get; private set; }

    // The button is built on the next Update that shows the flap.
    public void AddButton(string name, UnityAction onClick)
    {
        _specs.Add((name, onClick));
        _shown.Add(true);
    }

    public void SetButtonShown(int index, bool shown)
    {
        if (index >= 0 && index < _shown.Count)
        {
            _shown[index] = shown;
        }
    }

    /// <summary>
    /// Called every frame. <paramref name="grown"/> lets the flap show all its buttons; a collapsed
    /// flap keeps only its last one. <paramref name="open"/> tells that a page of the flap's mod is
    /// open, which keeps the flap grown so the button that opened the page can close it again.
    /// </summary>
    public void Update(InventoryGui gui, bool shown, bool grown, bool open)
    {
        if (!shown || !gui.m_container)
        {
            IsShown = IsGrown = false;
            if (_root && _root!.gameObject.activeSelf)
            {
                _root.gameObject.SetActive(false);
            }

            return;
        }

        // A flap left on an earlier GUI, or destroyed with it, is built again on this one.
        if (!_root || _root!.parent != gui.m_container)
        {
            Clear();
            _size = PanelOverlay.ButtonSize(gui).y;
            GameObject root = new(_name, typeof(RectTransform));
            root.transform.SetParent(gui.m_container, false);
            _root = root.transform.As<RectTransform>();
            // Anchored to the panel's top right corner, growing rightwards and downwards from it.
            _root.anchorMin = _root.anchorMax = new Vector2(1f, 1f);
            _root.pivot = new Vector2(0f, 1f);
        }

        // Buttons added since the last build are made here, while the GUI is at hand.
        GameObject? prefab = UiParts.ItemTooltipPrefab(gui, out _);
        for (int i = _buttons.Count; i < _specs.Count; i++)
        {
            UiParts.IconButton button =
                UiParts.CreateIconButton(gui, _root, _specs[i].Name, _size, _specs[i].OnClick, prefab);
            button.Rect.anchorMin = button.Rect.anchorMax = new Vector2(0f, 1f);
            // The tooltip opens beside the button itself rather than beside the chest grid.
            button.TooltipAnchor = button.Rect;
            _buttons.Add(button);
        }

        IsShown = true;
        IsGrown = grown || open;
        if (!_root.gameObject.activeSelf)
        {
            _root.gameObject.SetActive(true);
        }

        Layout();
    }

    // Clear destroys everything built; the added buttons are kept and built again when next shown.
    public void Clear()
    {
        if (_root)
        {
            // Destroy waits for the frame's end; deactivating now makes other flaps skip it at once.
            _root!.gameObject.SetActive(false);
            Object.Destroy(_root.gameObject);
        }

        _root = null;
        _buttons.Clear();
        IsShown = IsGrown = false;
    }

    private void Layout()
    {
        float step = _size + Gap;
        int placed = 0;
        for (int i = 0; i < _buttons.Count; i++)
        {
            // The last button is the one that works without a page, so it stays when collapsed.
            bool visible = _shown[i] && (IsGrown || i == _buttons.Count - 1);
            GameObject button = _buttons[i].Button.gameObject;
            if (button.activeSelf != visible)
            {
                button.SetActive(visible);
            }

            if (visible)
            {
                // Hidden buttons leave no hole; the shown ones close up in reading order.
                float x = (placed % _columns * step) + (_size / 2), y = (placed / _columns * step) + (_size / 2);
                Set(_buttons[i].Rect, new Vector2(x, -y), _buttons[i].Rect.sizeDelta);
                placed++;
            }
        }

        int columns = Mathf.Min(placed, _columns);
        int rows = (placed + _columns - 1) / _columns;
        Vector2 size = new(Mathf.Max(0f, (columns * step) - Gap), Mathf.Max(0f, (rows * step) - Gap));

        // Each active flap sorting before this one takes its width and a gap nearer the panel.
        float left = Gap;
        foreach (Transform child in _root!.parent)
        {
            if (child == _root || !child.gameObject.activeSelf
                || !child.name.StartsWith(FlapNamePrefix, System.StringComparison.Ordinal)
                || string.CompareOrdinal(child.name, _root.name) >= 0)
            {
                continue;
            }

            float width = child.As<RectTransform>().rect.width;
            left += width > 0f ? width + Gap : 0f;
        }

        Set(_root, new Vector2(left, 0f), size);
    }

    // Set writes only changed values, so the layout run every frame does not dirty the rects.
    private static void Set(RectTransform rect, Vector2 position, Vector2 size)
    {
        if (rect.anchoredPosition != position)
        {
            rect.anchoredPosition = position;
        }

        if (rect.sizeDelta != size)
        {
            rect.sizeDelta = size;
        }
    }
}
