using System;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>The toolkit's own palette and panel on UI Toolkit.</summary>
    public static class UiKit
    {
        public static readonly Color Panel = new Color(0.075f, 0.058f, 0.043f, 0.96f);
        public static readonly Color PanelLight = new Color(0.125f, 0.098f, 0.072f, 0.96f);
        public static readonly Color PanelHover = new Color(0.190f, 0.145f, 0.098f, 0.96f);
        public static readonly Color Border = new Color(0.450f, 0.330f, 0.170f, 0.95f);
        public static readonly Color Gold = new Color(0.85490197f, 0.64705884f, 0.1254902f, 1f);
        public static readonly Color GoldDim = new Color(0.6156863f, 0.46666667f, 0.09019608f, 1f);
        public static readonly Color Text = new Color(0.920f, 0.870f, 0.770f, 1f);
        public static readonly Color TextDim = new Color(0.700f, 0.640f, 0.550f, 1f);
        public static readonly Color Track = new Color(0.030f, 0.025f, 0.020f, 1f);
        public static readonly Color OnDark = new Color(0.100f, 0.070f, 0.030f, 1f);
        public static readonly Color NameColor = new Color(0.9882353f, 0.9607843f, 0.92941177f, 1f);
        public static readonly Color ValueColor = Gold;

        /// <summary>The red used by window titles.</summary>
        public static readonly Color TabColor = new Color(0.85882354f, 0.12941177f, 0.12941177f, 1f);

        /// <summary>The mod that built the toolkit; it names the panel's game object.</summary>
        public static string Owner = typeof(UiKit).Assembly.GetName().Name;

        // Sizes at the panel's 1920x1080 reference: UI Toolkit pixels are that canvas, scaled
        // to the real resolution by the panel settings.
        internal const int TitleSize = 34;
        public const int SectionSize = 24;
        public const int FontSize = 22;
        public const int ButtonSize = 21;
        public const int SmallSize = 18;
        public const int NameSize = 24;
        // The window by relative metrics: as tall as 80% of the screen's height, horizontally
        // at 5% from the right edge of the screen.
        // The top is 10% of the screen height from the top.
        private const float WindowHeight = 80f;
        private const float WindowTop = 10f;
        private static UIDocument _doc;
        private static Font _bodyFont;
        private static Font _titleFont;

        // SDF font assets for the loaded fonts: a UI Toolkit Label's unity-font must be a
        // font asset. MakeAssets() builds them once the fonts are loaded.
        private static FontAsset _bodyAsset;
        private static FontAsset _titleAsset;
        public static PanelSettings Settings { get; private set; }

        public static VisualElement Root
        {
            // The panel is built on first access; after a failed Create the getter returns null
            // and tries again on the next access.
            get { if (_doc == null) Create(); return _doc != null ? _doc.rootVisualElement : null; }
        }

        internal static void Reset()
        {
            // DestroyImmediate takes the game object with its UIDocument at once, so a following
            // Root access builds a fresh panel instead of finding the old one.
            if (_doc != null) UnityEngine.Object.DestroyImmediate(_doc.gameObject);
            _doc = null;
        }

        private static void Create()
        {
            try
            {
                Settings = ScriptableObject.CreateInstance<PanelSettings>();
                Settings.name = "Fensaro_PanelSettings";
                Settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                // The canvas we lay the pixel sizes out on; the panel settings scale that to
                // the screen (match 1 = height), so everything reads the same whatever the
                // resolution.
                Settings.referenceResolution = new Vector2Int(1920, 1080);
                Settings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                // A match of 1 scales by height alone: on 2560x1440 every size is multiplied by
                // 1440/1080 = 1.33.
                Settings.match = 1f;
                // A high sorting order draws this panel above panels with lower orders.
                Settings.sortingOrder = 500f;

                var go = new GameObject("Fensaro_UI_" + Owner);
                // Outside play mode DontDestroyOnLoad is not called.
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
                _doc = go.AddComponent<UIDocument>();
                _doc.panelSettings = Settings;

                var root = _doc.rootVisualElement;
                // The document's own element fills the screen, so every child with an explicit
                // position is laid out against the screen's size.
                root.style.position = Position.Absolute;
                root.style.left = 0f;
                root.style.top = 0f;
                root.style.right = 0f;
                root.style.bottom = 0f;
                // Nothing to click on the document itself, only on the widgets that are in it.
                root.pickingMode = PickingMode.Ignore;
                var fonts = LoadFonts();
                // Runs after LoadFonts, since Font() reads the assets it fills; before that every
                // font field is null.
                Font(root, false);
                root.style.color = Text;
                root.style.fontSize = (float)FontSize;
                UiLog.Verbose("UiKit: UI Toolkit panel made (scale with screen " +
                    Screen.width + "x" + Screen.height + " from 1920x1080, " + fonts + ")");
            }
            catch (Exception e)
            {
                UiLog.Error("UiKit: UI Toolkit could not be started - the menus of this mod are not available: " + e);
                // Clearing the document makes Root return null, so callers see no panel rather
                // than a half-built one.
                _doc = null;
            }
        }

        // Picks the game's text font, with the Norse font or any loaded font as fallback.
        private static string LoadFonts()
        {
            Font emoji = null;
            Font norse = null;
            Font fallback = null;
            _bodyFont = null;
            var all = Resources.FindObjectsOfTypeAll<Font>();
            for (int i = 0; i < all.Length; i++)
            {
                var f = all[i];
                if (f == null) continue;
                var n = f.name;
                // The named text font wins whenever it is loaded; the first unrelated font found
                // is kept only as the last choice.
                if (n == TextFontName) _bodyFont = f;
                else if (n == "NotoEmoji-Regular") emoji = f;
                else if (n == "Norse") norse = f;
                else if (fallback == null) fallback = f;
            }
            if (_bodyFont == null)
            {
                // Without the text font the Norse font is preferred, then any other font; if none
                // is loaded the field stays null and the engine default is used.
                _bodyFont = norse != null ? norse : fallback;
                UiLog.Warn("UiKit: font '" + TextFontName + "' is not loaded; using " +
                    (_bodyFont != null ? "'" + _bodyFont.name + "'" : "no font (engine default)"));
            }
            // Titles use the body font; the emoji font is its fallback (MakeAssets).
            _titleFont = _bodyFont;
            return MakeAssets(emoji);
        }

        private const string TextFontName = "NotoSansSC-Regular";

        // Builds the font assets with the emoji font as their fallback; an OS emoji font
        // stands in when none is loaded.
        private static string MakeAssets(Font emoji)
        {
            if (emoji == null)
            {
                // Called only when no emoji font is loaded; the OS font names are tried at size
                // 32.
                emoji = UnityEngine.Font.CreateDynamicFontFromOSFont(
                    new[] { "Segoe UI Emoji", "Segoe UI Symbol", "Noto Emoji" }, 32);
            }
            var emojiAsset = MakeAsset(emoji, null);
            var body = MakeAsset(_bodyFont, emojiAsset);      // text through the panel
            _bodyAsset = body;
            // When titles and body share a font the one asset is reused instead of building a
            // second copy.
            _titleAsset = _titleFont == _bodyFont ? body : MakeAsset(_titleFont, emojiAsset);
            return "text font " + Describe(_bodyFont, _bodyAsset) +
                ", title font " + Describe(_titleFont, _titleAsset) +
                ", emoji font " + Describe(emoji, emojiAsset);
        }

        private static string Describe(Font f, FontAsset a)
        {
            return f == null ? "MISSING" :
                "'" + f.name + "'" + (a != null ? " (font asset made)" : " (legacy font, no emoji fallback)");
        }

        private static FontAsset MakeAsset(Font f, FontAsset fallback)
        {
            // A missing font gives no asset, and Font() then falls back to the legacy font or
            // leaves the element unchanged.
            if (f == null) return null;
            try
            {
                var a = FontAsset.CreateFontAsset(f);
                if (a == null) { UiLog.Warn("UiKit: font asset from '" + f.name + "' could not be made"); return null; }
                a.name = "Fensaro_" + f.name;
                if (fallback != null)
                {
                    // The table may come back null from CreateFontAsset, so it is made before
                    // adding the fallback.
                    if (a.fallbackFontAssetTable == null)
                        a.fallbackFontAssetTable = new System.Collections.Generic.List<FontAsset>();
                    a.fallbackFontAssetTable.Add(fallback);
                }
                return a;
            }
            catch (Exception e)
            {
                // A failure here is only a warning; the element keeps the legacy font, without the
                // emoji fallback.
                UiLog.Warn("UiKit: font asset from '" + f.name + "' failed: " + e.Message);
                return null;
            }
        }

        internal static void Font(VisualElement e, bool title)
        {
            var asset = title ? _titleAsset : _bodyAsset;
            var legacy = title ? _titleFont : _bodyFont;
            if (asset != null) e.style.unityFontDefinition = FontDefinition.FromSDFFont(asset);
            else if (legacy != null) e.style.unityFont = legacy;
        }

        public static void Radius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r; e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r; e.style.borderBottomRightRadius = r;
        }

        public static void Borders(VisualElement e, float w, Color c)
        {
            e.style.borderTopWidth = w; e.style.borderRightWidth = w;
            e.style.borderBottomWidth = w; e.style.borderLeftWidth = w;
            e.style.borderTopColor = c; e.style.borderRightColor = c;
            e.style.borderBottomColor = c; e.style.borderLeftColor = c;
        }

        public static void Pad(VisualElement e, float v, float h)
        {
            e.style.paddingTop = v; e.style.paddingBottom = v;
            e.style.paddingLeft = h; e.style.paddingRight = h;
        }

        // 120 ms transitions on the given properties.
        public static void Fade(VisualElement e, params string[] props)
        {
            var names = new System.Collections.Generic.List<StylePropertyName>();
            // Each name must be a USS property name, such as background-color.
            foreach (var p in props) names.Add(new StylePropertyName(p));
            var secs = new System.Collections.Generic.List<TimeValue>();
            // A single duration applies to every listed property.
            secs.Add(new TimeValue(0.12f, TimeUnit.Second));
            e.style.transitionProperty = names;
            e.style.transitionDuration = secs;
        }

        public static Label Label(string text, float size, Color color, bool title = false)
        {
            var l = new Label(text);
            // Labels ignore the pointer so clicks go through to the element they sit on.
            l.pickingMode = PickingMode.Ignore;
            l.style.fontSize = size;
            l.style.color = color;
            if (title) Font(l, true);
            return l;
        }

        public static VisualElement Window(string title, string footer, Action onClose, out UiScroll body)
        {
            var w = new VisualElement { name = "fensaro-window" };
            w.style.position = Position.Absolute;
            w.style.width = 760f;
            // The 760 px width is capped at 60% of the screen so the window fits narrow screens.
            w.style.maxWidth = Length.Percent(60f);
            // Nearly the whole screen's height (WindowHeight of it), so long content makes
            // the window's body scroll.
            w.style.height = Length.Percent(WindowHeight);
            w.style.right = Length.Percent(5f);                     // from the right edge
            w.style.left = StyleKeyword.Auto;                       // the Drag feature moves it
            w.style.top = Length.Percent(WindowTop);
            UiLog.Verbose("UiKit: window '" + title + "' opened " + 5.ToString("0")
                + "% from the right edge, " + WindowTop.ToString("0") + "% from the top, "
                + WindowHeight.ToString("0") + "% of the screen high");
            w.style.backgroundColor = Panel;
            Radius(w, 8f);
            Borders(w, 2f, Border);
            w.style.borderTopColor = Gold;
            w.style.flexDirection = FlexDirection.Column;
            w.pickingMode = PickingMode.Position;
            // Clicks on the panel stop here.
            w.RegisterCallback<PointerDownEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);

            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.justifyContent = Justify.SpaceBetween;
            head.style.alignItems = Align.Center;
            head.style.flexShrink = 0f;
            Pad(head, 12f, 18f);
            head.style.borderBottomWidth = 1f;
            head.style.borderBottomColor = Border;
            var t = Label(title, TitleSize, TabColor, true);
            t.style.letterSpacing = 2f;
            head.Add(t);
            head.Add(UiControls.Button("X", onClose, false));
            w.Add(head);
            Drag(head, w);

            body = new UiScroll(title);
            Pad(body.Content, 14f, 18f);
            w.Add(body.Root);

            // A null footer becomes an empty label, so the layout keeps the same parts.
            var foot = Label(footer ?? "", SmallSize, TextDim, false);
            foot.style.alignSelf = Align.Center;
            foot.style.marginTop = 4f;
            foot.style.marginBottom = 8f;
            foot.style.flexShrink = 0f;
            w.Add(foot);
            return w;
        }

        // The header drag: pointer capture keeps the window under the cursor, the
        // position is clamped to the document.
        private static void Drag(VisualElement handle, VisualElement target)
        {
            bool dragging = false;
            var start = Vector2.zero;
            var origin = Vector2.zero;
            handle.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the left button starts a drag, and a press that lands on a Button is left
                // alone so the close button still gets its click.
                if (e.button != 0 || e.target is Button) return;   // the X keeps its own click
                dragging = true;
                start = e.position;
                // The start is the laid-out position, so the first move continues from where the
                // right-anchored window actually sits.
                origin = new Vector2(target.layout.x, target.layout.y);
                // Right is released because left is set on every move; with both left and right
                // set the window would stretch instead of moving.
                target.style.right = StyleKeyword.Auto;
                PointerCaptureHelper.CapturePointer(handle, e.pointerId);
            }, TrickleDown.NoTrickleDown);
            handle.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (!dragging) return;
                // The new position is the start position plus the cursor's travel since the press,
                // e.g. origin 1100,108 with the cursor moved -300,+20 gives 800,128.
                var p = origin + (Vector2)e.position - start;
                var parent = target.parent;
                // At least 80 px of the window stays on screen at the right and 40 px at the
                // bottom; without a parent the limit is a fixed 2000.
                float maxX = parent != null ? parent.resolvedStyle.width - 80f : 2000f;
                float maxY = parent != null ? parent.resolvedStyle.height - 40f : 2000f;
                // The left bound lets the window slide off the left edge until only 80 px of it
                // remain visible.
                target.style.left = Mathf.Clamp(p.x, -target.resolvedStyle.width + 80f, maxX);
                // The top never goes above 0, so the header that serves as the drag handle cannot
                // leave the screen.
                target.style.top = Mathf.Clamp(p.y, 0f, maxY);
            }, TrickleDown.NoTrickleDown);
            handle.RegisterCallback<PointerUpEvent>(e =>
            {
                if (!dragging) return;
                dragging = false;
                PointerCaptureHelper.ReleasePointer(handle, e.pointerId);
                UiLog.Verbose("UiKit: window moved to " + target.resolvedStyle.left.ToString("0")
                    + ", " + target.resolvedStyle.top.ToString("0"));
            }, TrickleDown.NoTrickleDown);
        }
    }
}
