// Stand-in for Unity's QualitySettings, Cursor and a few plain enums; not the real engine.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };

        public static int GetQualityLevel() => 3;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }

    public enum CursorLockMode
    {
        None
    }

    public enum ScaleMode
    {
        StretchToFill
    }

    public enum TextAnchor
    {
        UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4
    }
}
