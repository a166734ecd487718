// Stand-in for the mod loader's (BepInEx) logging: log sources that write lines to stdout.
using System;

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

    public static partial class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }

    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            // Prints straight to stdout, while BepInEx hands the line to its registered log
            // listeners.
            Console.WriteLine("[" + level.ToString().PadRight(7) + ": " + SourceName + "] " + data);
        }

        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
