// Stand-in for BepInEx's TomlTypeConverter: turns setting values into the text of a .cfg line and
// back (invariant culture; Color as hex RRGGBBAA; strings escaped).
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types are accepted here, whereas BepInEx also converts other numeric types
        /// such as double and long, and types given converters through AddConverter.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum ||
            type == typeof(KeyboardShortcut) || type == typeof(Color);

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type == typeof(Color)) return ColorUtility.ToHtmlStringRGBA((Color)value);
            if (type.IsEnum) return value.ToString();
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type == typeof(Color)) return FromHex(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            throw new InvalidOperationException("Cannot convert to type " + type);
        }

        static Color FromHex(string s)
        {
            // Only 6 or 8 hex digits are read here, whereas BepInEx passes the text to
            // ColorUtility.TryParseHtmlString, which also takes other forms such as short hex.
            s = s.Trim('#', ' ');
            if (s.Length != 6 && s.Length != 8) throw new FormatException("not a colour: " + s);
            float Ch(int i) => int.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
            return new Color(Ch(0), Ch(1), Ch(2), s.Length == 8 ? Ch(3) : 1f);
        }

        const string Plain = "\0\a\b\t\n\v\f\r\'\\\"";
        const string Coded = "0abtnvfr'\\\"";

        static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
            {
                int i = Plain.IndexOf(c);
                if (i >= 0) sb.Append('\\').Append(Coded[i]);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int k = i + 1 < s.Length && s[i] == '\\' ? Coded.IndexOf(s[i + 1]) : -1;
                if (k >= 0) { sb.Append(Plain[k]); i++; }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
