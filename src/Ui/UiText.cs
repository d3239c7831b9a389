using System.Collections.Generic;

namespace FenriRo.Ui {
  // Menu string keys and their English text. A key with no text falls back to the key itself.
  internal static class UiText {
    /// <summary>
    /// Every key starts with "fenriro_". "fenriro_hub_page_of" expects two format arguments, {0}
    /// and {1}.
    /// </summary>
    internal static readonly Dictionary<string, string> En = new Dictionary<string, string> {
      // Menu
      { "fenriro_menu_title", "FenriRo" },
      { "fenriro_menu_footer", "Esc to close" },
      { "fenriro_menu_section", "Example" },
      { "fenriro_menu_note", "This is the starting menu of the mod. Replace its content in MainMenuView." },
      { "fenriro_menu_example_switch", "Example switch" },
      { "fenriro_menu_example_slider", "Example value" },
      { "fenriro_menu_close", "Close" },
      // Hub
      { "fenriro_hub_title", "FenriRo Control Panel" },
      { "fenriro_hub_page_of", "Page: {0} / {1}" },
      { "fenriro_hub_empty", "No FensaroDev mod is loaded." },
      { "fenriro_hub_page_empty", "This tab has nothing to show yet." }
    };

    internal static string English(string key) {
      // A missing key returns the key itself, so an untranslated text shows up as its key. A null
      // key throws, as Dictionary does.
      return En.TryGetValue(key, out string v) ? v : key;
    }
  }
}
