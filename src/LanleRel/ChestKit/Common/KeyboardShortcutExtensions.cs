/*
 * Extension helpers for BepInEx keyboard shortcuts: a press test that looks only at the Ctrl, Alt
 * and Shift keys beyond the shortcut's own keys, so other held keys such as movement do not block
 * it, and a readable label built from the game's key names.
 */
using BepInEx.Configuration;
using System.Linq;
using UnityEngine;

namespace LanleRel.ChestKit.Common
{
    internal static class KeyboardShortcutExtensions
    {
        private static readonly KeyCode[] ModifierKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftShift, KeyCode.RightShift };

        public static bool IsDownWhileMoving(this KeyboardShortcut shortcut)
        {
            KeyCode key = shortcut.MainKey;
            if (key == KeyCode.None || !Input.GetKeyDown(key))
            {
                return false;
            }

            KeyCode[] modifiers = shortcut.Modifiers.ToArray();
            if (!modifiers.All(Input.GetKey))
            {
                return false;
            }

            // A Ctrl, Alt or Shift held outside the shortcut blocks it. For example, Ctrl+Q fails
            // while Shift is also down, but Q pressed with W held still fires.
            return ModifierKeys.All(modifier => modifier == key || modifiers.Contains(modifier) || !Input.GetKey(modifier));
        }

        public static string DisplayName(this KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
            {
                return "";
            }

            string name = KeyName(shortcut.MainKey);
            // Modifiers are walked in reverse and each is prepended, so the label keeps their
            // stored order ahead of the main key.
            foreach (KeyCode modifier in shortcut.Modifiers.Reverse())
            {
                if (modifier != shortcut.MainKey)
                {
                    name = KeyName(modifier) + " + " + name;
                }
            }

            return name;
        }

        public static string KeyName(this KeyCode key)
        {
            string text = ZInput.KeyCodeToDisplayName(key);
            // Falls back to the enum name when the game gives no name or an untranslated $ token.
            return !string.IsNullOrEmpty(text) && !text.StartsWith("$") ? text : key.ToString();
        }
    }
}
