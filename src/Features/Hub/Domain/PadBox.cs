/*
 * An immutable rectangle of float position and size, with its midpoint derived on each read rather
 * than stored.
 */
using FenriRo.Core;

namespace FenriRo.Features.Hub.Domain
{
    // a rectangle used by pad selection, with its center.
    internal readonly struct PadBox
    {
        internal PadBox(float x, float y, float w, float h)
        {
            CoreLog.Every("PadRules.PadBox:22", 2.0, "PadRules.PadBox");
            X = x; Y = y; W = w; H = h;
        }

        internal float X { get; }
        internal float Y { get; }
        internal float W { get; }
        internal float H { get; }

        /// <summary>
        /// The midpoint is the left edge plus half the width, so X=10 and W=4 give 12; a negative
        /// width puts it left of X.
        /// </summary>
        internal float CenterX => X + W / 2f;
        internal float CenterY => Y + H / 2f;

        public override string ToString()
        {
            CoreLog.Every("PadRules.ToString:38", 2.0, "PadRules.ToString returns");
            return $"({X:0},{Y:0} {W:0}x{H:0})";
        }
    }
}
