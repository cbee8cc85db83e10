// Stand-in for BepInEx.Logging: a named log source whose lines go to the console (and are kept, so the
// tests can read them).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
