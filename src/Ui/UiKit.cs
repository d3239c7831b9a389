using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.TextCore.Text;

namespace FenriRo.Ui {

	/* UiKit - the style and layout toolkit for the menus.

   These menus are drawn with Unity's UI Toolkit. The looks are the game's:
   the dark brown panel with a gold frame, red window titles, near-white
   option names, gold values and a coloured chip for a colour choice.
   The fonts are taken from the game itself. */

	public static class UiKit {

		// ================================================================
		// colours
		// ================================================================

		public static readonly Color Panel = new Color(0.075f, 0.058f, 0.043f, 0.96f);  // window body
		public static readonly Color PanelLight = new Color(0.125f, 0.098f, 0.072f, 0.96f);  // option row
		public static readonly Color PanelHover = new Color(0.19f, 0.145f, 0.098f, 0.96f);  // button top
		public static readonly Color Border = new Color(0.45f, 0.33f, 0.17f, 0.95f);
		public static readonly Color Gold = new Color(0.85490197f, 0.64705884f, 0.1254902f, 1f); // the values
		public static readonly Color GoldDim = new Color(0.6156863f, 0.46666667f, 0.09019608f, 1f);
		public static readonly Color Text = new Color(0.92f, 0.87f, 0.77f, 1f);
		public static readonly Color TextDim = new Color(0.70f, 0.64f, 0.55f, 1f);
		public static readonly Color Track = new Color(0.03f, 0.025f, 0.02f, 1f);    // slider track
		public static readonly Color OnDark = new Color(0.10f, 0.07f, 0.03f, 1f);  // dark text on gold
		public static readonly Color NameColor = new Color(0.988235f, 0.960784f, 0.929412f, 1f); // option names
		public static readonly Color ValueColor = Gold;                          // option values
		public static readonly Color TabColor = new Color(0.858824f, 0.129412f, 0.129412f, 1f); // window titles

		public static string Owner = typeof(UiKit).Assembly.GetName().Name; // names the panel's GameObject
		public static readonly Color Good = new Color(0.62f, 0.92f, 0.5f, 1f);   // good health
		public static readonly Color Bad = new Color(1f, 0.5f, 0.45f, 1f); // bad health

		// the panel settings of the current panel
		public static PanelSettings Settings { get; private set; }

		// ================================================================
		// the panel
		// ================================================================

		internal const int TitleSize = 34;
		public const int SectionSize = 24;
		public const int FontSize = 22;      // option names, values, normal text
		public const int ButtonSize = 21;
		public const int SmallSize = 18;
		public const int NameSize = 24;      // option names in the windows (Name style)

		// the font drawn, found by its name among the game's fonts
		private const string TextFontName = "NotoSansSC-Regular";

		private static UIDocument _doc;
		private static Font _bodyFont, _titleFont;
		private static FontAsset _bodyAsset, _titleAsset;

		// a new window: 80% of the screen high, 10% from the top
		private const float WindowHeight = 80f, WindowTop = 10f;

		// the size of a colour chip's text, and the class it gets
		private const int ChipSize = 24;
		public const string ChipClass = "fensaro-colour-chip";

		// ---------------- the panel ----------------

		public static VisualElement Root { get { if (_doc == null) Create(); return _doc != null ? _doc.rootVisualElement : null; } }

		// forget the open panel (the next window rebuilds it)
		internal static void Reset() {
			if (UiLog.On) UiLog.Verbose("UiKit.Reset()");
			// DestroyImmediate, not Destroy: the next Root access builds a new panel
			// at once, and the old one must not stay behind until the end of the frame.
			if (_doc != null) UnityEngine.Object.DestroyImmediate(_doc.gameObject);
			// With _doc cleared, the next Root access calls Create() again and builds new panel
			// settings and fonts.
			_doc = null;
		}

