// Stand-in for the mod loader's (BepInEx) keyboard shortcut setting and its text form in the config file.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // Modifiers keep their given order, and a None main key keeps them too; BepInEx sorts
            // modifiers by key code and keeps only None in that case, so Equals here can tell
            // apart shortcuts that BepInEx treats as equal.
            keys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey)).Distinct().ToArray();
        }

        public KeyCode MainKey { get { return keys == null || keys.Length == 0 ? KeyCode.None : keys[0]; } }
        public System.Collections.Generic.IEnumerable<KeyCode> Modifiers { get { return (keys ?? Array.Empty<KeyCode>()).Skip(1); } }

        // Down follows the main key while every modifier is held.
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }

        bool ModifiersHeld()
        {
            return Modifiers.All(k => Input.GetKey(k));
        }

        public string Serialize()
        {
            return string.Join(" + ", keys == null || keys.Length == 0 ? new[] { KeyCode.None } : keys);
        }

        // Keys separated by '+', spaces, ',', ';' or '|', case ignored; unknown text gives Empty.
        public static KeyboardShortcut Deserialize(string str)
        {
            var parts = (str ?? "").Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            var parsed = new KeyCode[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!Enum.TryParse(parts[i], true, out parsed[i]) || !Enum.IsDefined(typeof(KeyCode), parsed[i])) return Empty;
            return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : Serialize();
        }

        public bool Equals(KeyboardShortcut other) { return (keys ?? Array.Empty<KeyCode>()).SequenceEqual(other.keys ?? Array.Empty<KeyCode>()); }
        public override bool Equals(object obj) { return obj is KeyboardShortcut other && Equals(other); }
        public override int GetHashCode() { return keys == null ? 0 : keys.Aggregate(17, (h, k) => h * 31 + (int)k); }
    }

    // Text form of setting values: invariant culture, enums by name (read ignoring case), shortcuts as their keys.
    internal static class ConfigText
    {
        internal static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is KeyboardShortcut shortcut) return shortcut.Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = text ?? "";
            if (type == typeof(string))
            {
                var plain = new System.Text.StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char next = text[++i];
                        c = next == 'n' ? '\n' : next == 'r' ? '\r' : next;
                    }
                    plain.Append(c);
                }
                value = plain.ToString();
                return true;
            }
            if (type == typeof(KeyboardShortcut))
            {
                value = KeyboardShortcut.Deserialize(text);
                return true;
            }
            if (type.IsEnum) return Enum.TryParse(type, text.Trim(), true, out value);
            try
            {
                // Vector, quaternion and color types fail to parse here, though BepInEx's
                // converter reads them.
                value = Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception error) when (error is FormatException || error is OverflowException || error is InvalidCastException)
            {
                return false;
            }
        }
    }
}
