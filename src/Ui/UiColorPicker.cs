/*
 * Flattens any value into a single capped log line, and builds a color editor whose widgets all
 * edit one stored color. Every input path (swatch click, RGB slider, brightness slider, typed hex)
 * writes the stored color and then calls Show, which pushes the color back into the other widgets
 * without firing their callbacks, so edits never loop. Hue and saturation are cached apart from
 * the color, so the brightness slider can restore a hue after the color has passed through black
 * or gray. The caller's callback receives the hex string after user edits; Set changes the color
 * silently.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>A value as one log line, capped at 160 characters.</summary>
    internal static class ShownText
    {
        /// <summary>
        /// A null value prints as "null". Line breaks become " | ", and the text "CHECK OFF" is
        /// rewritten as "CHECK_OFF".
        /// </summary>
        internal static string Of(object value)
        {
            string s = value == null ? "null" : value.ToString();
            // "\r\n" is replaced before the single characters, so a Windows line break yields one
            // separator rather than two.
            s = s.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ")
                .Replace("CHECK OFF", "CHECK_OFF");

            // A 200-character string is cut to its first 160 characters, followed by "... (200
            // chars)".
            return s.Length > 160 ? s.Substring(0, 160) + "... (" + s.Length + " chars)" : s;
        }
    }

    /// <summary>
    /// A hex color box: clickable palette swatches, a live preview, RGB sliders,
    /// an optional brightness slider and a typeable hex field.
    /// </summary>
    public sealed class UiColorPicker
    {
        /// <summary>The edited color as a hex string ("#FFFFFF"), live while dragging.</summary>
        public string Hex { get { return "#" + ColorUtility.ToHtmlStringRGB(_c); } }
        public Color Color { get { return _c; } }

        public readonly VisualElement Root;
        private readonly System.Action<string> _changed; // fires with the hex after any change

        private readonly TextField _hex;
        private readonly VisualElement _preview;
        private readonly UiSlider _r, _g, _b, _bright;
        private Color _c; private float _h, _s; // keep hue/sat across value drags at zero

        /// <summary>The 14 palette swatches, in order.</summary>
        private static readonly string[] Palette = { "#FFFFFF", "#000000", "#E8D5A9", "#FFB85C", "#C0392B", "#E67E22", "#F1C40F", "#2ECC71", "#1ABC9C", "#00FFFF", "#3498DB", "#9B59B6", "#FF33FF", "#7F8C8D" };

        public UiColorPicker(string hex, System.Action<string> changed, bool brightness)
        {
            _changed = changed;
            // Text that does not parse falls back to white. Alpha is then forced to 1 because the
            // hex string carries RGB only.
            if (!ColorUtility.TryParseHtmlString(hex ?? "#FFFFFF", out _c)) _c = Color.white;
            // The HSV value computed here is used only to seed the brightness slider.
            _c.a = 1f; Color.RGBToHSV(_c, out _h, out _s, out float v);

            Root = new VisualElement();
            Root.style.flexShrink = 0;

            // preview of the current color
            _preview = new VisualElement(); _preview.style.height = 26; UiKit.Radius(_preview, 4); UiKit.Borders(_preview, 1, UiKit.Border);
            Root.Add(_preview);

            // palette: a wrapping row of swatches
            VisualElement palette = new VisualElement();
            palette.style.flexDirection = FlexDirection.Row; palette.style.flexWrap = Wrap.Wrap;
            palette.style.flexShrink = 0; palette.style.marginTop = 8; palette.style.marginBottom = 4;
            foreach (string p in Palette)
            {
                // The parse result is ignored, so an entry in the palette table that fails to
                // parse gives a swatch with Unity's default color.
                ColorUtility.TryParseHtmlString(p, out Color pc);
                VisualElement sw = new VisualElement();
                sw.style.width = 28; sw.style.height = 28; sw.style.marginRight = 6; sw.style.marginTop = 4;
                sw.style.backgroundColor = pc; UiKit.Radius(sw, 4); UiKit.Borders(sw, 1, UiKit.Border);
                
                sw.RegisterCallback<PointerEnterEvent>(_ => { UiKit.Borders(sw, 2, UiKit.Gold); });
                
                sw.RegisterCallback<PointerLeaveEvent>(_ => { UiKit.Borders(sw, 1, UiKit.Border); });
                
                sw.RegisterCallback<PointerDownEvent>(e => {
                    // Only the primary button (0) picks a swatch; other buttons are logged and
                    // ignored.
                    if (e.button != 0)
                    {
                        UiLog.Verbose("UiColorPicker: swatch " + p + " ignored, button " + e.button);
                        return;
                    }
                    UiLog.Verbose("UiColorPicker: swatch " + p);
                    SetColor(pc, true, true);
                });

                palette.Add(sw);
            }
            Root.Add(palette);

            // sliders: 0-255 per channel
            _r = new UiSlider(0, 255, _c.r * 255, "0", x => { _c.r = x / 255; FromRgb(); });
            _g = new UiSlider(0, 255, _c.g * 255, "0", x => { _c.g = x / 255; FromRgb(); });
            _b = new UiSlider(0, 255, _c.b * 255, "0", x => { _c.b = x / 255; FromRgb(); });
            Root.Add(UiControls.Row("Red", _r.Root)); Root.Add(UiControls.Row("Green", _g.Root)); Root.Add(UiControls.Row("Blue", _b.Root));

            if (brightness)
            {
                // brightness in percent of the HSV value
                _bright = new UiSlider(0, 100, v * 100, "0", OnBrightness, new[] { 0f, .25f, .5f, .75f, 1f });
                Root.Add(UiControls.Row("Brightness", _bright.Root));
            }

            // hex: typeable, fixed width
            _hex = UiControls.TextField(Hex, 7, OnHexTyped);
            _hex.style.width = 130; _hex.style.flexGrow = 0;
            VisualElement hexRow = UiControls.Row("Hex", _hex); _hex.style.flexGrow = 0; Root.Add(hexRow);

            // This must run after _hex exists, because Show writes into the hex field.
            Show(all: true);
        }

        private void OnBrightness(float percent)
        {
            // The color is rebuilt from the cached hue and saturation. Pure red (_h 0, _s 1) at
            // 50% becomes (0.5, 0, 0), and dragging back up restores red even after reaching
            // black.
            float v = Mathf.Clamp01(percent / 100);
            Color c = Color.HSVToRGB(_h, _s, v); c.a = 1;
            _c = c;
            UiLog.Verbose("UiColorPicker: brightness " + percent.ToString("0") + "% -> " + Hex);
            // fromBrightness rewrites the RGB sliders but leaves the brightness slider alone, so
            // it does not fight the drag.
            Show(fromBrightness: true);
            _changed?.Invoke(Hex);
        }

        /// <summary>
        /// Sliders moved: hue/sat follow the color while it has brightness, so
        /// dragging to black keeps them for the brightness slider.
        /// </summary>
        private void FromRgb()
        {
            if (UiLog.On) UiLog.Verbose("UiColorPicker.FromRgb()");
            Color.RGBToHSV(_c, out float h, out float s, out float v);
            // At black, RGBToHSV reports hue and saturation 0, so the cache updates only while the
            // color has value. On a gray, saturation follows (to 0) but the hue is kept.
            if (v > .001f && s > .001f) { _h = h; _s = s; }
            else if (v > .001f) _s = s; // dragging back to gray keeps the chosen hue
            Show();
            _changed?.Invoke(Hex);
        }

        private void OnHexTyped(string text)
        {
            // Input is accepted with or without '#', but only as exactly six digits, so shorter
            // and longer forms that the parser would take are rejected here.
            if (text == null || text.TrimStart('#').Length != 6
                || !ColorUtility.TryParseHtmlString(text.StartsWith("#") ? text : "#" + text, out Color c))
            {
                if (UiLog.On) UiLog.Verbose("UiColorPicker.OnHexTyped: returns (line 99)");
                return;
            }
            // A typed value that rounds to the current color does nothing, which avoids a
            // redundant notify while typing.
            if (ColorUtility.ToHtmlStringRGB(c) == ColorUtility.ToHtmlStringRGB(_c))
            {
                if (UiLog.On) UiLog.Verbose("UiColorPicker.OnHexTyped: returns (line 100)");
                return;
            }
            UiLog.Verbose("UiColorPicker: hex typed " + text);
            // notify keeps its default of true, so the callback fires with the new hex.
            SetColor(c, updateHex: false);
        }

        /// <summary>Update the preview, the sliders and the hex field.</summary>
        private void Show(bool all = false, bool fromBrightness = false)
        {
            if (UiLog.On) UiLog.Verbose("UiColorPicker.Show(all=" + UiLog.Shown(all) + ", fromBrightness=" + UiLog.Shown(fromBrightness) + ")");
            _preview.style.backgroundColor = _c;
            // After an RGB drag the moved slider already shows its value, so channel sliders are
            // rewritten only on full or brightness updates.
            if (all || fromBrightness) { _r.SetValueWithoutNotify(_c.r * 255); _g.SetValueWithoutNotify(_c.g * 255); _b.SetValueWithoutNotify(_c.b * 255); }
            if (_bright != null && !fromBrightness)
            {
                Color.RGBToHSV(_c, out _, out _, out float v);
                _bright.SetValueWithoutNotify(v * 100);
            }
            // Writing without notify keeps OnHexTyped from firing back into SetColor.
            _hex.SetValueWithoutNotify(Hex);
        }

        private void SetColor(Color c, bool updateHex, bool notify = true)
        {
            if (UiLog.On) UiLog.Verbose("UiColorPicker.SetColor(c=" + UiLog.Shown(c) + ", updateHex=" + UiLog.Shown(updateHex) + ", notify=" + UiLog.Shown(notify) + ")");
            c.a = 1; _c = c; Color.RGBToHSV(_c, out float h, out float s, out float v);
            // This keeps the same cache rule as FromRgb, so swatches such as black or gray keep
            // the last hue for the brightness slider.
            if (v > .001f && s > .001f) { _h = h; _s = s; }
            else if (v > .001f) _s = s;
            Show(all: true);
            if (!updateHex) _hex.SetValueWithoutNotify(_hex.value);
            if (notify) _changed?.Invoke(Hex);
        }

        /// <summary>Set the color from outside without notifying; true when the color took.</summary>
        public bool Set(Color c)
        {
            if (UiLog.On) UiLog.Verbose("UiColorPicker.Set(c=" + UiLog.Shown(c) + ")");
            System.Boolean set; SetColor(c, updateHex: true, notify: false);
            // The check compares 8-bit RGB hex strings, so alpha in the input never affects the
            // result.
            set = ColorUtility.ToHtmlStringRGB(_c) == ColorUtility.ToHtmlStringRGB(new Color(c.r, c.g, c.b, 1));
            if (UiLog.On) UiLog.Verbose("UiColorPicker.Set: returns " + UiLog.Shown(set) + " (line 131)");
            return set;
        }

    }
}
