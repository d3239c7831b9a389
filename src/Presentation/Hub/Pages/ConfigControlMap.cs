/*
 * Turns a config entry's value type, plus whether it has a range or a value list, into the kind of
 * editing control to show, and reads its Browsable, IsAdminOnly and ReadOnly flags from arbitrary
 * tag objects by reflection. For number entries it also converts between the stored value and the
 * edit text: Format writes the text, Parse reads it back and Clamp fits a value into a range.
 * IsNumber gates both Format and Parse, and IsWhole decides in each whether the int/long path or
 * the float/double path is taken. The flag readers share Flag, which walks the tags and asks
 * MemberFlag for each one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using FenriRo.Common;
using FenriRo.Core;

namespace FenriRo.Presentation.Hub.Pages
{
    /// <summary>
    /// Single source of truth for classifying a config entry into an editing control, its
    /// "Browsable" / "IsAdminOnly" / "ReadOnly" flags, and the number round-trip. No Unity dependency.
    /// </summary>
    internal static class ConfigControlMap
    {
        /// <summary>
        /// Tag members are found by these names, so any tag type that has a bool field or property
        /// with one of these names counts, whatever its class.
        /// </summary>
        private const string BrowsableName = "Browsable";
        private const string AdminOnlyName = "IsAdminOnly";
        private const string ReadOnlyName = "ReadOnly";

        /// <summary>
        /// Matched against Type.FullName rather than typeof, so these types are recognised without
        /// this class referencing their assemblies.
        /// </summary>
        private const string ColorTypeName = "UnityEngine.Color";
        private const string KeyCodeTypeName = "UnityEngine.KeyCode";
        private const string ShortcutTypeName = "BepInEx.Configuration.KeyboardShortcut";

        /// <summary>
        /// The result comes only from KindOf; the surrounding log calls do not affect it.
        /// </summary>
        public static ControlKind Classify(Type valueType, bool hasRange, bool hasList)
        {
            if (CoreLog.Due("ConfigControlMap.Classify", 2d))
            {
                ModLog.Every("ConfigControlMap.Classify", 2d, "ConfigControlMap.Classify(valueType=" + CoreLog.Shown(valueType) + ", hasRange=" + CoreLog.Shown(hasRange) + ", hasList=" + CoreLog.Shown(hasList) + ")");
            }
            ControlKind kind = KindOf(valueType, hasRange, hasList);
            if (CoreLog.Due("ConfigControlMap.Classify:kind", 2d))
            {
                ModLog.Every("ConfigControlMap.Classify:kind", 2d, "ConfigControlMap.Classify: returns " + CoreLog.Shown(kind));
            }
            return kind;
        }

        /// <summary>
        /// The order of the checks matters, because a type can pass more than one of them; the
        /// first match decides the control.
        /// </summary>
        private static ControlKind KindOf(Type t, bool hasRange, bool hasList)
        {
            ModLog.Every("ConfigControlMap.KindOf:90", 2d, "ConfigControlMap.KindOf");
            if (t == null) { return ControlKind.Unsupported; }
            if (t == typeof(bool)) { return ControlKind.Toggle; }
            // UnityEngine.KeyCode is an enum, so it has to be tested before IsEnum below, or it
            // would become a Dropdown instead of a Key control.
            if (t.FullName == KeyCodeTypeName) { return ControlKind.Key; }
            if (t.FullName == ShortcutTypeName) { return ControlKind.Shortcut; }
            if (t.IsEnum) { return ControlKind.Dropdown; }
            // A string with a value list becomes a Dropdown like an enum; without a list it
            // becomes free text.
            if (t == typeof(string)) { return hasList ? ControlKind.Dropdown : ControlKind.Text; }
            // long is always a plain number field, even when a range exists.
            if (t == typeof(long)) { return ControlKind.Number; }
            // Only these three types become a Slider, and only when a range is given; for example,
            // a float with a range gives Slider and a float without one gives Number.
            if (t == typeof(int) || t == typeof(float) || t == typeof(double))
            {
                return hasRange ? ControlKind.Slider : ControlKind.Number;
            }
            if (t.FullName == ColorTypeName) { return ControlKind.Color; }
            // Every other type ends here, including short, decimal and nullable numbers such as
            // int?, because none of them equals the exact types tested above.
            return ControlKind.Unsupported;
        }

        /// <summary>True for the numeric value types edited as a number or slider.</summary>
        public static bool IsNumber(Type valueType)
        {
            if (CoreLog.Due("ConfigControlMap.IsNumber", 2d))
            {
                ModLog.Every("ConfigControlMap.IsNumber", 2d, "ConfigControlMap.IsNumber(valueType=" + CoreLog.Shown(valueType) + ")");
            }
            // These are the same four types that KindOf turns into Number or Slider; any other
            // numeric type, such as short, is false and is handled as plain text by Format and
            // Parse.
            bool result = valueType == typeof(int) || valueType == typeof(long) || valueType == typeof(float) || valueType == typeof(double);
            if (CoreLog.Due("ConfigControlMap.IsNumber:64", 2d))
            {
                ModLog.Every("ConfigControlMap.IsNumber:64", 2d, "ConfigControlMap.IsNumber: returns " + CoreLog.Shown(result) + " (line 64)");
            }
            return result;
        }

        /// <summary>
        /// Renders a number value for the edit field. Whole-number types round-trip to an
        /// integer with no decimal point; floating-point types round-trip to two decimals,
        /// so a value change writes back the exact figure shown.
        /// </summary>
        public static string Format(Type valueType, object value)
        {
            if (CoreLog.Due("ConfigControlMap.Format", 2d))
            {
                ModLog.Every("ConfigControlMap.Format", 2d, "ConfigControlMap.Format(valueType=" + CoreLog.Shown(valueType) + ", value=" + CoreLog.Shown(value) + ")");
            }
            // Null becomes an empty field; a non-number value falls back to its own ToString, with
            // no culture handling.
            if (value == null || !IsNumber(valueType))
            {
                string plain = value == null ? "" : value.ToString();
                if (CoreLog.Due("ConfigControlMap.Format:71", 2d))
                {
                    ModLog.Every("ConfigControlMap.Format:71", 2d, "ConfigControlMap.Format: returns " + CoreLog.Shown(plain) + " (line 71)");
                }
                return plain;
            }
            if (IsWhole(valueType))
            {
                // Invariant culture gives no group separators and a '-' sign, so -1500 becomes
                // "-1500", which ParseWhole accepts unchanged.
                string whole = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (CoreLog.Due("ConfigControlMap.Format:72", 2d))
                {
                    ModLog.Every("ConfigControlMap.Format:72", 2d, "ConfigControlMap.Format: returns " + CoreLog.Shown(whole) + " (line 72)");
                }
                return whole;
            }
            // The value is widened to double and printed with at most two decimals and no trailing
            // zeros: 3.14159 becomes "3.14", 2.5 stays "2.5" and 2.0 becomes "2". A float such as
            // 0.1f widens to 0.100000001… but still prints as "0.1".
            string floating = Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);
            if (CoreLog.Due("ConfigControlMap.Format:73", 2d))
            {
                ModLog.Every("ConfigControlMap.Format:73", 2d, "ConfigControlMap.Format: returns " + CoreLog.Shown(floating) + " (line 73)");
            }
            return floating;
        }

        /// <summary>Slider readout format: "0" for whole types, "0.##" for floating types.</summary>
        public static string SliderFormat(Type valueType)
        {
            if (CoreLog.Due("ConfigControlMap.SliderFormat", 2d))
            {
                ModLog.Every("ConfigControlMap.SliderFormat", 2d, "ConfigControlMap.SliderFormat(valueType=" + CoreLog.Shown(valueType) + ")");
            }
            // Picks the pattern by IsWhole alone, so any type that is not int or long, numeric or
            // not, gets "0.##".
            string format = IsWhole(valueType) ? "0" : "0.##";
            if (CoreLog.Due("ConfigControlMap.SliderFormat:80", 2d))
            {
                ModLog.Every("ConfigControlMap.SliderFormat:80", 2d, "ConfigControlMap.SliderFormat: returns " + CoreLog.Shown(format) + " (line 80)");
            }
            return format;
        }

        /// <summary>Parses the edit field for a number type; returns null when unparseable/invalid.</summary>
        public static object Parse(Type valueType, string text)
        {
            if (CoreLog.Due("ConfigControlMap.Parse", 2d))
            {
                ModLog.Every("ConfigControlMap.Parse", 2d, "ConfigControlMap.Parse(valueType=" + CoreLog.Shown(valueType) + ", text=" + CoreLog.Shown(text) + ")");
            }
            // Non-number types and null text both return null, the same result as unparseable
            // text, so callers cannot tell these cases apart.
            if (!IsNumber(valueType) || text == null)
            {
                if (CoreLog.Due("ConfigControlMap.Parse:90", 2d))
                {
                    ModLog.Every("ConfigControlMap.Parse:90", 2d, "ConfigControlMap.Parse: returns null (line 90)");
                }
                return null;
            }
            // Invariant separator regardless of UI culture; ',' is accepted as a decimal-point
            // alias. Whole numbers allow only a leading sign, so "2,5" is not read as 25.
            string t = text.Trim().Replace(',', '.');
            if (IsWhole(valueType))
            {
                object whole = ParseWhole(valueType, t);
                if (CoreLog.Due("ConfigControlMap.Parse:92", 2d))
                {
                    ModLog.Every("ConfigControlMap.Parse:92", 2d, "ConfigControlMap.Parse: returns " + CoreLog.Shown(whole) + " (line 92)");
                }
                return whole;
            }
            double d;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, so "1e3" reads
            // as 1000. Because of the comma swap above, "1,000" reads as 1 for floating types. The
            // invariant culture also parses "NaN" and "Infinity", and the checks turn those into
            // null, as they do an overflow that comes back as infinity.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsNaN(d) || double.IsInfinity(d))
            {
                if (CoreLog.Due("ConfigControlMap.Parse:94", 2d))
                {
                    ModLog.Every("ConfigControlMap.Parse:94", 2d, "ConfigControlMap.Parse: returns null (line 94)");
                }
                return null;
            }
            // Only float or double can reach this point, because IsNumber passed and IsWhole
            // failed.
            object floating = ParseFloating(valueType, d);
            if (CoreLog.Due("ConfigControlMap.Parse:95", 2d))
            {
                ModLog.Every("ConfigControlMap.Parse:95", 2d, "ConfigControlMap.Parse: returns " + CoreLog.Shown(floating) + " (line 95)");
            }
            return floating;
        }

        // A double out of float range is rejected here; (float)d would silently saturate
        // to Infinity.
        private static object ParseFloating(Type valueType, double d)
        {
            object result = d;
            // For example, 1e39 fits a double but is above float.MaxValue, so a float entry gives
            // null while a double entry keeps the value.
            if (valueType == typeof(float)) { result = Math.Abs(d) > float.MaxValue ? null : (object)(float)d; }
            if (CoreLog.Due("ConfigControlMap.ParseFloating", 2d))
            {
                ModLog.Every("ConfigControlMap.ParseFloating", 2d, "ConfigControlMap.ParseFloating: returns " + CoreLog.Shown(result));
            }
            return result;
        }

        /// <summary>Clamps a number to [min, max], rounding whole types back to a whole number.</summary>
        public static object Clamp(Type valueType, double value, double min, double max)
        {
            if (CoreLog.Due("ConfigControlMap.Clamp", 2d))
            {
                ModLog.Every("ConfigControlMap.Clamp", 2d, "ConfigControlMap.Clamp(valueType=" + CoreLog.Shown(valueType) + ", value=" + CoreLog.Shown(value) + ", min=" + CoreLog.Shown(min) + ", max=" + CoreLog.Shown(max) + ")");
            }
            // The min bound is applied last, so if min is greater than max the result is min.
            double clamped = Math.Max(min, Math.Min(max, value));
            object result;
            string key;
            // The boxed result matches the entry's type for int, long and float; any other type
            // gets a double. Math.Round rounds half to even by default, so 2.5 gives 2 and 3.5
            // gives 4 for whole types.
            if (valueType == typeof(int)) { result = (int)Math.Round(clamped); key = "104"; }
            else if (valueType == typeof(long)) { result = (long)Math.Round(clamped); key = "105"; }
            else if (valueType == typeof(float)) { result = (float)clamped; key = "106"; }
            else { result = clamped; key = "107"; }
            if (CoreLog.Due("ConfigControlMap.Clamp:" + key, 2d))
            {
                ModLog.Every("ConfigControlMap.Clamp:" + key, 2d, "ConfigControlMap.Clamp: returns " + CoreLog.Shown(result) + " (line " + key + ")");
            }
            return result;
        }

        /// <summary>The entry is hidden only when "Browsable" reads false.</summary>
        public static bool IsHidden(IEnumerable<object> tags)
        {
            if (CoreLog.Due("ConfigControlMap.IsHidden", 2d))
            {
                ModLog.Every("ConfigControlMap.IsHidden", 2d, "ConfigControlMap.IsHidden(tags=" + CoreLog.Shown(tags) + ")");
            }
            // A missing flag (null) does not hide the entry; only an explicit false does.
            bool hidden = Flag(tags, BrowsableName) == false;
            if (CoreLog.Due("ConfigControlMap.IsHidden:114", 2d))
            {
                ModLog.Every("ConfigControlMap.IsHidden:114", 2d, "ConfigControlMap.IsHidden: returns " + CoreLog.Shown(hidden) + " (line 114)");
            }
            return hidden;
        }

        /// <summary>
        /// True only when the first bool IsAdminOnly found among the tags is true; no tags or no
        /// such member gives false.
        /// </summary>
        public static bool IsAdminOnly(IEnumerable<object> tags)
        {
            if (CoreLog.Due("ConfigControlMap.IsAdminOnly", 2d))
            {
                ModLog.Every("ConfigControlMap.IsAdminOnly", 2d, "ConfigControlMap.IsAdminOnly(tags=" + CoreLog.Shown(tags) + ")");
            }
            bool adminOnly = Flag(tags, AdminOnlyName) == true;
            if (CoreLog.Due("ConfigControlMap.IsAdminOnly:121", 2d))
            {
                ModLog.Every("ConfigControlMap.IsAdminOnly:121", 2d, "ConfigControlMap.IsAdminOnly: returns " + CoreLog.Shown(adminOnly) + " (line 121)");
            }
            return adminOnly;
        }

        /// <summary>
        /// Works like IsAdminOnly: the entry is read-only only when the first bool ReadOnly flag
        /// found is true.
        /// </summary>
        public static bool IsReadOnly(IEnumerable<object> tags)
        {
            if (CoreLog.Due("ConfigControlMap.IsReadOnly", 2d))
            {
                ModLog.Every("ConfigControlMap.IsReadOnly", 2d, "ConfigControlMap.IsReadOnly(tags=" + CoreLog.Shown(tags) + ")");
            }
            bool readOnly = Flag(tags, ReadOnlyName) == true;
            if (CoreLog.Due("ConfigControlMap.IsReadOnly:132", 2d))
            {
                ModLog.Every("ConfigControlMap.IsReadOnly:132", 2d, "ConfigControlMap.IsReadOnly: returns " + CoreLog.Shown(readOnly) + " (line 132)");
            }
            return readOnly;
        }

        /// <summary>
        /// Shared by Format, SliderFormat and Parse, so widening the set of whole types changes all
        /// three at once.
        /// </summary>
        private static bool IsWhole(Type valueType)
        {
            if (CoreLog.Due("ConfigControlMap.IsWhole", 2d))
            {
                ModLog.Every("ConfigControlMap.IsWhole", 2d, "ConfigControlMap.IsWhole(valueType=" + CoreLog.Shown(valueType) + ")");
            }
            bool whole = valueType == typeof(int) || valueType == typeof(long);
            if (CoreLog.Due("ConfigControlMap.IsWhole:162", 2d))
            {
                ModLog.Every("ConfigControlMap.IsWhole:162", 2d, "ConfigControlMap.IsWhole: returns " + CoreLog.Shown(whole) + " (line 162)");
            }
            return whole;
        }

        /// <summary>
        /// Every whole type is parsed as a long first, then narrowed for int, so the range check
        /// only has to be done once.
        /// </summary>
        private static object ParseWhole(Type valueType, string s)
        {
            if (CoreLog.Due("ConfigControlMap.ParseWhole", 2d))
            {
                ModLog.Every("ConfigControlMap.ParseWhole", 2d, "ConfigControlMap.ParseWhole(valueType=" + CoreLog.Shown(valueType) + ", s=" + CoreLog.Shown(s) + ")");
            }
            long l;
            // AllowLeadingSign permits nothing else: no decimal point, exponent, group separator
            // or surrounding space, which the caller has already trimmed. "+7" gives 7, while
            // "1.0" gives null.
            if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
            {
                if (CoreLog.Due("ConfigControlMap.ParseWhole:169", 2d))
                {
                    ModLog.Every("ConfigControlMap.ParseWhole:169", 2d, "ConfigControlMap.ParseWhole: returns null (line 169)");
                }
                return null;
            }
            if (valueType == typeof(long))
            {
                if (CoreLog.Due("ConfigControlMap.ParseWhole:170", 2d))
                {
                    ModLog.Every("ConfigControlMap.ParseWhole:170", 2d, "ConfigControlMap.ParseWhole: returns " + CoreLog.Shown(l) + " (line 170)");
                }
                return l;
            }
            // Values outside int range become null instead of wrapping; for example, 3000000000 is
            // null for int but a valid long.
            object result = l < int.MinValue || l > int.MaxValue ? null : (object)(int)l;
            if (CoreLog.Due("ConfigControlMap.ParseWhole:171", 2d))
            {
                ModLog.Every("ConfigControlMap.ParseWhole:171", 2d, "ConfigControlMap.ParseWhole: returns " + CoreLog.Shown(result) + " (line 171)");
            }
            return result;
        }

        /// <summary>
        /// First non-null bool found on the tags' members of the given name. A non-bool
        /// member of that name is not a match and is skipped.
        /// </summary>
        private static bool? Flag(IEnumerable<object> tags, string name)
        {
            if (CoreLog.Due("ConfigControlMap.Flag", 2d))
            {
                ModLog.Every("ConfigControlMap.Flag", 2d, "ConfigControlMap.Flag(tags=" + CoreLog.Shown(tags) + ", name=" + CoreLog.Shown(name) + ")");
            }
            // Null tags give null, which the three public readers map to visible, not admin-only
            // and not read-only.
            if (tags == null)
            {
                if (CoreLog.Due("ConfigControlMap.Flag:139", 2d))
                {
                    ModLog.Every("ConfigControlMap.Flag:139", 2d, "ConfigControlMap.Flag: returns null (line 139)");
                }
                return null;
            }
            // The first tag that yields a bool decides the result; later tags are not read, even
            // if they disagree.
            foreach (object tag in tags)
            {
                // Null entries in the sequence are skipped instead of being passed to reflection.
                bool? value = tag == null ? (bool?)null : MemberFlag(tag, name);
                if (value != null)
                {
                    if (CoreLog.Due("ConfigControlMap.Flag:143", 2d))
                    {
                        ModLog.Every("ConfigControlMap.Flag:143", 2d, "ConfigControlMap.Flag: returns " + CoreLog.Shown(value) + " (line 143)");
                    }
                    return value;
                }
            }
            if (CoreLog.Due("ConfigControlMap.Flag:145", 2d))
            {
                ModLog.Every("ConfigControlMap.Flag:145", 2d, "ConfigControlMap.Flag: returns null (line 145)");
            }
            return null;
        }

        /// <summary>
        /// Any exception thrown by a property getter is not caught here and passes out through Flag
        /// and the Is* methods.
        /// </summary>
        private static bool? MemberFlag(object tag, string name)
        {
            if (CoreLog.Due("ConfigControlMap.MemberFlag", 2d))
            {
                ModLog.Every("ConfigControlMap.MemberFlag", 2d, "ConfigControlMap.MemberFlag(tag=" + CoreLog.Shown(tag) + ", name=" + CoreLog.Shown(name) + ")");
            }
            Type t = tag.GetType();
            // A field takes precedence: once a field of this name exists, a property with the same
            // name is never consulted, even if the field's value is not a bool. With NonPublic,
            // private fields are found only on the tag's own type, not on its base classes.
            var field = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
            {
                // The as-cast gives the value for a boxed bool and null for any other type, or for
                // a bool? field that holds null.
                bool? fieldValue = field.GetValue(tag) as bool?;
                if (CoreLog.Due("ConfigControlMap.MemberFlag:154", 2d))
                {
                    ModLog.Every("ConfigControlMap.MemberFlag:154", 2d, "ConfigControlMap.MemberFlag: returns " + CoreLog.Shown(fieldValue) + " (line 154)");
                }
                return fieldValue;
            }
            var property = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Indexed properties are excluded because GetValue with no index arguments cannot read
            // them.
            bool? propertyValue = property == null || property.GetIndexParameters().Length != 0
                ? (bool?)null
                : property.GetValue(tag, null) as bool?;
            if (CoreLog.Due("ConfigControlMap.MemberFlag:156", 2d))
            {
                ModLog.Every("ConfigControlMap.MemberFlag:156", 2d, "ConfigControlMap.MemberFlag: returns " + CoreLog.Shown(propertyValue) + " (line 156)");
            }
            return propertyValue;
        }
    }
}
