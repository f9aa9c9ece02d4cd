// Stand-in for the BepInEx loader's logging (BepInEx.Logging): log sources that write to the console and to a list tests read.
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
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>Stand-in only: every logged line as "[Level:Source] message", oldest first.</summary>
    public static partial class LogHistory
    {
        public static readonly List<string> Lines = new List<string>();

        internal static void Add(string line)
        {
            lock (Lines) Lines.Add(line);
        }
    }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Lines go straight to the console and LogHistory here, while a BepInEx log source only
        /// raises LogEvent and its registered listeners decide where lines go.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            LogHistory.Add(line);
            Console.WriteLine(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static partial class Logger
    {
        public static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(source);
            return source;
        }
    }
}