		private static void Create() {
			try {
				var panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
				panelSettings.name = "Fensaro_PanelSettings";
				// one reference resolution (1920x1080), scaled to the screen
				panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
				panelSettings.referenceResolution = new Vector2Int(1920, 1080);
				panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
				// With match 1 only the height counts. For example, a 2560x1440 screen scales by
				// 1440/1080 = 1.33, whatever its width.
				panelSettings.match = 1f; // match height
				// A panel with a higher sorting order is drawn over panels with a lower one.
				panelSettings.sortingOrder = 500f;
				Settings = panelSettings;

				// Owner is read here when the panel is built. Setting it later does not rename a
				// panel that already exists.
				var go = new GameObject("Fensaro_UI_" + Owner);
				// during play, keep this panel when the scene changes
				if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
				_doc = go.AddComponent<UIDocument>();
				_doc.panelSettings = panelSettings;

				var root = _doc.rootVisualElement;
				root.style.position = Position.Absolute;
				root.style.left = root.style.top = root.style.right = root.style.bottom = 0f;
				// Windows set picking to Position themselves. Everything else passes through to
				// the game.
				root.pickingMode = PickingMode.Ignore; // only the windows take the mouse, not the gap

				var fonts = LoadFonts(); // the fonts, before Font() applies them
				// The root's font, colour and size are inherited by every element added under it.
				Font(root, false);

				root.style.color = Text;
				root.style.fontSize = FontSize;

				UiLog.Verbose("UiKit: UI Toolkit panel made (scale with screen "
					+ Screen.width + "x" + Screen.height + " from "
					+ "1920x1080, " + fonts + ")");
			} catch (Exception e) {
				// if UI Toolkit is broken, say so
				UiLog.Error("UiKit: UI Toolkit could not be started - the menus of this mod are not available: " + e);
				// Root calls Create() whenever _doc is null, so after a failure every Root access
				// tries again and returns null while it keeps failing.
				_doc = null;
			}
		}

		// the body or title font for an element: the font asset if there is one, else the plain font
		internal static void Font(VisualElement e, bool title) {
			if (UiLog.On) UiLog.Verbose("UiKit.Font(e=" + UiLog.Shown(e) + ", title=" + UiLog.Shown(title) + ")");
			var asset = title ? _titleAsset : _bodyAsset;
			var font = title ? _titleFont : _bodyFont;
			// An asset takes the place of the plain font, and the return keeps the two from being
			// set together. With neither, the element keeps whatever font it inherits.
			if (asset != null) { e.style.unityFontDefinition = FontDefinition.FromSDFFont(asset); return; }
			if (font != null) e.style.unityFont = font;
		}

		// ---------------- element helpers ----------------

		public static void Radius(VisualElement e, float r) {
			if (UiLog.On) UiLog.Verbose("UiKit.Radius(e=" + UiLog.Shown(e) + ", r=" + UiLog.Shown(r) + ")");
			e.style.borderTopLeftRadius = r;
			e.style.borderTopRightRadius = r;
			e.style.borderBottomLeftRadius = r;
			e.style.borderBottomRightRadius = r;
		}

		public static void Borders(VisualElement e, float w, Color c) {
			if (UiLog.On) UiLog.Verbose("UiKit.Borders(e=" + UiLog.Shown(e) + ", w=" + UiLog.Shown(w) + ", c=" + UiLog.Shown(c) + ")");
			e.style.borderTopWidth = w;
			e.style.borderRightWidth = w;
			e.style.borderBottomWidth = w;
			e.style.borderLeftWidth = w;
			e.style.borderTopColor = c;
			e.style.borderRightColor = c;
			e.style.borderBottomColor = c;
			e.style.borderLeftColor = c;
		}

		// v = top and bottom, h = left and right
		public static void Pad(VisualElement e, float v, float h) {
			if (UiLog.On) UiLog.Verbose("UiKit.Pad(e=" + UiLog.Shown(e) + ", v=" + UiLog.Shown(v) + ", h=" + UiLog.Shown(h) + ")");
			e.style.paddingTop = v;
			e.style.paddingBottom = v;
			e.style.paddingLeft = h;
			e.style.paddingRight = h;
		}

		// a short transition (0.12 s) on the named style properties
		public static void Fade(VisualElement e, params string[] props) {
			if (UiLog.On) UiLog.Verbose("UiKit.Fade(e=" + UiLog.Shown(e) + ")");
			var names = new List<StylePropertyName>();
			foreach (var prop in props) names.Add(new StylePropertyName(prop));
			// An empty list gives no transition.
			e.style.transitionProperty = names;
			// There is only one duration, so every listed property fades over 0.12 s.
			e.style.transitionDuration = new List<TimeValue> { new TimeValue(0.12f, TimeUnit.Second) };
		}

