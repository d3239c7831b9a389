// Stand-in for BepInEx's logging (Logger, log sources, listeners; a small working replacement); not the real BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        /// <summary>The log line: "[Info   :Source] data".</summary>
        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    /// <summary>Every source's lines go to every listener.</summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        /// <summary>A new source, registered in Sources, whose lines reach the listeners.</summary>
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            source.LogEvent += Dispatch;
            Sources.Add(source);
            return source;
        }

        /// <summary>Hands the line to a copy of the listener list, so a listener may add or remove listeners.</summary>
        private static void Dispatch(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Listeners)
            {
                listeners = Listeners.ToArray();
            }
            foreach (var listener in listeners)
            {
                listener.LogEvent(sender, e);
            }
        }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        /// <summary>Leaves Logger.Sources; later lines reach no listener.</summary>
        public void Dispose()
        {
            Logger.Sources.Remove(this);
            LogEvent = null;
        }
    }

    /// <summary>Writes each line to the console.</summary>
    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }

    /// <summary>Writes each line to a file (started afresh), flushed per line.</summary>
    public class DiskLogListener : ILogListener
    {
        private readonly StreamWriter _writer;

        public DiskLogListener(string path)
        {
            _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (_writer)
            {
                _writer.WriteLine(eventArgs.ToString());
            }
        }

        public void Dispose()
        {
            lock (_writer)
            {
                _writer.Dispose();
            }
        }
    }
}
