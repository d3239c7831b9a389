// Stand-in for Unity's UnityEngine.Debug, Application and LogType (log lines go to the listeners); not the real engine.
namespace UnityEngine
{
    public enum LogType
    {
        Error, Assert, Warning, Log, Exception
    }

    public static class Debug
    {
        public static void Log(object m) => Send(m?.ToString(), LogType.Log);

        public static void LogWarning(object m) => Send(m?.ToString(), LogType.Warning);

        public static void LogError(object m) => Send(m?.ToString(), LogType.Error);

        internal static void Send(string condition, LogType type) => Application.Raise(condition ?? "Null", type);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for each Debug.Log* line (BepInEx's stand-in writes them into its log).</summary>
        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;

        internal static void Raise(string condition, LogType type) => logMessageReceived?.Invoke(condition, "", type);
    }
}
