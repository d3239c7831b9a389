using UnityEngine;

namespace FenriRo.Ui {

	// The colours of the theme (UiKit's colour constants), so a page can tell its own inline
	// colours from ones a mod set.
	internal static class ThemeColours {

		private static readonly Color[] Own = {
			UiKit.Panel, UiKit.PanelLight, UiKit.PanelHover, UiKit.Border, UiKit.Gold, UiKit.GoldDim,
			UiKit.Text, UiKit.TextDim, UiKit.Track, UiKit.OnDark, UiKit.NameColor, UiKit.ValueColor,
			UiKit.TabColor, UiKit.Good, UiKit.Bad
		};

		// True when the colour is one of the theme's.
		public static bool IsOwn(Color colour) {
			foreach (Color c in Own) {
				if (c.Equals(colour)) return true;
			}
			return false;
		}
	}
}
