// The host: does what the game and BepInEx do around the mod, and no more. It makes the game folder,
// loads the plugin the way BepInEx does, starts the game's stand-in world with a local player, then
// feeds each line of standard input to the game's console, running frames between lines. At the end
// of input the game saves, as it does when the player quits.
//   dotnet run --project examples/Host [gameFolder] [playerName] [language]
using System;
using System.IO;
using EquivalentExchange;
using UnityEngine;

string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
string playerName = args.Length > 1 ? args[1] : "Ragnar";
Directory.CreateDirectory(folder);

// BepInEx loads the plugin when the game starts, before any world: a manager object carries it.
GameWorld.Boot(folder);
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

GameWorld.Start(folder, playerName);
if (args.Length > 2) Localization.instance.SetLanguage(args[2]);
EngineLoop.Frames(5);

string line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    Console.WriteLine("> " + line);
    Terminal.instance.TryRunCommand(line);
    EngineLoop.Frames(5);
}

ZNet.instance.Save(true);
