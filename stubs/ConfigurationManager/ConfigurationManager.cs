// Stand-in for the Configuration Manager plug-in (its settings list only, no window); not the real plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "ConfigurationManager", "1.0.0")]
    public class ConfigurationManagerPlugin : BaseUnityPlugin
    {
        /// <summary>The entries of the last BuildSettingList, in display order.</summary>
        public List<ConfigEntryBase> Settings { get; private set; } = new List<ConfigEntryBase>();

        /// <summary>
        /// Lists every loaded plug-in's entries (plug-ins by name); within a plug-in by the Order
        /// member of a description tag (read by name, higher first, none = 0), then section, key.
        /// </summary>
        public void BuildSettingList()
        {
            Settings = Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name, StringComparer.Ordinal)
                .SelectMany(p => p.Instance.Config.Values.OrderByDescending(OrderOf)
                    .ThenBy(e => e.Definition.Section, StringComparer.Ordinal)
                    .ThenBy(e => e.Definition.Key, StringComparer.Ordinal))
                .ToList();
            Logger.LogInfo("Settings list: " + string.Join(", ", Settings.Select(e => e.Definition)));
        }

        private static int OrderOf(ConfigEntryBase entry)
        {
            foreach (var tag in entry.Description.Tags)
            {
                var type = tag.GetType();
                var value = type.GetField("Order")?.GetValue(tag) ?? type.GetProperty("Order")?.GetValue(tag);
                if (value is int order)
                {
                    return order;
                }
            }
            return 0;
        }
    }
}
