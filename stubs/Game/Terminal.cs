// Stand-in for the game's Terminal (Valheim): the console. Commands register themselves by
// name; a typed line runs the command its first word names, with the words as its arguments.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// Stand-in extra: the console (the game's Console.instance).
    public static Terminal instance;
    /// Stand-in extra: every line the console printed.
    public List<string> m_chatBuffer = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Console.Out.WriteLine(text);
    }

    /// Runs a typed line: the first word names the command.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command: " + args[0]);
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public bool TryParameterLong(int parameterIndex, out long value)
        {
            value = 0;
            return parameterIndex < Args.Length && long.TryParse(Args[parameterIndex], out value);
        }
    }
}
