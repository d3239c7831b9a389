using System;

namespace FenriRo.Ui
{
    /// <summary>
    /// The model viewer's tuning: how a drag turns the model, how the wheel zooms, where
    /// the camera starts, how far the pan target may stray, and the light strengths.
    ///
    /// A plain bag of fields; Clamp puts every value into its range.
    /// </summary>
    internal sealed class ViewerSettings
    {
        internal const float RotateSpeedMin = 0.05f;
        internal const float RotateSpeedMax = 2.0f;
        internal const float RotateSpeedDefault = 0.4f;

        internal const float ZoomStepMin = 1.02f;
        internal const float ZoomStepMax = 2.0f;
        internal const float ZoomStepDefault = 1.2f;

        /// <summary>
        /// ZoomMax has a floor of 1 and ZoomMin a ceiling of 1, so after Clamp, ZoomMin is never
        /// above ZoomMax.
        /// </summary>
        internal const float ZoomMaxMin = 1f;
        internal const float ZoomMaxMax = 20f;
        internal const float ZoomMaxDefault = 8f;

        internal const float ZoomMinMin = 0.2f;
        internal const float ZoomMinMax = 1f;
        internal const float ZoomMinDefault = 0.5f;

        internal const float PitchLimitMin = 0f;
        internal const float PitchLimitMax = 89f;
        internal const float PitchLimitDefault = 80f;

        internal const float FrameHeightMin = 200f;
        internal const float FrameHeightMax = 800f;
        internal const float FrameHeightDefault = 420f;

        internal const float MarginMin = 0f;
        internal const float MarginMax = 0.5f;
        internal const float MarginDefault = 0.08f;

        internal const float StartYawMin = -180f;
        internal const float StartYawMax = 180f;
        internal const float StartYawDefault = 20f;

        internal const float StartPitchMin = -89f;
        internal const float StartPitchMax = 89f;
        internal const float StartPitchDefault = 12f;

        internal const float PanSpeedMin = 0.2f;
        internal const float PanSpeedMax = 3f;
        internal const float PanSpeedDefault = 1f;

        internal const float PanLimitMin = 0f;
        internal const float PanLimitMax = 3f;
        internal const float PanLimitDefault = 0.8f;

        internal const float KeyLightMin = 0f;
        internal const float KeyLightMax = 2f;
        internal const float KeyLightDefault = 0.7f;
        internal const float FillLightMin = 0f;
        internal const float FillLightMax = 1.5f;
        internal const float FillLightDefault = 0.25f;
        internal const float AmbientMin = 0f;
        internal const float AmbientMax = 1f;
        internal const float AmbientDefault = 0.22f;

        /// <summary>Drag turn, degrees of yaw or pitch per screen pixel of drag.</summary>
        internal float RotateSpeed = RotateSpeedDefault;

        /// <summary>Multiplier on the zoom per wheel step.</summary>
        internal float ZoomStep = ZoomStepDefault;

        /// <summary>Farthest the wheel dollies out, as a multiple of the fit distance.</summary>
        internal float ZoomMax = ZoomMaxDefault;

        /// <summary>Closest the wheel dollies in, as a multiple of the fit distance.</summary>
        internal float ZoomMin = ZoomMinDefault;

        /// <summary>Pitch is kept in [-PitchLimit, PitchLimit] degrees; staying below 90 keeps the view from flipping over the top.</summary>
        internal float PitchLimit = PitchLimitDefault;

        /// <summary>Height of the view, in pixels.</summary>
        internal float FrameHeight = FrameHeightDefault;

        /// <summary>Breathing room around the model, as a fraction of its extent.</summary>
        internal float Margin = MarginDefault;

        /// <summary>Yaw the camera starts from, and returns to on reset.</summary>
        internal float StartYaw = StartYawDefault;

        /// <summary>Pitch the camera starts from, and returns to on reset: above the horizon looks down at the model, below it looks up.</summary>
        internal float StartPitch = StartPitchDefault;

        /// <summary>Multiplier on how far a drag moves the pan target.</summary>
        internal float PanSpeed = PanSpeedDefault;

        /// <summary>Farthest the pan target may get from the model's centre, in view heights.</summary>
        internal float PanLimit = PanLimitDefault;

        /// <summary>Strength of the key light.</summary>
        internal float KeyLight = KeyLightDefault;

        /// <summary>Strength of the fill light.</summary>
        internal float FillLight = FillLightDefault;

        /// <summary>Strength of the ambient light.</summary>
        internal float Ambient = AmbientDefault;

        /// <summary>
        /// Puts every value into its range and logs each one that had to move.
        /// Returns the number of values that had to move.
        /// </summary>
        internal int Clamp(Action<string> log = null)
        {
            int changed = 0;

            RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
            ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
            // ZoomMax is fixed before ZoomMin, but each range is independent, so the order does
            // not matter.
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

            // This runs after both StartPitch and PitchLimit have been fixed, because the start
            // pitch has to fit the final limit. For example, a limit of 30 turns a start of 45
            // into 30.
            if (StartPitch > PitchLimit || StartPitch < -PitchLimit)
            {
                // Clamped against the limit the view actually moves in.
                float before = StartPitch;
                StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
                changed++;
                if (log != null)
                {
                    log("ViewerSettings: StartPitch " + F(before) + " is outside PitchLimit " + F(PitchLimit) + ", using " + F(StartPitch));
                }
            }

            if (log != null)
            {
                log("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
            }
            return changed;
        }

        private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log)
        {
            // NaN and infinity take the default rather than the nearer bound.
            float clamped = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
            // Negated so that a NaN input, once replaced by the default, is counted and logged as
            // a change.
            if (!(Math.Abs(clamped - v) <= 1e-6f))
            {
                changed++;
                if (log != null)
                {
                    log("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) + ", using " + F(clamped));
                }
            }
            return clamped;
        }

        private static string F(float v)
        {
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep)
                + ", zoom " + F(ZoomMin) + ".." + F(ZoomMax) + ", pitch limit " + F(PitchLimit)
                + " deg, frame " + F(FrameHeight) + " px, margin " + F(Margin)
                + ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg"
                + ", pan speed x" + F(PanSpeed) + ", pan limit " + F(PanLimit) + " view heights"
                + ", light key " + F(KeyLight) + " / fill " + F(FillLight) + " / ambient " + F(Ambient);
        }
    }
}
