using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    // Apart from UiRoot so it can be reasoned about without running the game: it only
    // describes a window, the window owns showing it.
    internal static class MainMenuView
    {
        /// <summary>
        /// Both callbacks only log; this window is an example of the controls and changes no
        /// settings.
        /// </summary>
        internal static VisualElement Build(Func<string, string> text, Action onClose)
        {
            UiScroll scroll;
            VisualElement root = UiKit.Window(text("fenriro_menu_title"), text("fenriro_menu_footer"), onClose, out scroll);

            VisualElement body = scroll.Content;
            body.Add(UiControls.Heading(text("fenriro_menu_section")));
            body.Add(UiControls.Note(text("fenriro_menu_note")));
            body.Add(UiControls.Toggle(text("fenriro_menu_example_switch"), true,
                on => UiLog.Verbose("MainMenuView: example switch " + (on ? "on" : "off"))));
            // Slider range 0 to 10 starting at 5, with values shown to one decimal place.
            body.Add(UiControls.Row(text("fenriro_menu_example_slider"), UiControls.Slider(0f, 10f, 5f, "0.0",
                v => UiLog.Verbose("MainMenuView: example slider " + v.ToString()))));

            UiLog.Verbose("MainMenuView: built");
            return root;
        }
    }
}
