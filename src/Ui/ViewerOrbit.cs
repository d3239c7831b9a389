using System;
using System.Globalization;

namespace FenriRo.Ui {
  // The model viewer's camera state: where the orbit is looking at, how close it is, and
  // how far the target has been dragged away from the model.
  //
  // Plain C#, no engine types.
  //
  // Invariant: the yaw is always within -180..180, the pitch is always within the pitch
  // limit, the zoom is always within the zoom range, the pan is always within the pan
  // limit - so the camera can never be flipped, wound up into orbit, flung away or pushed
  // into the model, whatever sequence of gestures preceded it.
  internal sealed class ViewerOrbit {
    private const float Tiny = 1e-6f;
    private readonly Action<string> _log;
    private readonly ViewerSettings _settings;

    internal ViewerOrbit(ViewerSettings settings, Action<string> log = null) {
      // Null means defaults. The settings object is held by reference, so later edits to it apply
      // from the next gesture on.
      _settings = settings ?? new ViewerSettings();
      _log = log;
      // Zoom starts at 0 here, so the first Reset always reports a change.
      Reset();
    }

    // The yaw and the pitch in degrees, the zoom factor and the pan in view heights.
    internal float Yaw { get; private set; }

    internal float Pitch { get; private set; }

    internal float Zoom { get; private set; }

    internal float PanX { get; private set; }

    internal float PanY { get; private set; }

    internal float PanZ { get; private set; }

    // True unless the two values are within a microscopic step of each other - so a
    // gesture that hit a limit does not count as a change.
    private static bool Differs(float a, float b) {
      // Written negated so that a NaN on either side counts as a difference.
      return !(Math.Abs(a - b) <= Tiny);
    }

    // Back to the starting view: the configured yaw and pitch, the fit zoom, and the
    // model back in the middle of the frame.
    internal bool Reset() {
      float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
      float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
      // Compared exactly, so even a tiny leftover pan counts as a change.
      bool panned = PanX != 0f || PanY != 0f || PanZ != 0f;
      bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || panned;
      Yaw = yaw; Pitch = pitch; Zoom = 1f; PanX = 0f; PanY = 0f; PanZ = 0f;
      Log("ViewerOrbit: reset to " + this + (changed ? "" : " (already there)"));
      return changed;
    }

    // Drags the view centre off the model. dx/dy are the mouse movement in pixels and
    // frameHeightPx the frame height in pixels.
    internal bool Pan(float dx, float dy, float frameHeightPx) {
      if (float.IsNaN(dx) || float.IsNaN(dy)) {
        Log("ViewerOrbit: pan with NaN ignored");
        return false;
      }
      // The negated comparison also rejects NaN, and frames under 1 px are refused.
      if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx)) {
        Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable");
        return false;
      }
      // For example, PanSpeed 1 on a 420 px frame at zoom 1 moves the centre by one view height
      // per 420 px dragged; at zoom 2 the same drag moves half as far. The .01 floor keeps a zero
      // zoom from dividing by zero.
      float speed = _settings.PanSpeed / (frameHeightPx * Math.Max(.01f, Zoom));
      ViewerMath.CameraAxes(Yaw, Pitch, out float rx, out float ry, out float rz,
                            out float ux, out float uy, out float uz);
      // Dragging moves the model with the mouse, i.e. the centre the opposite way.
      float pX = PanX + (-rx * dx + ux * dy) * speed;
      float pY = PanY + (-ry * dx + uy * dy) * speed;
      float pZ = PanZ + (-rz * dx + uz * dy) * speed;
      bool limited = ViewerMath.ClampLength(ref pX, ref pY, ref pZ, _settings.PanLimit);
      // Compared with the old pan after clamping. A drag held at the limit changes nothing and is
      // only logged.
      bool changed = Math.Abs(pX - PanX) > Tiny || Math.Abs(pY - PanY) > Tiny || Math.Abs(pZ - PanZ) > Tiny;
      if (changed) {
        PanX = pX; PanY = pY; PanZ = pZ;
      } else if (limited) {
        Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
      }
      return changed;
    }

    // A rotate drag: dx/dy in pixels, turning the view around the fixed centre by
    // RotateSpeed degrees per pixel.
    internal bool Drag(float dx, float dy) {
      if (float.IsNaN(dx) || float.IsNaN(dy)) { Log("ViewerOrbit: drag with NaN ignored"); return false; }
      // Dragging right lowers the yaw. The yaw wraps, while the pitch is clamped.
      float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
      float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
      bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch);
      // Stored even when the move is below Tiny, so small moves still add up but report no change.
      Yaw = yaw; Pitch = pitch;
      return changed;
    }

    private void Log(string s) {
      _log?.Invoke(s);
    }

    // Zoom in (positive steps) or out, clamped to the zoom range, and logs the change,
    // saying when the request ran into the limit.
    internal bool StepZoom(float steps) {
      float next = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
      bool changed = Differs(next, Zoom);
      Log("ViewerOrbit: zoom " + F(Zoom) + " -> " + F(next) + " (" + F(steps) + " step(s), range " +
          F(_settings.ZoomMin) + ".." + F(_settings.ZoomMax) + ")" + (changed ? "" : " - at the limit"));
      // Stored even at the limit, where it is already the clamped value.
      Zoom = next;
      return changed;
    }

    internal bool Wheel(float deltaY) {
      if (deltaY == 0f || float.IsNaN(deltaY)) return false;
      // Only the sign counts: scrolling down (positive delta y) is one step out, which raises the
      // zoom value.
      return StepZoom(deltaY > 0f ? -1f : 1f);
    }

    private static string F(float v) {
      // Invariant culture, so logs use '.' as the decimal point on any locale.
      return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public override string ToString() {
      return "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom) +
             ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";
    }
  }
}
