// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifier keys, read through Unity's Input,
// stored in a .cfg as "G" or "G + LeftShift".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // Modifier keys that, held but not part of the shortcut, keep it from firing.
        static readonly KeyCode[] BlockingKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt
        };

        readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this(new[] { mainKey }.Concat(modifiers).ToArray())
        {
            if (mainKey == KeyCode.None && modifiers.Any())
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
        }

        KeyboardShortcut(KeyCode[] keys)
        {
            _allKeys = keys.Length == 0 || keys[0] == KeyCode.None
                ? new[] { KeyCode.None }
                : new[] { keys[0] }.Concat(keys.Skip(1).Distinct().Where(k => k != keys[0]).OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>True in the frame the main key goes down while exactly the shortcut's modifiers are held.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            var keys = _allKeys;
            return Modifiers.All(Input.GetKey) && BlockingKeys.All(k => keys.Contains(k) || !Input.GetKey(k));
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                return new KeyboardShortcut(str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray());
            }
            catch (SystemException ex)
            {
                Logging.LogOutput.Core.LogError("Failed to read keybind from settings: " + ex.Message);
                return Empty;
            }
        }

        public string Serialize() => _allKeys == null ? string.Empty : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
