// Stand-in for Unity's UnityEngine.Color, Color32 and ColorUtility (plain maths); not the real engine.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>A colour with float channels 0..1.</summary>
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);

        public static Color black => new Color(0, 0, 0, 1);

        public static Color clear => new Color(0, 0, 0, 0);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Colour of hue h, saturation s and value v (each 0..1), opaque.</summary>
        public static Color HSVToRGB(float h, float s, float v)
        {
            float h6 = (h - MathF.Floor(h)) * 6f;
            int i = (int)h6 % 6;
            float f = h6 - (int)h6;
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            return i switch
            {
                0 => new Color(v, t, p, 1),
                1 => new Color(q, v, p, 1),
                2 => new Color(p, v, t, 1),
                3 => new Color(p, q, v, 1),
                4 => new Color(t, p, v, 1),
                _ => new Color(v, p, q, 1),
            };
        }

        /// <summary>Hue, saturation and value (each 0..1) of c; alpha is ignored.</summary>
        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = MathF.Max(c.r, MathF.Max(c.g, c.b));
            float d = max - MathF.Min(c.r, MathF.Min(c.g, c.b));
            v = max;
            s = max > 0 ? d / max : 0;
            if (d <= 0)
            {
                h = 0;
                return;
            }
            h = max == c.r ? (c.g - c.b) / d : max == c.g ? 2 + (c.b - c.r) / d : 4 + (c.r - c.g) / d;
            h = (h < 0 ? h + 6 : h) / 6;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    /// <summary>A colour with byte channels 0..255.</summary>
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, each channel clamped to 0..1 and rounded to 0..255.</summary>
        public static string ToHtmlStringRGB(Color c) => Byte(c.r).ToString("X2") + Byte(c.g).ToString("X2") + Byte(c.b).ToString("X2");

        private static int Byte(float f) => (int)MathF.Round(Mathf.Clamp01(f) * 255f);

        /// <summary>Reads "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name (red, green, blue, white, black,
        /// yellow, cyan, magenta, grey/gray; any case).</summary>
        public static bool TryParseHtmlString(string s, out Color c)
        {
            c = new Color(0, 0, 0, 1);
            // Unity's TryParseHtmlString also knows further names, among them orange, purple and
            // lime; in this stub any name not listed here fails to parse.
            s = (s ?? "").Trim().ToLowerInvariant() switch
            {
                "red" => "#ff0000",
                "green" => "#008000",
                "blue" => "#0000ff",
                "white" => "#ffffff",
                "black" => "#000000",
                "yellow" => "#ffff00",
                "cyan" => "#00ffff",
                "magenta" => "#ff00ff",
                "grey" or "gray" => "#808080",
                string other => other,
            };
            if (!s.StartsWith('#') || !uint.TryParse(s.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint n))
            {
                return false;
            }
            int len = s.Length - 1;
            if (len == 3 || len == 4)
            {
                // Each digit is doubled: #F80 is #FF8800.
                uint wide = 0;
                for (int i = len - 1; i >= 0; i--)
                {
                    wide = (wide << 8) | (((n >> (4 * i)) & 0xF) * 0x11);
                }
                n = wide;
                len *= 2;
            }
            if (len == 6)
            {
                n = (n << 8) | 0xFF;
            }
            else if (len != 8)
            {
                return false;
            }
            c = new Color((n >> 24) / 255f, ((n >> 16) & 0xFF) / 255f, ((n >> 8) & 0xFF) / 255f, (n & 0xFF) / 255f);
            return true;
        }
    }
}
