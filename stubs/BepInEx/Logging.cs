// Stand-in for the loader's logging (BepInEx.Logging): a ManualLogSource writes
// "[Level  :Source name] text" lines to stdout, as the loader's console does.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
