using System;

namespace FenriRo.Ui
{
    /// <summary>
    /// Math for the model viewer: how far the camera has to stand back so a model of a
    /// given bounding-box size fits the view, how yaw, pitch and zoom are kept in their
    /// ranges, where the camera sits on its orbit, and the axes a view-space drag moves
    /// the pan target along.
    ///
    /// Everything is plain float/double arithmetic with no Unity types.
    ///
    /// Conventions, shared by every method here and by ViewerOrbit:
    ///   * angles are degrees;
    ///   * yaw 0 with pitch 0 puts the camera on the -Z side of the model;
    ///   * pitch above the horizon is positive, Y is up.
    /// </summary>
    internal static class ViewerMath
    {
        private const double Rad = Math.PI / 180.0;

        /// <summary>
        /// The fit distance is never shorter than this many model radii.
        /// </summary>
        internal const float MinDistanceRadii = 1.5f;

        // ------------------------------------------------------------------
        // View fit
        // ------------------------------------------------------------------

        /// <summary>
        /// Shortest dolly distance at which a box standing in front of the camera fits a
        /// perspective view: its half-width on the width of the frustum at that distance,
        /// its half-height likewise, both widened by the margin, and never less than
        /// MinDistanceRadii radii.
        ///
        /// Bad input is put to safe values: a FOV outside (1, 179) becomes 30 degrees, a
        /// bad aspect 1, a bad margin 0, a bad radius 0.5, and an empty or infinite
        /// half-size the radius.
        /// </summary>
        internal static float FitDistance(
            float halfWidth, float halfHeight, float radius,
            float verticalFovDeg, float aspect, float margin)
        {
            // Written as negated comparisons so a NaN also fails and falls back to 30.
            if (!(verticalFovDeg > 1f) || !(verticalFovDeg < 179f))
            {
                verticalFovDeg = 30f;
            }
            // Negated comparisons send NaN to 1 as well; the 0.01 floor keeps tanH from coming
            // near zero.
            if (!(aspect > 0.01f) || float.IsInfinity(aspect))
            {
                aspect = 1f;
            }
            if (!(margin >= 0f) || float.IsInfinity(margin))
            {
                margin = 0f;
            }
            if (!(radius > 0f) || float.IsInfinity(radius))
            {
                radius = 0.5f;
            }
            // An axis that covers nothing falls back to the radius.
            halfWidth = halfWidth > 0f && !float.IsInfinity(halfWidth) ? halfWidth : radius;
            halfHeight = halfHeight > 0f && !float.IsInfinity(halfHeight) ? halfHeight : radius;

            // half-height / half-width of the view at distance 1 from the eye.
            double tanV = Math.Tan(verticalFovDeg * 0.5 * Rad);
            // Example: a 30° FOV gives tanV ≈ 0.268, and an aspect of 2 gives tanH ≈ 0.536.
            double tanH = tanV * aspect;

            // The half-sizes are what the box demands along the view's right and up
            // axes; the larger of the two distances covers both.
            double margined = 1d + margin;
            // Example: halfWidth 1 with margin 0.08 gives 1.08 / 0.536 ≈ 2.01 for the width.
            double byWidth = halfWidth * margined / tanH;
            double byHeight = halfHeight * margined / tanV;

            // With halfHeight 1, the height needs 1.08 / 0.268 ≈ 4.03, which wins over the width's
            // 2.01 unless 1.5 radii is larger.
            return (float)Math.Max(radius * MinDistanceRadii, Math.Max(byWidth, byHeight));
        }

        // ------------------------------------------------------------------
        // Angles
        // ------------------------------------------------------------------

        /// <summary>
        /// Pitch kept in <c>[-limit, limit]</c>, the limit itself in [0, 89]. NaN gives 0.
        /// </summary>
        internal static float ClampPitch(float pitch, float limit)
        {
            // The limit is clamped first, so a negative or too-large limit still gives a valid
            // range.
            limit = Math.Max(0f, Math.Min(89f, float.IsNaN(limit) ? 0f : limit)); // exactly 90 makes LookRotation degenerate
            if (float.IsNaN(pitch))
            {
                return 0f;
            }
            return Math.Max(-limit, Math.Min(limit, pitch));
        }