		// a label in a role's size and colour; section titles take the title font
		public static Label TextLabel(string text, TextRole role) {
			if (UiLog.On) UiLog.Verbose("UiKit.TextLabel(text=" + UiLog.Shown(text) + ", role=" + UiLog.Shown(role) + ")");
			// Both section roles get the title font. Every other role keeps the font it inherits.
			var label = Label(text, SizeOf(role), ColorOf(role), role == TextRole.Section || role == TextRole.SectionMuted);
			if (UiLog.On) UiLog.Verbose("UiKit.TextLabel: returns " + UiLog.Shown(label) + " (line 254)");
			return label;
		}

		// the size and colour of a role, for any VisualElement
		public static T Style<T>(T element, TextRole role) where T : VisualElement {
			if (UiLog.On) UiLog.Verbose("UiKit.Style(element=" + UiLog.Shown(element) + ", role=" + UiLog.Shown(role) + ")");
			// This sets the size and colour only. The font is left as the element has it.
			element.style.fontSize = SizeOf(role); element.style.color = ColorOf(role);
			if (UiLog.On) UiLog.Verbose("UiKit.Style: returns " + UiLog.Shown(element) + " (line 262)");
			return element; }

		// a role's colour only
		public static T Tint<T>(T element, TextRole role) where T : VisualElement {
			if (UiLog.On) UiLog.Verbose("UiKit.Tint(element=" + UiLog.Shown(element) + ", role=" + UiLog.Shown(role) + ")");
			element.style.color = ColorOf(role);
			if (UiLog.On) UiLog.Verbose("UiKit.Tint: returns " + UiLog.Shown(element) + " (line 270)");
			return element; }

		// a role's size only
		public static T Size<T>(T element, TextRole role) where T : VisualElement {
			if (UiLog.On) UiLog.Verbose("UiKit.Size(element=" + UiLog.Shown(element) + ", role=" + UiLog.Shown(role) + ")");
			element.style.fontSize = SizeOf(role);
			if (UiLog.On) UiLog.Verbose("UiKit.Size: returns " + UiLog.Shown(element) + " (line 278)");
			return element; }

		public static void TabText(VisualElement tab, bool active, bool hover) {
			if (UiLog.On) UiLog.Verbose("UiKit.TabText(tab=" + UiLog.Shown(tab) + ", active=" + UiLog.Shown(active) + ", hover=" + UiLog.Shown(hover) + ")");
			// the tab text: gold when active, light on hover, dim otherwise
			tab.style.fontSize = ButtonSize;
			var other = hover ? Text : TextDim;
			// Active wins over hover, so an active tab stays gold under the mouse.
			tab.style.color = active ? Gold : other;
		}

		// a coloured chip: its text in the chosen colour, at chip size
		public static void ColourChip(VisualElement chip, Color choice) {
			if (UiLog.On) UiLog.Verbose("UiKit.ColourChip(chip=" + UiLog.Shown(chip) + ", choice=" + UiLog.Shown(choice) + ")");
			chip.style.fontSize = ChipSize;
			chip.style.color = choice;
			chip.AddToClassList(ChipClass);
		}

		// ================================================================
		// the parts
		// ================================================================

		public static Label Label(string text, float size, Color color, bool title = false) {
			if (UiLog.On) UiLog.Verbose("UiKit.Label(text=" + UiLog.Shown(text) + ", size=" + UiLog.Shown(size) + ", color=" + UiLog.Shown(color) + ", title=" + UiLog.Shown(title) + ")");
			var label = new Label(text);
			// Labels never take the pointer, so presses go to their parent.
			label.pickingMode = PickingMode.Ignore; // pass-through: hover and drag reach the elements below
			label.style.fontSize = size;
			label.style.color = color;
			// titles use the title font
			if (title) Font(label, true);
			if (UiLog.On) UiLog.Verbose("UiKit.Label: returns " + UiLog.Shown(label) + " (line 309)");
			return label;
		}

		// ================================================================
		// fonts
		// ================================================================

