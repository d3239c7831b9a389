// Stand-in for Unity's UnityEngine.Time, Screen and Input (moved and set by the host); not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Clock moved only by EngineLoop.RunFrame, by a fixed step.</summary>
    public static class Time
    {
        public static int frameCount { get; internal set; }

        /// <summary>Scaled seconds since the start.</summary>
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static float realtimeSinceStartup { get; internal set; }

        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    /// <summary>Key state set by the host: Hold/Release, or Press for one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Once = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode k) => Held.Contains(k) || Once.Contains(k);

        /// <summary>True in the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);

        public static void Hold(KeyCode k)
        {
            if (Held.Add(k))
            {
                Down.Add(k);
            }
        }

        public static void Release(KeyCode k) => Held.Remove(k);

        /// <summary>Down during the next frame only, released after it.</summary>
        public static void Press(KeyCode k)
        {
            Down.Add(k);
            Once.Add(k);
        }

        public static void ReleaseAll()
        {
            Held.Clear();
            Down.Clear();
            Once.Clear();
        }

        /// <summary>End of frame: the down flags and the one-frame presses go.</summary>
        internal static void EndFrame()
        {
            Down.Clear();
            Once.Clear();
        }
    }
}
