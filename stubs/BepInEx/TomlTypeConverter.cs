// Stand-in for BepInEx.Configuration.TomlTypeConverter: turns setting values into the .cfg file's text and back.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these types convert in the stub. BepInEx's converter also handles the other numeric
        /// types, double and decimal, and Unity vectors and quaternions.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum
            || type == typeof(KeyboardShortcut) || type == typeof(Color);

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType))
            {
                throw new InvalidOperationException($"No conversion for {valueType}.");
            }
            switch (value)
            {
                case null:
                    return "";
                case string text:
                    return Escape(text);
                case bool flag:
                    return flag ? "true" : "false";
                case IFormattable number when !valueType.IsEnum && valueType != typeof(Color):
                    return number.ToString(null, CultureInfo.InvariantCulture);
                case KeyboardShortcut shortcut:
                    return shortcut.Serialize();
                case Color color:
                    return string.Concat(new[] { color.r, color.g, color.b, color.a }
                        .Select(c => ((int)Math.Round(Math.Clamp(c, 0f, 1f) * 255f)).ToString("X2")));
                default:
                    return value.ToString();
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType))
            {
                throw new InvalidOperationException($"No conversion for {valueType}.");
            }
            string text = value?.Trim() ?? throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(text);
            if (valueType == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (valueType == typeof(Color)) return ParseColor(text);
            return ParseEnum(text, valueType);
        }

        private static object ParseEnum(string text, Type enumType)
        {
            if (!Enum.TryParse(enumType, text, true, out object parsed))
            {
                throw new FormatException($"\"{text}\" is not a value of {enumType.Name}.");
            }
            // A number that names no member, or flags outside the defined bits, is rejected here.
            // BepInEx parses enums with a plain case-insensitive Enum.Parse, which accepts such
            // numbers.
            long number = Convert.ToInt64(parsed);
            bool known = enumType.IsDefined(typeof(FlagsAttribute), false)
                ? (number & ~Enum.GetValues(enumType).Cast<object>().Aggregate(0L, (all, v) => all | Convert.ToInt64(v))) == 0
                : Enum.IsDefined(enumType, parsed);
            if (!known)
            {
                throw new FormatException($"\"{text}\" is not a value of {enumType.Name}.");
            }
            return parsed;
        }

        private static Color ParseColor(string text)
        {
            string hex = text.StartsWith('#') ? text.Substring(1) : text;
            if ((hex.Length != 6 && hex.Length != 8) || !hex.All(Uri.IsHexDigit))
            {
                throw new FormatException($"\"{text}\" is not a colour in RRGGBB or RRGGBBAA form.");
            }
            float Part(int index) => index * 2 < hex.Length ? int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
            return new Color(Part(0), Part(1), Part(2), Part(3));
        }

        /// <summary>
        /// Only backslash, newline, carriage return and tab are escaped here. BepInEx's escaping
        /// also covers quotes and other control characters.
        /// </summary>
        private static string Escape(string text)
        {
            var result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': result.Append(@"\\"); break;
                    case '\n': result.Append(@"\n"); break;
                    case '\r': result.Append(@"\r"); break;
                    case '\t': result.Append(@"\t"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case '\\': result.Append('\\'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append('\\').Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}