		// Finds the game's fonts by name: NotoSansSC-Regular for the text, the emoji
		// font, and Norse or else the first other font as a last resort.
		// Returns a line for the log.
		private static string LoadFonts() {
			Font emoji = null, norse = null, fallback = null;
			_bodyFont = null;
			foreach (var font in Resources.FindObjectsOfTypeAll<Font>()) {
				if (font == null) continue;
				var name = font.name;
				// A later font of the same name replaces an earlier one, and this also holds for
				// the emoji and Norse fonts.
				if (name == TextFontName) _bodyFont = font;
				else if (name == "NotoEmoji-Regular") emoji = font;
				else if (name == "Norse") norse = font;
				else if (fallback == null) fallback = font; // the first other font, the last resort
			}

			if (_bodyFont == null) { // the game has not got it
				// Norse is preferred over the first other font. If both are null, Font() sets
				// nothing and the engine default stays.
				_bodyFont = norse != null ? norse : fallback;
				UiLog.Warn("UiKit: font '" + TextFontName + "' is not loaded; using "
					+ (_bodyFont != null ? "'" + _bodyFont.name + "'" : "no font (engine default)"));
			}
			// The title and body fonts are the same, so MakeAssets reuses the body asset and makes
			// only one.
			_titleFont = _bodyFont;
			var summary = MakeAssets(emoji);
			if (UiLog.On) UiLog.Verbose("UiKit.LoadFonts: returns " + UiLog.Shown(summary) + " (line 132)");
			return summary;
		}

		// Makes the font assets: the emoji one first, then the body and title ones
		// with the emoji asset as their fallback. Without a game emoji font an OS
		// emoji font is tried. Returns a line for the log.
		private static string MakeAssets(Font emoji) {
			if (UiLog.On) UiLog.Verbose("UiKit.MakeAssets(emoji=" + UiLog.Shown(emoji) + ")");
			if (emoji == null) {
				// The names are tried in this order, at size 32.
				emoji = UnityEngine.Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI Emoji", "Segoe UI Symbol", "Noto Emoji" }, 32);
			}
			// The emoji asset has no fallback of its own. If it is null, because there is no font
			// or it failed, the body asset gets no fallback.
			var emojiAsset = MakeAsset(emoji, null);
			_bodyAsset = MakeAsset(_bodyFont, emojiAsset); // the body text, with the emojis underneath
			// This is the same object as the body asset whenever the fonts match, so changing one
			// changes both.
			_titleAsset = _titleFont == _bodyFont ? _bodyAsset : MakeAsset(_titleFont, emojiAsset);
			var summary = "text font " + Describe(_bodyFont, _bodyAsset)
				+ ", title font " + Describe(_titleFont, _titleAsset)
				+ ", emoji font " + Describe(emoji, emojiAsset);
			if (UiLog.On) UiLog.Verbose("UiKit.MakeAssets: returns " + UiLog.Shown(summary) + " (line 143)");
			return summary;
		}

		// a font (and its asset) for the log
		private static string Describe(Font f, FontAsset a) {
			UiLog.Verbose("UiKit.Describe returns");
			return f == null ? "MISSING" : "'" + f.name + "'" + FontKind(a);
		}

		private static string FontKind(FontAsset a) {
			UiLog.Verbose("UiKit.FontKind returns");
			return a == null ? " (legacy font, no emoji fallback)" : " (font asset made)";
		}

		private static FontAsset MakeAsset(Font f, FontAsset fallback) {
			if (f == null) { if (UiLog.On) UiLog.Verbose("UiKit.MakeAsset: returns null (line 151)"); return null; }
			try {
				var a = FontAsset.CreateFontAsset(f);
				if (a == null) { UiLog.Warn("UiKit: font asset from '" + f.name + "' could not be made"); return null; }
				a.name = "Fensaro_" + f.name; // so a log of the asset shows where it came from
				if (fallback != null) {
					// A new asset may have no fallback table yet.
					if (a.fallbackFontAssetTable == null) a.fallbackFontAssetTable = new List<FontAsset>();
					a.fallbackFontAssetTable.Add(fallback);
				}
				if (UiLog.On) UiLog.Verbose("UiKit.MakeAsset: returns " + UiLog.Shown(a) + " (line 162)");
				return a;
			} catch (Exception e) {
				// one broken font must not take the whole menu down; Font() then
				// uses the plain font instead
				UiLog.Warn("UiKit: font asset from '" + f.name + "' failed ("
					+ e.GetType().FullName + "): " + e.Message + " - that font is skipped");
				return null;
			}
		}

