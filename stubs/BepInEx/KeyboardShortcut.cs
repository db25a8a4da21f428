// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key plus held modifier keys, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Modifiers keep the order they were given in, so the same keys in another order
            // compare unequal. BepInEx sorts modifiers by key code.
            _modifiers = mainKey == KeyCode.None
                ? Array.Empty<KeyCode>()
                : (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name makes this stub throw FormatException, where BepInEx logs an error
        /// and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ParseKey)
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        private static KeyCode ParseKey(string name)
        {
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(key) || char.IsDigit(name[0]) && name.All(char.IsDigit))
            {
                throw new FormatException($"\"{name}\" is not a key name.");
            }
            return key;
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate(MainKey.GetHashCode(), (hash, k) => hash * 31 + k.GetHashCode());

        public static bool operator ==(KeyboardShortcut left, KeyboardShortcut right) => left.Equals(right);

        public static bool operator !=(KeyboardShortcut left, KeyboardShortcut right) => !left.Equals(right);
    }
}
