// Stand-in for Unity's UnityEngine.Quaternion (Euler and rotating a vector); not the real engine.
using System;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        private Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>Rotation by z degrees around z, then x around x, then y around y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            float h = Mathf.Deg2Rad / 2;
            float sx = MathF.Sin(x * h), cx = MathF.Cos(x * h);
            float sy = MathF.Sin(y * h), cy = MathF.Cos(y * h);
            float sz = MathF.Sin(z * h), cz = MathF.Cos(z * h);
            return new Quaternion(
                cy * sx * cz + sy * cx * sz,
                sy * cx * cz - cy * sx * sz,
                cy * cx * sz - sy * sx * cz,
                cy * cx * cz + sy * sx * sz);
        }

        public static Vector3 operator *(Quaternion a, Vector3 b)
        {
            // t = 2 (q.xyz x v); v' = v + w t + q.xyz x t
            Quaternion q = a;
            Vector3 v = b;
            float tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
    }
}
