using System;

namespace FenriRo.Ui
{
    /// <summary>
    /// Where the model viewer's camera sits: yaw and pitch on its orbit, the zoom
    /// multiplier on the fit distance, and the pan target offset (PanX, PanY, PanZ) in
    /// view heights, with the limits every move is held to.
    ///
    /// Nothing here touches Unity.
    /// </summary>
    internal sealed class ViewerOrbit
    {
        /// <summary>Components below this are considered zero.</summary>
        private const float Tiny = 1e-6f;

        private readonly ViewerSettings _settings;
        private readonly Action<string> _log;

        private static bool Differs(float a, float b)
        {
            // Negated so a NaN on either side counts as a difference.
            return !(Math.Abs(a - b) <= Tiny);
        }

        /// <summary>Horizontal turn around the vertical axis, wrapped into (-180, 180].</summary>
        internal float Yaw { get; private set; }

        /// <summary>Height above the horizon, kept in [-PitchLimit, PitchLimit].</summary>
        internal float Pitch { get; private set; }

        /// <summary>Multiplier on the fit distance, kept in [ZoomMin, ZoomMax].</summary>
        internal float Zoom { get; private set; }

        // ------------------------------------------------------------------
        // Pan target, in view heights
        // ------------------------------------------------------------------

        /// <summary>X component of the pan target offset, in view heights.</summary>
        internal float PanX { get; private set; }

        /// <summary>Y component of the pan target offset, in view heights.</summary>
        internal float PanY { get; private set; }

        /// <summary>Z component of the pan target offset, in view heights.</summary>
        internal float PanZ { get; private set; }

        /// <param name="log">Optional sink for log lines.</param>
        internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
        {
            // With null settings the defaults are used, and these are not passed through
            // ViewerSettings.Clamp.
            _settings = settings ?? new ViewerSettings();
            _log = log;
            Reset();
        }

        /// <summary>
        /// Back to the configured start view. True when that moved it; already sitting in
        /// the start view logs that instead.
        /// </summary>
        internal bool Reset()
        {
            float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
            float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
            // The pan is compared exactly, while the angles use the Tiny tolerance.
            bool panMoved = PanX != 0f || PanY != 0f || PanZ != 0f;
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch)
                || Differs(Zoom, 1f) || panMoved;
            Yaw = yaw;
            Pitch = pitch;
            Zoom = 1f;
            PanX = 0f;
            PanY = 0f;
            PanZ = 0f;
            Log("ViewerOrbit: reset to " + this + (changed ? "" : " (already there)"));
            return changed;
        }

        /// <summary>
        /// One target move from a screen drag: dx and dy screen pixels move the target
        /// PanSpeed / (frame height × zoom) view heights per pixel along the camera's
        /// right and up axes, against the drag horizontally and with it vertically.
        ///
        /// Only the target moves; yaw, pitch and zoom are untouched. The target is held to
        /// PanLimit view heights, and a move that the limit stops entirely is logged.
        /// True when the target moved.
        /// </summary>
        internal bool Pan(float dx, float dy, float frameHeightPx)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: pan with NaN ignored");
                return false;
            }
            if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
            {
                Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable");
                return false;
            }

            // The zoom floor of 0.01 avoids a division by zero. Example: PanSpeed 1, a 420 px
            // frame and zoom 1 give about 0.00238 view heights per pixel.
            float hPerPx = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));
            float rx, ry, rz, ux, uy, uz;
            ViewerMath.CameraAxes(Yaw, Pitch, out rx, out ry, out rz, out ux, out uy, out uz);
            // A drag to the right moves the target to the camera's left, so the model follows the
            // cursor.
            float fx = -rx * dx + ux * dy;
            float fy = -ry * dx + uy * dy;
            float fz = -rz * dx + uz * dy;
            float x = PanX + fx * hPerPx;
            float y = PanY + fy * hPerPx;
            float z = PanZ + fz * hPerPx;

            // Clamped before the move test, so a drag that pushes outward at the limit leaves the
            // target where it is.
            bool limited = ViewerMath.ClampLength(ref x, ref y, ref z, _settings.PanLimit);
            bool moved = Math.Abs(x - PanX) > Tiny || Math.Abs(y - PanY) > Tiny
                || Math.Abs(z - PanZ) > Tiny;
            if (moved)
            {
                PanX = x;
                PanY = y;
                PanZ = z;
            }
            else if (limited)
            {
                Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
            }
            return moved;
        }

        /// <summary>
        /// One mouse move over the view with the button down, in pixels: dragging right
        /// decreases yaw, dragging up increases pitch, both by RotateSpeed degrees per
        /// pixel. True if either moved.
        /// </summary>
        internal bool Drag(float dx, float dy)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: drag with NaN ignored");
                return false;
            }

            // Subtracting dx makes a drag to the right lower the yaw.
            float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
            float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
            bool moved = Differs(yaw, Yaw) || Differs(pitch, Pitch);
            Yaw = yaw;
            Pitch = pitch;
            return moved;
        }

        /// <summary>
        /// One zoom step: each step multiplies the zoom by ZoomStep, negative steps divide
        /// it. True if that moved the camera - a step that lands on the same value says so
        /// in the log.
        /// </summary>
        internal bool StepZoom(float steps)
        {
            float zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
            // Every step is logged, including one that does not move.
            bool moved = Differs(zoom, Zoom);
            Log("ViewerOrbit: zoom " + F(Zoom) + " -> " + F(zoom) + " (" + F(steps)
                + " step(s), range " + F(_settings.ZoomMin) + ".." + F(_settings.ZoomMax) + ")"
                + (moved ? "" : " - at the limit"));
            Zoom = zoom;
            return moved;
        }

        /// <summary>
        /// One wheel delta: a positive delta is one step in, a negative one one step out;
        /// zero and NaN are ignored.
        /// </summary>
        internal bool Wheel(float deltaY)
        {
            if (deltaY == 0f || float.IsNaN(deltaY))
            {
                return false;
            }
            // A positive wheel delta steps out here, by one step whatever the delta's size.
            return StepZoom(deltaY > 0f ? -1f : 1f);
        }

        private static string F(float v)
        {
            // Invariant culture, so log lines use "." as the decimal point under any locale.
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom)
                + ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";
        }

        private void Log(string s)
        {
            if (_log != null)
            {
                _log(s);
            }
        }
    }
}
