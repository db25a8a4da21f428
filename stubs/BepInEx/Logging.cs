// Stand-in for BepInEx.Logging: named log sources that write "[Level  :Source] message" lines to the console and hand each line to the listeners.
using System;
using System.Collections.Generic;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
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
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Every line goes straight to the console whether or not a listener is registered. In
            // BepInEx, console output comes only from a console listener.
            System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.ListenersNow())
            {
                listener.LogEvent(this, args);
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        private static readonly ListenerList AllListeners = new ListenerList();

        // Whoever wants the log lines (a console, a file, a test) adds itself here.
        public static ICollection<ILogListener> Listeners => AllListeners;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static ILogListener[] ListenersNow() => AllListeners.Snapshot();

        // Sources log from any thread, so the list is locked.
        private sealed class ListenerList : ICollection<ILogListener>
        {
            private readonly List<ILogListener> _items = new List<ILogListener>();

            public int Count { get { lock (_items) return _items.Count; } }

            public bool IsReadOnly => false;

            public void Add(ILogListener item) { lock (_items) _items.Add(item); }

            public bool Remove(ILogListener item) { lock (_items) return _items.Remove(item); }

            public void Clear() { lock (_items) _items.Clear(); }

            public bool Contains(ILogListener item) { lock (_items) return _items.Contains(item); }

            public void CopyTo(ILogListener[] array, int arrayIndex) { lock (_items) _items.CopyTo(array, arrayIndex); }

            public ILogListener[] Snapshot() { lock (_items) return _items.ToArray(); }

            public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)Snapshot()).GetEnumerator();

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
