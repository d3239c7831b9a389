using System.Collections.Generic;

namespace FenriRo.Ui
{
    /// <summary>
    /// English strings for the FenriRo UI: menus and the control panel.
    /// A key without an entry is returned as it is.
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        /// An unknown key comes back as it is, so a missing entry shows the key instead of
        /// throwing.
        /// </summary>
        internal static string English(string key)
        {
            string value;
            return En.TryGetValue(key, out value) ? value : key;
        }

        /// <summary>
        /// "fenriro_hub_page_of" takes two format arguments, {0} and {1}.
        /// </summary>
        internal static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "fenriro_menu_title", "FenriRo" },
            { "fenriro_menu_footer", "Esc to close" },
            { "fenriro_menu_section", "Example" },
            { "fenriro_menu_note", "This is the starting menu of the mod. Replace its content in MainMenuView." },
            { "fenriro_menu_example_switch", "Example switch" },
            { "fenriro_menu_example_slider", "Example value" },
            { "fenriro_menu_close", "Close" },

            { "fenriro_hub_title", "FenriRo Control Panel" },
            { "fenriro_hub_page_of", "Page: {0} / {1}" },
            { "fenriro_hub_empty", "No FensaroDev mod is loaded." },
            { "fenriro_hub_page_empty", "This tab has nothing to show yet." },
        };
    }
}
