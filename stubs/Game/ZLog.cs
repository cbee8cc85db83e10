// Stand-in for the game's ZLog (Valheim): its log calls, written to the console.
using System;

public static class ZLog
{
    public static void Log(object o) => Console.Out.WriteLine(o);
    public static void LogWarning(object o) => Console.Out.WriteLine("Warning: " + o);
    public static void LogError(object o) => Console.Out.WriteLine("Error: " + o);
}
