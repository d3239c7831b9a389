using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace FenriRo.Presentation.Hub.Pages
{
    // Decides which control a bound plugin setting renders as, converts between a
    // setting's underlying value and its editable text, clamps typed numbers to a
    // slider's range, and reads a setting's attribute flags, all without Unity or a
    // live page. The color, the shortcut, and the key code are matched by their
    // type names, and the attribute flags are read reflectively by field or
    // property name.
    internal static class ConfigControlMap
    {
        // The ConfigurationManagerAttributes fields the body reads for a setting.
        private const string BrowsableName = "Browsable";
        private const string AdminOnlyName = "IsAdminOnly";
        private const string ReadOnlyName = "ReadOnly";

        // The special value types matched by their framework type name.
        private const string ColorTypeName = "UnityEngine.Color";
        private const string KeyCodeTypeName = "UnityEngine.KeyCode";
        private const string ShortcutTypeName = "BepInEx.Configuration.KeyboardShortcut";

        // The control for a setting value type. A string with a value list is a
        // dropdown of those values; a number with a range is a slider, otherwise a
        // numeric field; enums, key codes, and shortcuts have their own pickers.
        // Anything else reports Unsupported so the caller skips the setting rather
        // than half-rendering it.
        public static ControlKind Classify(Type valueType, bool hasRange, bool hasList)
        {
            if (valueType == null)
            {
                return ControlKind.Unsupported;
            }
            // Order matters: key code and shortcut are tested before IsEnum, because KeyCode is
            // itself an enum and would otherwise land on the plain dropdown.
            if (valueType == typeof(bool))
            {
                return ControlKind.Toggle;
            }
            if (valueType.FullName == KeyCodeTypeName)
            {
                return ControlKind.Key;
            }
            if (valueType.FullName == ShortcutTypeName)
            {
                return ControlKind.Shortcut;
            }
            if (valueType.IsEnum)
            {
                return ControlKind.Dropdown;
            }
            if (valueType == typeof(string))
            {
                return hasList ? ControlKind.Dropdown : ControlKind.Text;
            }
            // A long is never a slider, even with a range; only int, float, and double take one.
            if (valueType == typeof(long))
            {
                return ControlKind.Number;
            }
            if (valueType == typeof(int) || valueType == typeof(float) || valueType == typeof(double))
            {
                return hasRange ? ControlKind.Slider : ControlKind.Number;
            }
            // Color is matched by full name, so a same-named type from any assembly qualifies.
            if (valueType.FullName == ColorTypeName)
            {
                return ControlKind.Color;
            }
            return ControlKind.Unsupported;
        }

        // True for the four numeric value types, which share the slider/number editor.
        public static bool IsNumber(Type valueType)
        {
            return valueType == typeof(int) || valueType == typeof(long)
                || valueType == typeof(float) || valueType == typeof(double);
        }

        // The editable text for a value: whole types print as integers, fractional
        // types with up to two decimals, enums and other types by ToString,
        // and a null value as empty.
        public static string Format(Type valueType, object value)
        {
            if (value == null)
            {
                return "";
            }
            if (!IsNumber(valueType))
            {
                return value.ToString();
            }
            if (IsWhole(valueType))
            {
                // Invariant culture keeps the minus sign and digits the same as those Parse
                // accepts.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            // Both float and double print through double; for example 0.125 becomes "0.13" and 2.0
            // becomes "2", so the field can show fewer digits than the stored value.
            return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);
        }

        // The readout format for a slider over a numeric type: whole numbers show no
        // decimals, fractional ones up to a hundredth.
        public static string SliderFormat(Type valueType)
        {
            return IsWhole(valueType) ? "0" : "0.##";
        }

        // Parses typed text back to a number of the target type (null for
        // non-numeric text); accepts a comma as the decimal separator, but a whole
        // number with a fraction, a fraction too large for the target, or Infinity and
        // NaN is refused.
        public static object Parse(Type valueType, string text)
        {
            if (!IsNumber(valueType) || text == null)
            {
                return null;
            }
            // Turning a comma into a point lets "1,5" read as 1.5; it also means a thousands
            // separator such as "1,000" reads as 1.0 for fractional types.
            string trimmed = text.Trim().Replace(',', '.');
            if (IsWhole(valueType))
            {
                // Whole types allow only a leading sign, so "1.5", "1e3", or "1,5" are refused
                // rather than truncated.
                return ParseWhole(valueType, trimmed);
            }
            double result;
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ||
                double.IsNaN(result) || double.IsInfinity(result))
            {
                return null;
            }
            if (valueType == typeof(float))
            {
                // A double beyond float's range is refused instead of becoming infinity; for
                // example 1e39 yields null.
                return Math.Abs(result) <= float.MaxValue ? (object)(float)result : null;
            }
            return result;
        }

        // Clamps a number to [min, max] and converts it to the target type (rounding
        // whole types, narrowing float).
        public static object Clamp(Type valueType, double value, double min, double max)
        {
            // Clamping happens before rounding, so a whole result can still sit half a step off a
            // fractional bound; Math.Round uses banker's rounding, so 2.5 becomes 2.
            double clamped = Math.Max(min, Math.Min(max, value));
            if (valueType == typeof(int))
            {
                return (int)Math.Round(clamped);
            }
            if (valueType == typeof(long))
            {
                return (long)Math.Round(clamped);
            }
            if (valueType == typeof(float))
            {
                // Narrowing to float can lose precision for values inside range, but cannot
                // overflow once clamped to a range that float covers.
                return (float)clamped;
            }
            return clamped;
        }

        // True when the tags hide the setting from a body that honours
        // Browsable = false; an absent Browsable leaves the setting shown, because
        // only an explicit Browsable = false hides the setting. A null enumerable shows.
        public static bool IsHidden(IEnumerable<object> tags)
        {
            // Compared to false explicitly so a null flag, meaning no decision, leaves the setting
            // shown.
            return Flag(tags, BrowsableName) == false;
        }

        // True when the tags mark the setting admin-only; an absent flag is treated as
        // not admin-only. A null enumerable is not admin-only.
        public static bool IsAdminOnly(IEnumerable<object> tags)
        {
            return Flag(tags, AdminOnlyName) == true;
        }

        // True when the tags mark the setting read-only, so the caller seats the value
        // as fixed text rather than an editable control; an absent flag leaves it
        // editable. A null enumerable is editable.
        public static bool IsReadOnly(IEnumerable<object> tags)
        {
            return Flag(tags, ReadOnlyName) == true;
        }

        // The first nullable bool a named member of any tag holds: the enumerable's
        // tags are searched in order for a member with that name, and the member's
        // value is the read. The member may be a public or non-public field or an
        // indexer-free property, and it decides only when it is a bool that holds a
        // value; a member that is not a bool, holds no value, sits in no tag, or an
        // absent or null enumerable is no decision, so null, and Browsable, IsAdminOnly,
        // and ReadOnly each take their default.
        private static bool? Flag(IEnumerable<object> tags, string name)
        {
            if (tags == null)
            {
                return null;
            }
            foreach (object tag in tags)
            {
                // A null tag is skipped, and the first tag that holds a bool decides, so a later
                // tag cannot override an earlier one.
                bool? value = tag == null ? null : MemberFlag(tag, name);
                if (value.HasValue)
                {
                    return value;
                }
            }
            return null;
        }

        // The nullable bool a tag's member of a name holds, read through whichever of a
        // field or an indexer-free property the tag declares under that name, either
        // public or non-public: nothing when no such member exists, when a property
        // takes indices, when the member is not a bool, or when the bool holds no
        // value.
        private static bool? MemberFlag(object tag, string name)
        {
            Type type = tag.GetType();
            // A field is preferred over a property of the same name; if the field is not a bool
            // the search stops here and the property is never consulted.
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field.GetValue(tag) as bool?;
            }
            PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // An indexed property is refused because GetValue without index arguments would throw.
            if (property == null || property.GetIndexParameters().Length != 0)
            {
                return null;
            }
            return property.GetValue(tag, null) as bool?;
        }

        private static bool IsWhole(Type valueType)
        {
            return valueType == typeof(int) || valueType == typeof(long);
        }

        private static object ParseWhole(Type valueType, string s)
        {
            long wide;
            if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out wide))
            {
                return null;
            }
            if (valueType == typeof(long))
            {
                return wide;
            }
            // A long outside the int range is refused rather than wrapped; for example 3000000000
            // yields null for an int setting.
            return wide >= int.MinValue && wide <= int.MaxValue ? (object)(int)wide : null;
        }
    }
}
