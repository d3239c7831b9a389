using System;

namespace FenriRo.Ui {
  // Camera and zoom math for the 3D model viewer (ViewerOrbit) - no UnityEngine dependency.
  //
  // Conventions: Unity's (left-handed, Y-up), degrees, distances in the model's own units
  // where the radius is the unit - so a FOV and a margin mean the same for a pin and for a
  // building.
  //
  // The whole orientation is derived from a single yaw and a single pitch angle, and
  // "right" and "up" are chosen together with the direction, so every rotation is rigid:
  // orbiting or panning reorients the model but never twists it.
  internal static class ViewerMath {
    internal const float MinDistanceRadii = 1.5f; // never sit closer, so the near plane stays clear
    /// <summary>
    /// Multiplies degrees into radians (π/180).
    /// </summary>
    private const double Rad = 2.0 * Math.PI / 360.0;

    // -- zoom --

    // The camera distance at which the framed area (half-extents given, +/-) fills the view,
    // with a hard floor of MinDistanceRadii radii.
    internal static float FitDistance(float halfWidth, float halfHeight, float radius,
                                      float verticalFovDeg, float aspect, float margin) {
      // The negated comparisons also catch NaN, since every comparison with NaN is false.
      if (!(verticalFovDeg > 1f) || verticalFovDeg >= 179f) verticalFovDeg = 30f;
      if (!(aspect > .01f) || float.IsInfinity(aspect)) aspect = 1f;
      if (!(margin >= 0f) || float.IsInfinity(margin)) margin = 0f;
      if (!(radius > 0f) || float.IsInfinity(radius)) radius = .5f;
      // Zero, negative, NaN or infinite half-extents fall back to the radius.
      halfWidth = halfWidth > 0f && !float.IsInfinity(halfWidth) ? halfWidth : radius;
      halfHeight = halfHeight > 0f && !float.IsInfinity(halfHeight) ? halfHeight : radius;
      double tanV = Math.Tan(verticalFovDeg * .5 * Rad);
      // With a 30° FOV, tanV ≈ 0.268; at aspect 2, tanH ≈ 0.536. Half-extents 1×1 with margin .08
      // and radius 1 then give max(1.5, 2.01, 4.03) = 4.03.
      double tanH = tanV * aspect;
      double widthNeeds = halfWidth * (1.0 + margin) / tanH; // distance at which the width fits
      double heightNeeds = halfHeight * (1.0 + margin) / tanV; // distance at which the height fits
      double floor = radius * MinDistanceRadii;
      return (float)Math.Max(floor, Math.Max(widthNeeds, heightNeeds));
    }

    internal static float ClampPitch(float pitch, float limit) {
      // The limit is kept within 0..89, so the camera never sits straight above or below the
      // target. A NaN limit locks the pitch flat.
      limit = Math.Max(0f, Math.Min(89f, float.IsNaN(limit) ? 0f : limit));
      if (float.IsNaN(pitch)) return 0f;
      return Math.Max(-limit, Math.Min(limit, pitch));
    }

    internal static float WrapYaw(float yaw) {
      if (float.IsNaN(yaw) || float.IsInfinity(yaw)) return 0f;
      // C#'s % keeps the dividend's sign, so both corrections are needed. For example, 540 gives
      // 180, 190 gives -170, and -190 gives 170; the result always lies in (-180, 180].
      double y = yaw % 360.0;
      if (y > 180.0) y -= 360.0;
      if (y <= -180.0) y += 360.0;
      return (float)y;
    }

    internal static float StepZoom(float zoom, float steps, float factor, float min, float max) {
      if (!(min > 0f)) min = .01f;
      if (max < min) max = min;
      // A factor of 1 or less leaves the zoom unchanged whatever the step count.
      if (!(factor > 1f)) factor = 1f;
      if (!(zoom > 0f) || float.IsInfinity(zoom)) zoom = 1f;
      // For example, zoom 1 with factor 1.2: 2 steps give 1.44, and -1 step gives about 0.833.
      double z = zoom * Math.Pow(factor, float.IsNaN(steps) ? 0f : steps);
      return (float)Math.Max(min, Math.Min(max, z));
    }

    // -- orbit rig --

    // The camera offset from the target for a yaw/pitch and a distance (X right, Y up,
    // Z forward).
    internal static void Orbit(float yawDeg, float pitchDeg, float distance,
                               out float x, out float y, out float z) {
      double yaw = yawDeg * Rad, pitch = pitchDeg * Rad;
      double horiz = distance * Math.Cos(pitch);
      // Yaw 0 and pitch 0 put the camera at (0, 0, -distance), behind the target. A positive pitch
      // raises it.
      x = (float)(-horiz * Math.Sin(yaw));
      y = (float)(distance * Math.Sin(pitch));
      z = (float)(-horiz * Math.Cos(yaw));
    }

    // The rig's right/up axes (unit vectors, already perpendicular to the direction to
    // target), in model space - rotating about any of these never twists the model.
    internal static void CameraAxes(float yawDeg, float pitchDeg,
                                    out float rx, out float ry, out float rz,
                                    out float ux, out float uy, out float uz) {
      double yaw = yawDeg * Rad, pitch = pitchDeg * Rad;
      double sy = Math.Sin(yaw), cy = Math.Cos(yaw);
      double sp = Math.Sin(pitch), cp = Math.Cos(pitch);
      // "Right" always has y = 0, so a sideways pan never tilts. Both axes are perpendicular to
      // the view direction (cp·sy, -sp, cp·cy).
      rx = (float)cy; ry = 0f; rz = (float)(-sy);
      ux = (float)(sp * sy); uy = (float)cp; uz = (float)(sp * cy);
    }

    // Caps a vector's length (used to limit how far the view centre can be dragged off the
    // model). Zero NaN first, because comparisons with NaN are always false and would let a
    // NaN slip through as "within the limit".
    internal static bool ClampLength(ref float x, ref float y, ref float z, float limit) {
      if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)) { x = 0f; y = 0f; z = 0f; return true; }
      limit = float.IsNaN(limit) ? 0f : Math.Max(0f, limit);
      // Squaring in double keeps large components from overflowing float.
      double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
      if (length <= limit) return false;
      double k = length > 0.0 ? limit / length : 0.0;
      x = (float)(x * k); y = (float)(y * k); z = (float)(z * k);
      return true;
    }
  }
}
