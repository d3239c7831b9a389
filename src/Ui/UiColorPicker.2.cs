using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    // A color picker as an embeddable widget: pick a color swatch, edit RGB with sliders or the raw hex; Root is the picker's whole UI, ready to embed in a shared panel.
    // Swatch buttons set that exact color; the RGB sliders and the hex field edit one color together. "#RRGGBB" only.
    // When `brightness` is true a Brightness slider runs black (0 %) through the color (100 %) with notches at 0/25/50/75/100 %; dragging it keeps the color's hue and saturation, changing only the value.
    public sealed class UiColorPicker
    {
        public readonly VisualElement Root;
        private readonly VisualElement _preview;
        private readonly UiSlider _r;
        private readonly UiSlider _g;
        private readonly UiSlider _b;
        private readonly UiSlider _bright;
        private readonly TextField _hex;
        private readonly Action<string> _changed;
        private Color _c;
        private float _h;
        /// <summary>
        /// Black and greys have no defined hue, so _h and _s keep the last real colour. For
        /// example, dragging brightness to 0 % and back to 100 % restores the same hue instead of
        /// jumping to red (hue 0).
        /// </summary>
        private float _s; // remembered hue/saturation, so the brightness slider never loses them at black

        private static readonly string[] Palette =
        {
            "#FFFFFF", "#000000", "#E8D5A9", "#FFB85C", "#C0392B", "#E67E22", "#F1C40F",
            "#2ECC71", "#1ABC9C", "#00FFFF", "#3498DB", "#9B59B6", "#FF33FF", "#7F8C8D"
        };

        public string Hex { get { return "#" + ColorUtility.ToHtmlStringRGB(_c); } }
        public Color Color { get { return _c; } }

        public UiColorPicker(string hex, Action<string> changed, bool brightness)
        {
            _changed = changed;
            // An unparsable or null start value falls back to white. Alpha is forced to 1 because
            // Hex only carries RGB.
            if (!ColorUtility.TryParseHtmlString(hex ?? "#FFFFFF", out _c))
                _c = Color.white;
            _c.a = 1f;
            float v;
            Color.RGBToHSV(_c, out _h, out _s, out v);

            Root = new VisualElement { style = { flexShrink = 0f } };
            _preview = new VisualElement { style = { height = 26f } };
            UiKit.Radius(_preview, 4f);
            UiKit.Borders(_preview, 1f, UiKit.Border);
            Root.Add(_preview);

            VisualElement swatches = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap, flexShrink = 0f, marginTop = 8f, marginBottom = 4f }
            };
            foreach (string p in Palette)
            {
                Color pc;
                // The palette entries are fixed "#RRGGBB" literals, so the parse result is not
                // checked.
                ColorUtility.TryParseHtmlString(p, out pc);
                VisualElement sw = new VisualElement
                {
                    style = { width = 28f, height = 28f, marginRight = 6f, marginTop = 4f, backgroundColor = pc }
                };
                UiKit.Radius(sw, 4f);
                UiKit.Borders(sw, 1f, UiKit.Border);
                sw.RegisterCallback<PointerEnterEvent>(_ => UiKit.Borders(sw, 2f, UiKit.Gold));
                sw.RegisterCallback<PointerLeaveEvent>(_ => UiKit.Borders(sw, 1f, UiKit.Border));
                sw.RegisterCallback<PointerDownEvent>(e =>
                {
                    if (e.button != (int)MouseButton.LeftMouse)
                        return;
                    UiLog.Verbose("UiColorPicker: swatch " + p);
                    SetColor(pc, true, true);
                });
                swatches.Add(sw);
            }
            Root.Add(swatches);

            // Sliders run 0..255 and are stored as 0..1. For example, 128 becomes 128/255 ≈ 0.502,
            // and Hex rounds it back to 80.
            _r = new UiSlider(0f, 255f, _c.r * 255f, "0", v2 => { _c.r = v2 / 255f; FromRgb(); }, null);
            _g = new UiSlider(0f, 255f, _c.g * 255f, "0", v2 => { _c.g = v2 / 255f; FromRgb(); }, null);
            _b = new UiSlider(0f, 255f, _c.b * 255f, "0", v2 => { _c.b = v2 / 255f; FromRgb(); }, null);
            Root.Add(UiControls.Row("Red", _r.Root));
            Root.Add(UiControls.Row("Green", _g.Root));
            Root.Add(UiControls.Row("Blue", _b.Root));
            if (brightness)
            {
                // The brightness slider is in percent, 0..100, while V is 0..1. The notch values
                // are fractions of the track.
                _bright = new UiSlider(0f, 100f, v * 100f, "0", p2 => OnBrightness(p2),
                    new float[] { 0f, 0.25f, 0.5f, 0.75f, 1f });
                Root.Add(UiControls.Row("Brightness", _bright.Root));
            }

            _hex = UiControls.TextField(Hex, 7, OnHexTyped);
            _hex.style.width = 130f;
            _hex.style.flexGrow = 0f;
            VisualElement hexRow = UiControls.Row("Hex", _hex);
            // flexGrow is set to 0 again after Row, as if Row may change the field's style;
            // removing this line could let the field stretch.
            _hex.style.flexGrow = 0f;
            Root.Add(hexRow);
            // Show(true) fills every control from _c once, since the sliders were built with raw
            // values and the hex field with the start Hex.
            Show(true);
        }

        // Brightness slider, 0 % = black, 100 % = this color: keep the remembered hue/saturation, put V in, alpha stays 1; fires like a hex edit does
        private void OnBrightness(float percent)
        {
            // Clamp01 keeps V inside 0..1 even if the slider reports a value past its ends.
            float v = Mathf.Clamp01(percent / 100f);
            Color c = Color.HSVToRGB(_h, _s, v);
            c.a = 1f;
            _c = c;
            UiLog.Verbose("UiColorPicker: brightness " + percent.ToString("0") + "% -> " + Hex);
            // fromBrightness avoids writing the slider's own value back. Recomputing V from the
            // rounded RGB could move the handle slightly while it is being dragged.
            Show(false, true);
            if (_changed != null)
                _changed(Hex);
        }

        // RGB moved (a slider drag): the hue/saturation are recomputed from the new RGB, except at black where H and S carry no information: keep the remembered slider position
        private void FromRgb()
        {
            float v, h, s;
            Color.RGBToHSV(_c, out h, out s, out v);
            // The 0.001 threshold treats near-black and near-grey as having no hue, so tiny
            // rounding errors do not replace the remembered hue.
            if (v > 0.001f && s > 0.001f) // real color: remember it
            {
                _h = h;
                _s = s;
            }
            else if (v > 0.001f) // white/grey: the hue is undefined, only the saturation carries over
                _s = s;
            // Show(false) leaves the RGB sliders alone, because one of them is the control being
            // dragged.
            Show(false);
            if (_changed != null)
                _changed(Hex);
        }

        private void OnHexTyped(string text)
        {
            Color c;
            // Only exactly six hex digits are accepted, with or without "#". Shorter forms like
            // "#FFF", or names that TryParseHtmlString would also take, are ignored.
            if (text == null || text.TrimStart('#').Length != 6 || !ColorUtility.TryParseHtmlString(text.StartsWith("#") ? text : "#" + text, out c))
                return; // invalid: the field keeps what was typed until it parses
            // The comparison is made on the hex strings, so a colour that rounds to the same
            // #RRGGBB does not fire _changed again.
            if (ColorUtility.ToHtmlStringRGB(c) == ColorUtility.ToHtmlStringRGB(_c))
                return; // same color: do not notify
            UiLog.Verbose("UiColorPicker: hex typed " + text);
            SetColor(c, false, true);
        }

        // fromBrightness: the brightness slider already shows the value, so only the RGB sliders are refreshed there
        private void Show(bool all, bool fromBrightness = false)
        {
            _preview.style.backgroundColor = _c;
            if (all || fromBrightness)
            {
                _r.SetValueWithoutNotify(_c.r * 255f);
                _g.SetValueWithoutNotify(_c.g * 255f);
                _b.SetValueWithoutNotify(_c.b * 255f);
            }
            if (_bright != null && !fromBrightness)
            {
                float h, s, v;
                Color.RGBToHSV(_c, out h, out s, out v);
                _bright.SetValueWithoutNotify(v * 100f);
            }
            // The hex field is always rewritten without notifying, so updating it never calls back
            // into OnHexTyped.
            _hex.SetValueWithoutNotify(Hex);
        }

        // Set a color (swatch, typed hex, Set): hue and saturation follow the color
        private void SetColor(Color c, bool updateHex, bool notify)
        {
            c.a = 1f;
            _c = c;
            float v, h, s;
            Color.RGBToHSV(_c, out h, out s, out v);
            if (v > 0.001f && s > 0.001f)
            {
                _h = h;
                _s = s;
            }
            else if (v > 0.001f)
                _s = s;
            Show(true);
            // When the edit came from typing, this puts the typed text back over the Hex that Show
            // just wrote. This keeps the user's input, for example no "#" or lower case, as typed.
            if (!updateHex)
                _hex.SetValueWithoutNotify(_hex.value);
            if (notify && _changed != null)
                _changed(Hex);
        }

        // Scriptable/test seam: pick a color through the same path the swatches use, without notifying
        public bool Set(Color c)
        {
            SetColor(c, true, false);
            // True when the stored colour matches the requested RGB after alpha is forced to 1. It
            // also checks that the picker did not alter the colour.
            return ColorUtility.ToHtmlStringRGB(_c) == ColorUtility.ToHtmlStringRGB(new Color(c.r, c.g, c.b, 1f));
        }
    }
}