        /// <summary>
        /// Yaw wrapped into <c>(-180, 180]</c> by whole turns. NaN and infinity give 0.
        /// </summary>
        internal static float WrapYaw(float yaw)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
            {
                return 0f;
            }
            // C# % keeps the dividend's sign, so the result lies in (-360, 360) and one correction
            // each way is enough. For example, 540 gives 180 and -540 gives 180.
            double wrapped = yaw % 360d;
            if (wrapped > 180d)
            {
                wrapped -= 360d;
            }
            if (wrapped <= -180d)
            {
                wrapped += 360d;
            }
            return (float)wrapped;
        }

        // ------------------------------------------------------------------
        // Orbit steps
        // ------------------------------------------------------------------

        /// <summary>
        /// Zoom after a number of steps: each step multiplies it by the factor, and the
        /// result lands in <c>[min, max]</c>.
        /// </summary>
        internal static float StepZoom(float zoom, float steps, float factor, float min, float max)
        {
            if (!(min > 0f))
            {
                min = 0.01f;
            }
            if (max < min)
            {
                max = min;
            }
            // A factor at or below 1 (or NaN) is treated as 1, so steps then leave the zoom
            // unchanged apart from the clamp.
            if (!(factor > 1f))
            {
                factor = 1f;
            }
            if (!(zoom > 0f) || float.IsInfinity(zoom))
            {
                zoom = 1f;
            }
            // A negative step count divides the zoom: with a factor of 1.2, -1 step turns 1 into
            // about 0.833.
            double stepped = zoom * Math.Pow(factor, float.IsNaN(steps) ? 0f : steps);
            return (float)Math.Max((double)min, Math.Min((double)max, stepped));
        }

        // ------------------------------------------------------------------
        // Rail
        // ------------------------------------------------------------------

        /// <summary>
        /// Position on a circle of <paramref name="distance"/> around the origin: yaw turns
        /// it around the vertical axis, pitch lifts it above the horizontal plane, and a
        /// pitch of 0 leaves it in the plane spanned by X and Z. Y is up.
        /// </summary>
        internal static void Orbit(float yawDeg, float pitchDeg, float distance,
            out float x, out float y, out float z)
        {
            double yaw = yawDeg * Rad;
            double pitch = pitchDeg * Rad;
            // The circle's radius in the horizontal plane shrinks with cos(pitch); for example,
            // 60° of pitch halves it.
            double ring = distance * Math.Cos(pitch);
            // Yaw 0 gives (0, 0, -distance), which is the -Z side the class conventions describe.
            x = (float)(-ring * Math.Sin(yaw));
            y = (float)(distance * Math.Sin(pitch));
            z = (float)(-ring * Math.Cos(yaw));
        }

        // ------------------------------------------------------------------
        // Camera frame
        // ------------------------------------------------------------------

        /// <summary>
        /// The camera's right and up axes as world directions for the given yaw and pitch.
        /// The two are orthonormal whatever the angles.
        /// </summary>
        internal static void CameraAxes(float yawDeg, float pitchDeg,
            out float rx, out float ry, out float rz,
            out float ux, out float uy, out float uz)
        {
            double yaw = yawDeg * Rad;
            double pitch = pitchDeg * Rad;
            double sy = Math.Sin(yaw);
            double cy = Math.Cos(yaw);
            double sp = Math.Sin(pitch);
            double cp = Math.Cos(pitch);

            rx = (float)cy;
            // Right always lies in the horizontal plane, since the camera has no roll.
            ry = 0f;
            rz = (float)-sy;

            // Up is the cross product of the view direction and right, and it tilts back as the
            // pitch rises.
            ux = (float)(sp * sy);
            uy = (float)cp;
            uz = (float)(sp * cy);
        }

        // ------------------------------------------------------------------
        // Safety
        // ------------------------------------------------------------------

        /// <summary>
        /// Keeps (x, y, z) no longer than <paramref name="limit"/> from the origin,
        /// returning whether it had to be changed. NaN falls back to the origin.
        /// </summary>
        internal static bool ClampLength(ref float x, ref float y, ref float z, float limit)
        {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z))
            {
                x = 0f;
                y = 0f;
                z = 0f;
                return true;
            }
            limit = float.IsNaN(limit) ? 0f : Math.Max(0f, limit);
            // Computed in double so large components do not overflow while squared.
            double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
            if (length <= limit)
            {
                return false;
            }
            // The scale is only used when length is above the limit, and then length is positive;
            // the 0 fallback guards against a division by zero.
            double scale = length > 0d ? limit / length : 0d;
            x = (float)(x * scale);
            y = (float)(y * scale);
            z = (float)(z * scale);
            return true;
        }
    }
}
