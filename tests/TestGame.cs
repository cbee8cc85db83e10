// Test helper: loads the plugin once per run, as BepInEx does once per game start, and starts the
// game's stand-in world with a fresh (or saved) character for each test.
using System.Collections.Generic;
using System.IO;
using EquivalentExchange;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EquivalentExchange.Tests
{
    internal static class TestGame
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ee-tests-" + System.Environment.ProcessId);
        private static bool _loaded;
        private static bool _running;

        public static Plugin Plugin => Plugin.Instance;
        public static Player Player => Player.m_localPlayer;
        public static string ConfigPath => Plugin.Config.ConfigFilePath;

        /// <summary>Starts the world with a character; a fresh one unless <paramref name="keepSave"/>.</summary>
        public static Player Start(string playerName = "Tester", bool keepSave = false)
        {
            if (_running)
            {
                // The game runs its menu between two worlds.
                GameWorld.Stop();
                EngineLoop.Frame();
            }
            if (!_loaded)
            {
                GameWorld.Boot(Folder);
                var manager = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(manager);
                manager.AddComponent<Plugin>();
                _loaded = true;
            }
            if (!keepSave)
            {
                var profile = Path.Combine(Folder, "characters", playerName + ".fch");
                if (File.Exists(profile)) File.Delete(profile);
            }
            var player = GameWorld.Start(Folder, playerName);
            _running = true;
            EngineLoop.Frames(3);
            return player;
        }

        /// <summary>Types a line into the game's console and returns what it printed.</summary>
        public static string Run(string line)
        {
            var buffer = Terminal.instance.m_chatBuffer;
            int from = buffer.Count;
            EngineLoop.Frame();
            Terminal.instance.TryRunCommand(line);
            EngineLoop.Frames(2);
            return string.Join("\n", buffer.GetRange(from, buffer.Count - from));
        }

        /// <summary>Sets a config entry ("Key" or "Section.Key") in the file, as a player edits it, and
        /// reloads with ee_config.</summary>
        public static void EditConfig(string key, string value)
        {
            var lines = new List<string>(File.ReadAllLines(ConfigPath));
            int dot = key.IndexOf('.');
            int start = dot < 0 ? 0 : lines.IndexOf("[" + key.Substring(0, dot) + "]");
            key = key.Substring(dot + 1);
            int i = lines.FindIndex(start, l => l.StartsWith(key + " ="));
            Assert.True(i >= 0, key);
            lines[i] = key + " = " + value;
            File.WriteAllLines(ConfigPath, lines);
            Run("ee_config");
        }

        public static int Count(string prefab) => Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    }
}
