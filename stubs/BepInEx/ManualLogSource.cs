// Stand-in for BepInEx.Logging.ManualLogSource: writes "[Level: Source] message" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        // Every error line logged, for the host and tests to check.
        public static readonly System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Log(string level, object data) { Console.WriteLine($"[{level}: {SourceName}] {data}"); if (level == "Error") Errors.Add(data + ""); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
