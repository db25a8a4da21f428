using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LanleRel.ChestKit.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace LanleRel.ChestKit.Controls;

/// <summary>
/// Adds a row for each registered shortcut to the game's keyboard settings,
/// after the last row of the left column. Rebinds made there are written back
/// to the shortcut's config entry, keeping its modifiers.
/// </summary>
internal static class ControlsMenu
{
    /// <summary>
    /// The name PatchGuard uses to disable this feature after a failure.
    /// </summary>
    private const string Feature = "Controls menu shortcuts";

    private static Dictionary<string, KeyCode> _keyCodes;

    private sealed class Row
    {
        private readonly Func<string> _label;

        public Row(string name, Func<string> label, Func<ConfigEntry<KeyboardShortcut>> entry)
        {
            _label = label;
            Name = name;
            Entry = entry;
        }

        internal string Name { get; }

        /// <summary>
        /// The row's label; a name with an underscore shows the part before it
        /// as a small grey prefix.
        /// </summary>
        internal string Label
        {
            get
            {
                // A separator at index 0 or none at all gives the plain label. "Chest_Sort" shows
                // a grey "Chest ·" before the label.
                int separator = Name.IndexOf('_');
                return separator <= 0
                    ? _label()
                    : "<size=85%><color=#A8A8A8>" + Name.Substring(0, separator) + " ·</color></size> " + _label();
            }
        }

        internal Func<ConfigEntry<KeyboardShortcut>> Entry { get; }
    }

    private static readonly List<Row> Rows = new();

    /// <summary>
    /// A second registration under the same name is ignored.
    /// </summary>
    public static void Add(string name, Func<string> label, Func<ConfigEntry<KeyboardShortcut>> entry)
    {
        if (Rows.Exists(row => row.Name == name))
            return;
        Rows.Add(new Row(name, label, entry));
    }

    internal static void Patch(Harmony harmony)
    {
        System.Type panel = typeof(KeyboardMouseSettings);
        harmony.Patch(AccessTools.Method(panel, nameof(KeyboardMouseSettings.Initialize)),
            prefix: new HarmonyMethod(typeof(ControlsMenu), nameof(InitializePrefix)));
        harmony.Patch(AccessTools.Method(panel, nameof(KeyboardMouseSettings.UpdateBindings)),
            postfix: new HarmonyMethod(typeof(ControlsMenu), nameof(UpdateBindingsPostfix)));
        harmony.Patch(AccessTools.Method(panel, nameof(KeyboardMouseSettings.OnOkAsync)),
            postfix: new HarmonyMethod(typeof(ControlsMenu), nameof(OkPostfix)));
        harmony.Patch(AccessTools.Method(panel, nameof(KeyboardMouseSettings.ResetBindings)),
            postfix: new HarmonyMethod(typeof(ControlsMenu), nameof(ResetPostfix)));
    }

    /// <summary>
    /// Prefix: the rows are in m_keys and their buttons bound before the panel's own Initialize
    /// runs.
    /// </summary>
    private static void InitializePrefix(KeyboardMouseSettings __instance) =>
        Guard(() => AddRows(__instance));

    private static void UpdateBindingsPostfix(KeyboardMouseSettings __instance) =>
        Guard(() =>
        {
            Arrange(__instance);
            UpdateLabels(__instance);
        });

    private static void OkPostfix() => Guard(Save);
    private static void ResetPostfix(KeyboardMouseSettings __instance) => Guard(() => Reset(__instance));

