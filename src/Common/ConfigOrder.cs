using BepInEx.Configuration;

namespace FenriRo.Common
{
    // Configuration Manager's Order attribute as a pair of ready descriptions. It rides on
    // ConfigDescription as a tag:
    //
    //   section.Bind("Pitch", 1.0f, ConfigOrder.First("The angle of the view.", new AcceptableValueRange<float>(-89.9f, 75f)));
    //
    // 1000 puts the entry first, -1000 puts it last.
    public static class ConfigOrder
    {
        /// <summary>
        /// A higher Order sorts earlier within the mod's own list. 1000 and -1000 leave room for
        /// entries placed between them.
        /// </summary>
        public const int FirstOrder = 1000;
        public const int LastOrder = -1000;

        // A description tagged for the top of the mod's list.
        public static ConfigDescription First(string description, AcceptableValueBase range = null)
        {
            // A null range means the value has no limits. The attributes object goes in as the
            // description's only tag.
            var tagged = new ConfigDescription(
                description,
                range,
                new ConfigurationManagerAttributes { Order = FirstOrder });
            ModLog.Verbose($"ConfigOrder.First: order {FirstOrder}, range={range != null}");
            return tagged;
        }

        // A description tagged for the bottom of the mod's list.
        public static ConfigDescription Last(string description, AcceptableValueBase range = null)
        {
            var tagged = new ConfigDescription(
                description,
                range,
                new ConfigurationManagerAttributes { Order = LastOrder });
            ModLog.Verbose($"ConfigOrder.Last: order {LastOrder}, range={range != null}");
            return tagged;
        }
    }
}
