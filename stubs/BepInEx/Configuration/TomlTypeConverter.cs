// Stand-in for BepInEx's config value converters and KeyboardShortcut (a small working replacement); not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>Turns config values into the text of the .cfg file and back.</summary>
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ConvertToString(object value, Type valueType)
        {
            return value switch
            {
                null => "",
                string s => Escape(s),
                bool b => b ? "true" : "false",
                IFormattable f when !valueType.IsEnum && valueType != typeof(Color) => f.ToString(null, Inv),
                Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2"))),
                _ => value.ToString()
            };
        }

        /// <summary>The value of the text; throws when it does not parse.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, Inv);
            if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float, Inv);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(Color))
            {
                // RRGGBB or RRGGBBAA, with or without '#'.
                var hex = value.TrimStart('#');
                var n = uint.Parse(hex.Length == 6 ? hex + "FF" : hex, NumberStyles.HexNumber, Inv);
                return new Color((n >> 24) / 255f, (n >> 16 & 255) / 255f, (n >> 8 & 255) / 255f, (n & 255) / 255f);
            }
            return Convert.ChangeType(value, valueType, Inv);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    var c = s[++i];
                    sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>A main key with modifier keys, written "LeftControl + F6" (modifiers first).</summary>
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        /// <summary>Reads the text ToString writes; empty text is Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            // BepInEx's own Deserialize catches a key name that does not parse, logs an error and
            // returns Empty; in this stub Enum.Parse throws to the caller.
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[^1], keys[..^1]);
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(MainKey, _modifiers?.Length ?? 0);
    }
}