    private static void Guard(Action action)
    {
        // Does nothing without rows or once the feature is disabled. An exception is handed to
        // PatchGuard and doesn't reach the game's method.
        if (Rows.Count == 0 || PatchGuard.IsDisabled(Feature))
            return;

        try
        {
            action();
        }
        catch (Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    /// <summary>
    /// Binds each row's button to its configured key and copies the last
    /// left-column row of the panel once per row.
    /// </summary>
    private static void AddRows(KeyboardMouseSettings settings)
    {
        ZInput input = ZInput.instance;
        if (input == null)
            return;
        foreach (Row row in Rows)
            Button(input, row.Name).Rebind(PathFor(row.Entry().Value.MainKey));

        List<KeySetting> keys = settings.m_keys;
        // All rows are added together, so finding the first one means they are already there. This
        // keeps a repeated Initialize from duplicating rows.
        if (keys.Count == 0 || keys.Exists(key => key.m_keyName == Rows[0].Name))
            return;

        // The clamp keeps columnRows - 1 a valid index for the template fallback below.
        int columnRows = Mathf.Clamp(settings.m_keyRows, 1, keys.Count);
        int lastLeft = keys.FindLastIndex(key => IsShown(key) && IsLeftColumn(key));
        KeySetting template = keys[lastLeft >= 0 ? lastLeft : columnRows - 1];
        int firstSibling = template.m_keyTransform.GetSiblingIndex() + 1; // after last left-column row

        for (int i = 0; i < Rows.Count; i++)
        {
            RectTransform added = UnityEngine.Object.Instantiate(template.m_keyTransform, template.m_keyTransform.parent);
            added.name = Rows[i].Name;
            // Copies sit one after another directly after the template.
            added.SetSiblingIndex(firstSibling + i);

            Transform label = added.Find("Label");
            if (label && label.TryGetComponent(out TMP_Text text))
            {
                text.richText = true;
                text.text = Rows[i].Label;
            }

            // Entries go right after the first m_keyRows keys. Arrange later sorts the list by
            // column anyway.
            keys.Insert(columnRows + i, new KeySetting
            {
                m_keyName = Rows[i].Name,
                m_keyTransform = added,
                // the template's array may be null
                m_blockedButtons = template.m_blockedButtons ?? Array.Empty<KeyCode>()
            });
        }

        // Counts the added rows as part of the left column.
        settings.m_keyRows += Rows.Count;
    }

    /// <summary>
    /// Puts the shortcut's modifiers in front of the key the button shows,
    /// Ctrl + V and not just V.
    /// </summary>
    private static void UpdateLabels(KeyboardMouseSettings settings)
    {
        foreach (KeySetting key in settings.m_keys)
        {
            Row row = Rows.Find(candidate => candidate.Name == key.m_keyName);
            if (row == null)
                continue;

            // the button's label: the key row's own first TMP_Text is the row name
            TMP_Text button = key.m_keyTransform.GetComponentInChildren<Button>().GetComponentInChildren<TMP_Text>();
            // An unbound button shows no text and gets no modifiers.
            if (button.text.Length == 0)
                continue;

            // Each modifier is put in front, so the list is walked backwards to keep its order.
            // Modifiers A, B on key V read "A + B + V".
            foreach (KeyCode modifier in Modifiers(row.Entry().Value, KeyCode.None).Reverse())
                button.text = modifier.KeyName() + " + " + button.text;
        }
    }

    /// <summary>
    /// Writes keys rebound in the panel back to the rows' config entries,
    /// keeping the modifiers they had.
    /// </summary>
    private static void Save()
    {
        ZInput input = ZInput.instance;
        if (input == null)
            return;
        foreach (Row row in Rows)
        {
            if (!input.m_buttons.TryGetValue(row.Name, out ZInput.ButtonDef button))
                continue;
            // Keys with no keyboard or mouse KeyCode leave the entry unchanged. An empty path
            // unbinds.
            if (!TryKeyFor(button.GetActionPath(useCurrent: true), out KeyCode key))
                continue;

            ConfigEntry<KeyboardShortcut> entry = row.Entry();
            // An unchanged main key doesn't rewrite the entry, so its modifiers and file stay as
            // they were.
            if (key == entry.Value.MainKey)
                continue;
            // The new key is dropped from the modifiers. Ctrl + V rebound to Ctrl gives Ctrl
            // alone, not Ctrl + Ctrl.
            entry.Value = key == KeyCode.None
                ? KeyboardShortcut.Empty
                : new KeyboardShortcut(key, Modifiers(entry.Value, key).ToArray());
        }
    }

    /// <summary>
    /// Rebinds the rows' buttons, and sets their entries, to their config
    /// defaults when the game's bindings are reset, then refreshes the panel.
    /// </summary>
    private static void Reset(KeyboardMouseSettings settings)
    {
        ZInput input = ZInput.instance;
        if (input == null)
            return;
        foreach (Row row in Rows)
        {
            Button(input, row.Name).Rebind(PathFor(((KeyboardShortcut)row.Entry().DefaultValue).MainKey));
            // The default's modifiers come back too; Save keeps the ones the entry has.
            row.Entry().Value = (KeyboardShortcut)row.Entry().DefaultValue;
        }
        // This runs the UpdateBindings postfix again, which rearranges the rows and adds modifiers
        // to their labels.
        settings.UpdateBindings();
    }

    /// <summary>
    /// The ZInput button for a row, created and subscribed the first time.
    /// </summary>
    private static ZInput.ButtonDef Button(ZInput input, string name)
    {
        if (input.m_buttons.TryGetValue(name, out ZInput.ButtonDef button))
            return button;

        // The button is stored before subscribing. Later calls return it, so each name is
        // subscribed once.
        button = new ZInput.ButtonDef(name, "", null, (ZInput.InputSource)170, false, true);
        input.m_buttons.Add(name, button);
        input.SubscribeButton(button);
        return button;
    }

    /// <summary>
    /// The shortcut's modifiers, without the main key.
    /// </summary>
    private static IEnumerable<KeyCode> Modifiers(KeyboardShortcut shortcut, KeyCode mainKey) =>
        shortcut.Modifiers.Where(modifier => modifier != mainKey);

    /// <summary>
    /// ZInput's binding path for a key; None gives an empty path.
    /// </summary>
    private static string PathFor(KeyCode key) =>
        key == KeyCode.None ? "" : ZInput.KeyCodeToPath(key);

    /// <summary>
    /// An empty path means unbound and succeeds with KeyCode.None.
    /// </summary>
    static bool TryKeyFor(string path, out KeyCode key)
    {
        if (string.IsNullOrEmpty(path))
        {
            key = KeyCode.None;
            return true;
        }

        if (_keyCodes == null)
        {
            // every keyboard and mouse key, through the game's own table in the
            // other direction; keys without a path are left out
            _keyCodes = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyCode candidate in Enum.GetValues(typeof(KeyCode)))
                if (candidate != KeyCode.None && candidate < KeyCode.JoystickButton0)
                {
                    string known = ZInput.KeyCodeToPath(candidate);
                    // Enum.GetValues is sorted by value, so when two keys share a path the lower
                    // value is kept.
                    if (!known.EndsWith("/None") && !_keyCodes.ContainsKey(known))
                        _keyCodes[known] = candidate;
                }
        }
        return _keyCodes.TryGetValue(path, out key);
    }

    /// <summary>
    /// Orders the keys left column first, then the right column, then the
    /// hidden ones, restacks the column's rows in that order and fits the
    /// grid to the taller column.
    /// </summary>
    private static void Arrange(KeyboardMouseSettings settings)
    {
        List<KeySetting> keys = settings.m_keys;
        if (keys.Count < 2)
            return;

        List<KeySetting> shown = keys.FindAll(key => IsShown(key) && IsLeftColumn(key));
        List<KeySetting> wrapped = keys.FindAll(key => IsShown(key) && !IsLeftColumn(key));
        List<KeySetting> hidden = keys.FindAll(key => !IsShown(key));
        // A layout with only one shown column is left as the game built it.
        if (shown.Count == 0 || wrapped.Count == 0)
            return;

        Transform column = keys[0].m_keyTransform.parent;

        // the rows restack from the first sibling index any of them had
        int from = int.MaxValue;
        foreach (KeySetting key in keys)
            if (key.m_keyTransform.parent == column)
                from = Mathf.Min(from, key.m_keyTransform.GetSiblingIndex());

        keys.Clear();
        keys.AddRange(shown);
        keys.AddRange(wrapped);
        keys.AddRange(hidden);

        // Only rows under the shared parent move. Hidden rows end up last.
        foreach (KeySetting key in keys)
            if (key.m_keyTransform.parent == column)
                key.m_keyTransform.SetSiblingIndex(from++);

        int visible = Mathf.Max(shown.Count, wrapped.Count);
        // The grid needs as many rows as the taller column.
        settings.m_keyRows = visible;

        FitGrid(column, visible);
    }

    private static bool IsShown(KeySetting key) =>
        key.m_keyTransform && key.m_keyTransform.gameObject.activeSelf;

    /// <summary>
    /// A row whose label sits left of its button; rows without either count
    /// as left column.
    /// </summary>
    private static bool IsLeftColumn(KeySetting key)
    {
        RectTransform rect = key.m_keyTransform;
        Transform label = rect.Find("Label");
        Transform button = rect.Find("Button");
        if (!label || !button)
            return true;

        // Local x compares the two children inside the same row.
        return label.localPosition.x < button.localPosition.x;
    }

    /// <summary>
    /// Sizes the grid's height to hold the given number of rows.
    /// </summary>
    private static void FitGrid(Transform grid, int rows)
    {
        if (grid is not RectTransform rect ||
            !grid.TryGetComponent(out GridLayoutGroup layout))
            return;

        // With padding 10 in total, cell height 40, spacing 5 and 3 rows: 10 + 120 + 10 = 140.
        float wanted = layout.padding.vertical + rows * layout.cellSize.y + (rows - 1) * layout.spacing.y;
        if (!Mathf.Approximately(rect.rect.height, wanted))
            rect.sizeDelta += new Vector2(0f, wanted - rect.rect.height);
    }
}
