namespace FenriRo.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using FenriRo.Common;

    /// <summary>
    /// Pure rules for the multiplayer version check and the action
    /// log's "(admin only)" tag. Level comparison and field reading so they can be tested
    /// without the game.
    /// </summary>
    public static class KyNetworkRules
    {
        /// <summary>
        /// Matched by exact name and case, first as a field and then as a property, on the tag's
        /// own runtime type.
        /// </summary>
        private const string AdminOnlyField = "IsAdminOnly";

        /// <summary>
        /// Whether a peer at this RequiredNetworkUpdate level must have
        /// the mod too. Only level 1 (Minimum) refuses a peer without
        /// it; every other level, unknown ones included, counts as not
        /// required.
        /// </summary>
        public static bool ModRequired(int level)
        {
            // Only an exact 1 counts, so levels 0 and 2 both read as not required.
            bool required = level == 1;
            if (CoreLog.On)
            {
                CoreLog.Verbose(string.Format(
                    "KyNetworkRules.ModRequired: level={0} -> required={1}",
                    level, required));
            }
            return required;
        }

        /// <summary>
        /// Same check taking the game's RequiredNetworkUpdate enum
        /// (the game keeps the raw level at that value).
        /// </summary>
        public static bool ModRequired(Enum level)
        {
            // A null enum reads as level 0, which is not required. Convert.ToInt32 throws
            // OverflowException for an enum whose value does not fit in an int.
            int number = level == null
                ? 0
                : Convert.ToInt32(level, CultureInfo.InvariantCulture);
            bool required = ModRequired(number);
            if (CoreLog.On)
            {
                CoreLog.Verbose(string.Format(
                    "KyNetworkRules.ModRequired: {0} ({1}) -> required={2}",
                    level, number, required));
            }
            return required;
        }

        /// <summary>
        /// Whether an actions-log group holds no shared update: any
        /// message or effect group marked IsAdminOnly makes the whole
        /// group admin-only. Reads the field or property by
        /// reflection so it runs in tests with plain fake instances;
        /// untagged fakes read as not admin-only.
        /// </summary>
        public static bool IsAdminOnly(IEnumerable<object> tags)
        {
            // A null list, an empty list or a list of only null tags gives false.
            bool adminOnly = false;
            if (tags != null)
            {
                foreach (object tag in tags)
                {
                    if (tag == null)
                    {
                        continue;
                    }
                    // Null (no such member, or a value that is not a bool) counts the same as
                    // false. The first true ends the scan.
                    if (ReadBool(tag, AdminOnlyField) == true)
                    {
                        adminOnly = true;
                        break;
                    }
                }
            }
            if (CoreLog.On)
            {
                CoreLog.Verbose("KyNetworkRules.IsAdminOnly: tags="
                    + (tags == null ? "<none>" : CoreLog.Shown(tags))
                    + " -> " + string.Format("admin-only={0}", adminOnly));
            }
            return adminOnly;
        }

        private static bool? ReadBool(object tag, string name)
        {
            // Instance members only, public or not. A field wins over a property of the same name,
            // and static members are never read.
            FieldInfo field = tag.GetType().GetField(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            object value = field != null
                ? field.GetValue(tag)
                : tag.GetType()
                    .GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(tag, null);
            // Only a real bool gives a value, so a string "true" or an int 1 reads as null.
            bool? result = value is bool ? (bool?)value : null;
            if (CoreLog.On)
            {
                CoreLog.Verbose("KyNetworkRules.ReadBool: " + tag.GetType().Name
                    + "." + name + " = "
                    + (result.HasValue ? result.Value.ToString() : "<none>"));
            }
            return result;
        }
    }
}
