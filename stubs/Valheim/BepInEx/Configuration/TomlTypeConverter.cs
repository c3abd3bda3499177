// Stand-in for BepInEx 5's BepInEx.Configuration.TomlTypeConverter: the text form of setting values
// (bools lower case, numbers in the invariant culture, enums by name, strings as-is with line breaks
// and tabs escaped).
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only string, bool, enums and the types in IsNumber convert here; BepInEx also accepts
        /// types registered with TomlTypeConverter.AddConverter, which this stub lacks.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value);
            }
            if (valueType == typeof(bool))
            {
                return ((bool)value).ToString().ToLowerInvariant();
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            if (valueType == typeof(float))
            {
                return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
            }
            if (valueType == typeof(double))
            {
                return ((double)value).ToString(NumberFormatInfo.InvariantInfo);
            }
            if (valueType == typeof(decimal))
            {
                return ((decimal)value).ToString(NumberFormatInfo.InvariantInfo);
            }
            if (IsNumber(valueType))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                // A Windows path with single backslashes (D:\test) is taken as written.
                if (Regex.IsMatch(value, @"^""?\w:\\(?!\\)(?!.+\\\\)"))
                {
                    return value;
                }
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            if (valueType == typeof(float))
            {
                return float.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            if (valueType == typeof(double))
            {
                return double.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            if (valueType == typeof(decimal))
            {
                return decimal.Parse(value, NumberFormatInfo.InvariantInfo);
            }
            if (IsNumber(valueType))
            {
                return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
        }

        private static bool IsNumber(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte)
                || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort)
                || t == typeof(float) || t == typeof(double) || t == typeof(decimal);
        }

        /// <summary>
        /// Only line feed, carriage return, tab and null are escaped; backslashes and quote marks
        /// stay as they are, whereas BepInEx also escapes those.
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\0': sb.Append(@"\0"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only \n, \r, \t and \0 are decoded and other pairs stay as written; BepInEx also turns
        /// \\, \" and \' back into single characters.
        /// </summary>
        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[i + 1];
                    string repl = n == 'n' ? "\n" : n == 'r' ? "\r" : n == 't' ? "\t" : n == '0' ? "\0" : null;
                    if (repl != null)
                    {
                        sb.Append(repl);
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
