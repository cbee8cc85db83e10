// Stand-in for the game's ZLog (Valheim): its log calls, written to the console.
using System;
using System.Collections.Generic;

public static class ZLog
{
    /// Stand-in extra: every line logged.
    public static readonly List<string> Lines = new List<string>();

    public static void LogWarning(object o) => Write("Warning: " + o);
    public static void LogError(object o) => Write("Error: " + o);

    private static void Write(string line)
    {
        Lines.Add(line);
        Console.Out.WriteLine(line);
    }
}
