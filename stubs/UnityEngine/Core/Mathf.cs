// Stand-in for Unity's UnityEngine.Mathf (float helpers); not the real engine.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Abs(float f) => Math.Abs(f);

        /// <summary>True when a and b differ by less than a millionth of the larger one (or by a tiny absolute amount).</summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);

        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;

        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;

        public static float Clamp01(float v) => Clamp(v, 0f, 1f);

        public static float Cos(float f) => MathF.Cos(f);

        public static float Sin(float f) => MathF.Sin(f);

        public static float Tan(float f) => MathF.Tan(f);

        public static float Floor(float f) => MathF.Floor(f);

        public static int FloorToInt(float f) => (int)MathF.Floor(f);

        /// <summary>Rounds to the nearest whole number, halves to the even one.</summary>
        public static float Round(float f) => MathF.Round(f);

        public static int RoundToInt(float f) => (int)MathF.Round(f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;

        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static float Min(float a, float b) => a < b ? a : b;
    }
}
