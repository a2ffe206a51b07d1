// Stand-in for BepInEx's logging (LogLevel, ManualLogSource and its console and disk listeners):
// each line goes to stdout and to BepInEx/LogOutput.log as "[Info   :Source name] text".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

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

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => LogOutput.Write($"[{level,-7}:{SourceName,10}] {data}");

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Where log lines go. The disk log opens once, on the first line or when the chain loader starts.</summary>
    internal static class LogOutput
    {
        /// <summary>BepInEx's own log source.</summary>
        internal static readonly ManualLogSource Core = new ManualLogSource("BepInEx");

        static bool _started;
        static StreamWriter _disk;
        static readonly List<string> Early = new List<string>();

        /// <summary>
        /// Opens BepInEx/LogOutput.log: appended to when BepInEx.cfg's [Logging.Disk] AppendLog is true
        /// at this moment, started afresh when not.
        /// </summary>
        internal static void Start()
        {
            if (_started) return;
            _started = true;
            bool append = ConfigFile.CoreConfig.Bind("Logging.Disk", "AppendLog", false,
                "Appends to the log file instead of overwriting, on game startup.").Value;
            string path = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "LogOutput.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _disk = new StreamWriter(path, append, new UTF8Encoding(false)) { AutoFlush = true };
            foreach (string line in Early) _disk.WriteLine(line);
            Early.Clear();
        }

        internal static void Write(string line)
        {
            if (!_started) Start();
            Console.WriteLine(line);
            if (_disk == null) Early.Add(line);
            else _disk.WriteLine(line);
        }
    }
}
