using System;
using System.Globalization;

namespace FenriRo.Ui {
  // The model viewer's adjustable settings - plain C#, with Clamp as the fence that puts
  // every value back into its range.
  internal sealed class ViewerSettings {
    // Degrees of rotation per pixel of mouse movement.
    internal const float RotateSpeedMin = .05f;
    internal const float RotateSpeedMax = 2f;
    internal const float RotateSpeedDefault = .4f;

    // Zoom factor per wheel notch, and the allowed range as plain numbers: 1 is the fit
    // distance, below 1 is zoomed in (the area spills over the frame), above 1 is zoomed out.
    internal const float ZoomStepMin = 1.02f;
    internal const float ZoomStepMax = 2f;
    internal const float ZoomStepDefault = 1.2f;
    internal const float ZoomMaxMin = 1f;
    internal const float ZoomMaxMax = 20f;
    internal const float ZoomMaxDefault = 8f;
    internal const float ZoomMinMin = .2f;
    internal const float ZoomMinMax = 1f;
    internal const float ZoomMinDefault = .5f;

    // How far the pitch may lean, in degrees, and the range it is always kept inside.
    internal const float PitchLimitMin = 0f;
    internal const float PitchLimitMax = 89f;
    internal const float PitchLimitDefault = 80f;

    // The frame height in pixels, and the margin the fit distance leaves around the
    // framed area, as a share of it.
    internal const float FrameHeightMin = 200f;
    internal const float FrameHeightMax = 800f;
    internal const float FrameHeightDefault = 420f;
    internal const float MarginMin = 0f;
    internal const float MarginMax = .5f;
    internal const float MarginDefault = .08f;

    // The starting view every reset returns to - the yaw and the pitch in degrees.
    internal const float StartYawMin = -180f;
    internal const float StartYawMax = 180f;
    internal const float StartYawDefault = 20f;
    internal const float StartPitchMin = -89f;
    internal const float StartPitchMax = 89f;
    internal const float StartPitchDefault = 12f;

    // How fast the view centre is dragged off the model, and how far it may go, in view
    // heights - in any direction, so the model can never be flown away.
    internal const float PanSpeedMin = .2f;
    internal const float PanSpeedMax = 3f;
    internal const float PanSpeedDefault = 1f;

    internal const float PanLimitMin = 0f;
    internal const float PanLimitMax = 3f;
    internal const float PanLimitDefault = .8f;

    // Light strengths: key, fill and ambient.
    internal const float KeyLightMin = 0f;
    internal const float KeyLightMax = 2f;
    internal const float KeyLightDefault = .7f;
    internal const float FillLightMin = 0f;
    internal const float FillLightMax = 1.5f;
    internal const float FillLightDefault = .25f;
    internal const float AmbientMin = 0f;
    internal const float AmbientMax = 1f;
    internal const float AmbientDefault = .22f;

    /// <summary>
    /// Returns how many values were put back into range, and can count one field twice. PitchLimit
    /// is fixed before the StartPitch check below. ZoomMin's range tops out at 1, where ZoomMax's
    /// starts, so ZoomMin ≤ ZoomMax after clamping.
    /// </summary>
    internal int Clamp(Action<string> log = null) {
      int changed = 0;
      RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
      ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
      ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
      ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
      PitchLimit = Fix("PitchLimit", PitchLimit, PitchLimitMin, PitchLimitMax, PitchLimitDefault, ref changed, log);
      FrameHeight = Fix("FrameHeight", FrameHeight, FrameHeightMin, FrameHeightMax, FrameHeightDefault, ref changed, log);
      Margin = Fix("Margin", Margin, MarginMin, MarginMax, MarginDefault, ref changed, log);
      StartYaw = Fix("StartYaw", StartYaw, StartYawMin, StartYawMax, StartYawDefault, ref changed, log);
      StartPitch = Fix("StartPitch", StartPitch, StartPitchMin, StartPitchMax, StartPitchDefault, ref changed, log);
      PanSpeed = Fix("PanSpeed", PanSpeed, PanSpeedMin, PanSpeedMax, PanSpeedDefault, ref changed, log);
      PanLimit = Fix("PanLimit", PanLimit, PanLimitMin, PanLimitMax, PanLimitDefault, ref changed, log);
      KeyLight = Fix("KeyLight", KeyLight, KeyLightMin, KeyLightMax, KeyLightDefault, ref changed, log);
      FillLight = Fix("FillLight", FillLight, FillLightMin, FillLightMax, FillLightDefault, ref changed, log);
      Ambient = Fix("Ambient", Ambient, AmbientMin, AmbientMax, AmbientDefault, ref changed, log);
      // Inside the limit on both sides, so the first frame already shows a legal start.
      if (StartPitch > PitchLimit || StartPitch < -PitchLimit) {
        float was = StartPitch;
        StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
        changed++;
        log?.Invoke("ViewerSettings: StartPitch " + F(was) + " is outside PitchLimit " + F(PitchLimit) +
                    ", using " + F(StartPitch));
      }
      log?.Invoke("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
      return changed;
    }

    private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log) {
      // NaN and infinity take the default rather than a bound. For example, ZoomStep 5 becomes 2,
      // and NaN becomes 1.2.
      float clean = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
      // The negated comparison makes a NaN input count as changed.
      if (!(Math.Abs(clean - v) <= 1e-6f)) {
        changed++;
        log?.Invoke("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) +
                    ", using " + F(clean));
      }
      return clean;
    }

    private static string F(float v) {
      return v.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public override string ToString() {
      return "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep) + ", zoom " + F(ZoomMin) + ".." + F(ZoomMax) +
             ", pitch limit " + F(PitchLimit) + " deg, frame " + F(FrameHeight) + " px, margin " + F(Margin) +
             ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg, pan speed x" + F(PanSpeed) +
             ", pan limit " + F(PanLimit) + " view heights, light key " + F(KeyLight) +
             " / fill " + F(FillLight) + " / ambient " + F(Ambient);
    }

    /// <summary>
    /// The fields can be written freely; only Clamp puts them back into range.
    /// </summary>
    internal float Ambient = AmbientDefault;

    internal float FillLight = FillLightDefault;

    internal float FrameHeight = FrameHeightDefault;
    internal float KeyLight = KeyLightDefault;
    internal float Margin = MarginDefault;

    internal float PanLimit = PanLimitDefault;
    internal float PanSpeed = PanSpeedDefault;
    internal float PitchLimit = PitchLimitDefault;

    internal float RotateSpeed = RotateSpeedDefault;
    internal float StartPitch = StartPitchDefault;
    internal float StartYaw = StartYawDefault;

    internal float ZoomMax = ZoomMaxDefault;
    internal float ZoomMin = ZoomMinDefault;
    internal float ZoomStep = ZoomStepDefault;
  }
}
