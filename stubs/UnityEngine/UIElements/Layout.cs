// Stand-in for Unity's UI Toolkit layout: the plainest flex box, computed from the inline styles when read
// (sizes, stacking, grow; no wrap, shrink or alignment); not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>A panel root is the screen. A size is the style's width/height (pixels, or percent of the parent's),
    /// else across a column the parent's content width, along it the sum of the in-flow children's (across a row their
    /// largest); a childless text is one line (fontSize * 1.3 high, 0.6 * fontSize a character wide); in a row an
    /// element stretches to the row's height. Children stack in flexDirection after padding, borders and margins;
    /// flexGrow shares the space left. Absolute: at left/top, else right/bottom. Display None: no space.</summary>
    internal static class Layout
    {
        /// <summary>e's box in its parent (layout); world: on the screen (worldBound).</summary>
        internal static Rect Place(VisualElement e, out Rect world)
        {
            VisualElement p = e.parent;
            if (p == null)
            {
                world = e.panel != null ? new Rect(0f, 0f, Screen.width, Screen.height) : default;
                return world;
            }
            Rect pr = Place(p, out Rect pw);
            Rect r = In(e, p, pr.width, pr.height);
            world = new Rect(pw.x + r.x, pw.y + r.y, r.width, r.height);
            return r;
        }

        private static Rect In(VisualElement e, VisualElement p, float width, float height)
        {
            IStyle s = e.style;
            if (s.display.value == DisplayStyle.None)
            {
                return default;
            }
            float l = Px(p.style.paddingLeft) + B(p.style.borderLeftWidth), t = Px(p.style.paddingTop) + B(p.style.borderTopWidth);
            float cw = width - l - Px(p.style.paddingRight) - B(p.style.borderRightWidth);
            float ch = height - t - Px(p.style.paddingBottom) - B(p.style.borderBottomWidth);
            if (s.position.value == Position.Absolute)
            {
                float w = W(e, width, true), h = H(e, height);
                return new Rect(Set(s.left) ? Px(s.left, width) : Set(s.right) ? width - Px(s.right, width) - w : l,
                    Set(s.top) ? Px(s.top, height) : Set(s.bottom) ? height - Px(s.bottom, height) - h : t, w, h);
            }
            bool row = p.style.flexDirection.value == FlexDirection.Row;
            List<VisualElement> kids = p.Children().Where(Flow).ToList();
            float[] main = kids.Select(k => row ? W(k, cw, true) : H(k, ch)).ToArray();
            float free = (row ? cw : ch) - main.Sum() - kids.Sum(k => row ? Px(k.style.marginLeft, cw) + Px(k.style.marginRight, cw) : Px(k.style.marginTop, cw) + Px(k.style.marginBottom, cw));
            float grow = kids.Sum(Grow);
            float at = row ? l : t;
            for (int i = 0; ; i++)
            {
                VisualElement k = kids[i];
                float size = main[i] + (free > 0f && grow > 0f ? free * Grow(k) / grow : 0f);
                at += Px(row ? k.style.marginLeft : k.style.marginTop, cw);
                if (k == e)
                {
                    return row
                        ? new Rect(at, t + Px(s.marginTop, cw), size, Set(s.height) ? H(e, ch) : ch - Px(s.marginTop, cw) - Px(s.marginBottom, cw))
                        : new Rect(l + Px(s.marginLeft, cw), at, W(e, cw, false), size);
                }
                at += size + Px(row ? k.style.marginRight : k.style.marginBottom, cw);
            }
        }

        /// <summary>The width in a parent content box pw wide; fit: its own (in a row, or absolute), else it fills.</summary>
        private static float W(VisualElement e, float pw, bool fit)
        {
            IStyle s = e.style;
            float w;
            if (Set(s.width))
            {
                w = Px(s.width, pw);
            }
            else if (s.position.value == Position.Absolute && Set(s.left) && Set(s.right))
            {
                w = pw - Px(s.left, pw) - Px(s.right, pw);
            }
            else if (!fit)
            {
                w = pw - Px(s.marginLeft, pw) - Px(s.marginRight, pw);
            }
            else
            {
                List<VisualElement> kids = e.Children().Where(Flow).ToList();
                string text = kids.Count == 0 ? Text(e) : null;
                IEnumerable<float> sizes = kids.Select(k => W(k, 0f, true) + Px(k.style.marginLeft) + Px(k.style.marginRight));
                w = Px(s.paddingLeft) + Px(s.paddingRight) + B(s.borderLeftWidth) + B(s.borderRightWidth)
                    + (text != null ? text.Length * 0.6f * FontSize(e) : Along(sizes, e.style.flexDirection.value == FlexDirection.Row));
            }
            w = Set(s.maxWidth) ? Math.Min(w, Px(s.maxWidth, pw)) : w;
            return Math.Max(w, Px(s.minWidth, pw));
        }

        /// <summary>The height in a parent content box ph high (0 when that is not known yet).</summary>
        private static float H(VisualElement e, float ph)
        {
            IStyle s = e.style;
            float h;
            if (Set(s.height))
            {
                h = Px(s.height, ph);
            }
            else if (s.position.value == Position.Absolute && Set(s.top) && Set(s.bottom))
            {
                h = ph - Px(s.top, ph) - Px(s.bottom, ph);
            }
            else
            {
                List<VisualElement> kids = e.Children().Where(Flow).ToList();
                string text = kids.Count == 0 ? Text(e) : null;
                IEnumerable<float> sizes = kids.Select(k => H(k, 0f) + Px(k.style.marginTop) + Px(k.style.marginBottom));
                h = Px(s.paddingTop) + Px(s.paddingBottom) + B(s.borderTopWidth) + B(s.borderBottomWidth)
                    + (text != null ? FontSize(e) * 1.3f : Along(sizes, e.style.flexDirection.value == FlexDirection.Column));
            }
            return Math.Max(h, Px(s.minHeight, ph));
        }

        /// <summary>Sizes along the axis add up; across it the largest counts.</summary>
        private static float Along(IEnumerable<float> sizes, bool along) => along ? sizes.Sum() : sizes.DefaultIfEmpty(0f).Max();

        private static bool Flow(VisualElement e) => e.style.display.value != DisplayStyle.None && e.style.position.value != Position.Absolute;

        private static float Grow(VisualElement e) => B(e.style.flexGrow);

        /// <summary>The text a childless element shows: a text element's, or a text field's value in its input box.</summary>
        private static string Text(VisualElement e) => e is TextElement t ? t.text
            : e.ClassListContains(TextField.inputUssClassName) ? (e.parent as TextField)?.value : null;

        /// <summary>Inherited from the nearest ancestor that sets it; 14 by default.</summary>
        private static float FontSize(VisualElement e)
        {
            for (; e != null; e = e.parent)
            {
                if (Set(e.style.fontSize))
                {
                    return e.style.fontSize.value.value;
                }
            }
            return 14f;
        }

        private static bool Set(StyleLength s) => s.keyword == StyleKeyword.Undefined;

        private static float B(StyleFloat f) => f.keyword == StyleKeyword.Undefined ? f.value : 0f;

        /// <summary>Pixels, or percent of whole; 0 when not set.</summary>
        internal static float Px(StyleLength s, float whole = 0f) => !Set(s) ? 0f : s.value.unit == LengthUnit.Percent ? whole * s.value.value / 100f : s.value.value;
    }
}