		// the font size of one role
		public static int SizeOf(TextRole role) { if (UiLog.On) UiLog.Verbose("UiKit.SizeOf(role=" + UiLog.Shown(role) + ")"); switch (role) {
			// Section and SectionMuted share one size and differ only in colour.
			case TextRole.Section:
			case TextRole.SectionMuted:
				{ var size = SectionSize; if (UiLog.On) UiLog.Verbose("UiKit.SizeOf: returns " + UiLog.Shown(size) + " (line 224)"); return size; }
			case TextRole.Name:
				{ var size = NameSize; if (UiLog.On) UiLog.Verbose("UiKit.SizeOf: returns " + UiLog.Shown(size) + " (line 225)"); return size; }
			case TextRole.Button:
				{ var size = ButtonSize; if (UiLog.On) UiLog.Verbose("UiKit.SizeOf: returns " + UiLog.Shown(size) + " (line 226)"); return size; }
			case TextRole.Small:
			case TextRole.SmallNote:
				{ var size = SmallSize; if (UiLog.On) UiLog.Verbose("UiKit.SizeOf: returns " + UiLog.Shown(size) + " (line 227)"); return size; }
			case TextRole.Chip:
				{ var size = ChipSize; if (UiLog.On) UiLog.Verbose("UiKit.SizeOf: returns " + UiLog.Shown(size) + " (line 228)"); return size; }
			// Every role not listed here, Value and Note among them, gets the normal text size.
			default:
				{ var size = FontSize; if (UiLog.On) UiLog.Verbose("UiKit.SizeOf: returns " + UiLog.Shown(size) + " (line 229)"); return size; }
			}
		}

		// The colour of one role: names near-white, values and section titles gold,
		// notes dim. Good and Bad are fixed health colours.
		public static Color ColorOf(TextRole role) { if (UiLog.On) UiLog.Verbose("UiKit.ColorOf(role=" + UiLog.Shown(role) + ")"); switch (role) {
			case TextRole.Name:
				{ var color = NameColor; if (UiLog.On) UiLog.Verbose("UiKit.ColorOf: returns " + UiLog.Shown(color) + " (line 239)"); return color; }
			case TextRole.Value:
			case TextRole.Section:
				{ var color = ValueColor; if (UiLog.On) UiLog.Verbose("UiKit.ColorOf: returns " + UiLog.Shown(color) + " (line 240)"); return color; }
			case TextRole.Note:
			case TextRole.SmallNote:
			// A muted section title is dim, while a plain section title is gold.
			case TextRole.SectionMuted:
				{ var color = TextDim; if (UiLog.On) UiLog.Verbose("UiKit.ColorOf: returns " + UiLog.Shown(color) + " (line 241)"); return color; }
			case TextRole.Good:
				{ var color = Good; if (UiLog.On) UiLog.Verbose("UiKit.ColorOf: returns " + UiLog.Shown(color) + " (line 242)"); return color; }
			case TextRole.Bad:
				{ var color = Bad; if (UiLog.On) UiLog.Verbose("UiKit.ColorOf: returns " + UiLog.Shown(color) + " (line 243)"); return color; }
			// Roles not listed here, such as Button and Small, get the normal near-white text
			// colour.
			default:
				{ var color = Text; if (UiLog.On) UiLog.Verbose("UiKit.ColorOf: returns " + UiLog.Shown(color) + " (line 244)"); return color; }
			}
		}

		// ================================================================
		// parts of a stand-alone window
		// ================================================================

		// A window: a title bar with the close X, a scrolling body and a footer line.
		public static VisualElement Window(string title, string footer, Action onClose, out UiScroll body) {
			var win = new VisualElement { name = "fensaro-window" };
			win.style.position = Position.Absolute;
			win.style.width = 760f;
			// On a 1920-wide parent the limit is 1152, so 760 holds. On a 1000-wide parent the
			// window shrinks to 600.
			win.style.maxWidth = Length.Percent(60f);
			// A height of 80% starting 10% from the top leaves 10% free below.
			win.style.height = Length.Percent(WindowHeight);
			win.style.right = Length.Percent(5f); win.style.left = StyleKeyword.Auto; // a drag moves it by `left` afterwards
			win.style.top = Length.Percent(WindowTop);
			UiLog.Verbose("UiKit: window '" + title + "' opened 5% from the right edge, "
				+ WindowTop.ToString("0") + "% from the top, " + WindowHeight.ToString("0") + "% of the screen high");

			win.style.backgroundColor = Panel;
			Radius(win, 8f);
			Borders(win, 2f, Border);
			win.style.borderTopColor = Gold; // the window frame
			win.style.flexDirection = FlexDirection.Column;
			win.pickingMode = PickingMode.Position; // the window takes the mouse, the gap around it does not
			// Stopping the press here keeps a click on the window from reaching handlers above it.
			win.RegisterCallback<PointerDownEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);

