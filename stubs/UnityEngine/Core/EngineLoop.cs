// Stand-in for Unity's player loop (driven by the host, fixed time step); not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The frame loop the host calls: Start, Update, AfterUpdate, LateUpdate, pending Destroy.</summary>
    public static class EngineLoop
    {
        public const float Step = 1f / 60f;

        /// <summary>Scripts that have woken, in waking order.</summary>
        internal static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>Runs after every Update of a frame (the UI scheduler and others hook here).</summary>
        public static event Action AfterUpdate;

        /// <summary>One frame: time moves by Step, Start once, Update, AfterUpdate, LateUpdate, pending
        /// Destroy, then the per-frame key flags are cleared.</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = Step;
            Time.deltaTime = Step * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup = Time.frameCount * Step;
            Scripts.RemoveAll(m => m.Dead);
            MonoBehaviour[] scripts = Scripts.ToArray();
            foreach (MonoBehaviour m in scripts)
            {
                if (!m.Started && Running(m))
                {
                    m.Started = true;
                    Lifecycle.Call(m, "Start", true);
                }
            }
            Each(scripts, "Update");
            AfterUpdate?.Invoke();
            Each(scripts, "LateUpdate");
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                Object.DestroyImmediate(o);
            }
            Input.EndFrame();
        }

        /// <summary>Runs as many frames as fit in the given seconds (at least one).</summary>
        public static void RunSeconds(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Step));
            for (int i = 0; i < frames; i++)
            {
                RunFrame();
            }
        }

        private static bool Running(MonoBehaviour m) => !m.Dead && m.enabled && m.gameObject.activeInHierarchy;

        private static void Each(MonoBehaviour[] scripts, string message)
        {
            foreach (MonoBehaviour m in scripts)
            {
                Lifecycle.Call(m, message, m.Started && Running(m));
            }
        }
    }
}