			var top = new VisualElement();
			top.style.flexDirection = FlexDirection.Row;
			top.style.justifyContent = Justify.SpaceBetween;
			top.style.alignItems = Align.Center;
			// The bar keeps its full height when the window is short.
			top.style.flexShrink = 0f;
			Pad(top, 12f, 18f);
			top.style.borderBottomWidth = 1f;
			top.style.borderBottomColor = Border;
			// The title, the drag point and the close X
			var titleLabel = Label(title, TitleSize, TabColor, true);
			titleLabel.style.letterSpacing = 2f;
			top.Add(titleLabel);
			// This is a Button, which is the only target the drag handler skips.
			top.Add(UiControls.Button("X", onClose));
			win.Add(top);
			Drag(top, win);

			body = new UiScroll(title);
			Pad(body.Content, 14f, 18f);
			win.Add(body.Root);

			// A null footer still gives an empty line with its margins.
			var footerLabel = Label(footer ?? "", SmallSize, TextDim);
			footerLabel.style.alignSelf = Align.Center;
			footerLabel.style.marginTop = 4f;
			footerLabel.style.marginBottom = 8f;
			// The footer keeps its height when the window is short.
			footerLabel.style.flexShrink = 0f;
			win.Add(footerLabel);
			if (UiLog.On) UiLog.Verbose("UiKit.Window: returns " + UiLog.Shown(win) + " (line 350)");
			return win;
		}

		// Drag a window by its title bar; PlaceWindow keeps it inside its parent.
		// The close X is a button and does not start a drag.
		private static void Drag(VisualElement handle, VisualElement target) {
			// The drag state lives in these locals, so each window made by Window() has its own
			// state.
			bool dragging = false;
			Vector2 start = Vector2.zero, origin = Vector2.zero;
			handle.RegisterCallback<PointerDownEvent>(e => {
				if (e.button == 0 && !(e.target is Button)) { // not the close X, that is a button, not the bar
					// The new place is the start place plus how far the pointer has moved. For
					// example, origin (1100,108), a press at (1200,130) and a move to (1000,200)
					// give (900,178).
					dragging = true; start = e.position; origin = new Vector2(target.layout.x, target.layout.y);
					target.style.right = StyleKeyword.Auto; // `left` places the window from now on
					handle.CapturePointer(e.pointerId); // the mouse can go outside of the bar while dragging
				}
			}, TrickleDown.NoTrickleDown);
			handle.RegisterCallback<PointerMoveEvent>(e => {
				// Moves arrive on the bar even outside it, because the pointer is captured on
				// press.
				if (dragging) PlaceWindow(target, origin + (Vector2)e.position - start); });
			handle.RegisterCallback<PointerUpEvent>(e => {
				// Dragging is cleared before the pointer is released, so a late move event does
				// not place the window again.
				if (dragging) { dragging = false; handle.ReleasePointer(e.pointerId); UiLog.Verbose("UiKit: window moved to " + target.resolvedStyle.left.ToString("0") + ", " + target.resolvedStyle.top.ToString("0")); }
			}, TrickleDown.NoTrickleDown);
		}

		private static void PlaceWindow(VisualElement target, Vector2 p) {
			if (UiLog.On) UiLog.Verbose("UiKit.PlaceWindow(" + p + ")");
			// the parent's size, for keeping at least part of the window inside it
			var parent = target.parent;
			// The window keeps at least 80 px inside the parent on the left and right, and at
			// least 40 px above the bottom. For example, with a 1920x1040 parent and a 760 px
			// window, left stays in -680..1840 and top stays in 0..1000. With no parent, 2000 is
			// the upper bound on both axes.
			float right_limit = parent != null ? parent.resolvedStyle.width - 80f : 2000f, bottom_limit = parent != null ? parent.resolvedStyle.height - 40f : 2000f;
			// resolvedStyle.width is the width from the last layout. Before the first layout it
			// may not yet be 760.
			target.style.left = Mathf.Clamp(p.x, -target.resolvedStyle.width + 80f, right_limit);
			target.style.top = Mathf.Clamp(p.y, 0f, bottom_limit);
		}
	}
}
