/*
 * Smoke tests that start the game harness and check the plugin came up whole. They check four
 * things: no hook is reported missing in the log, every config section is written, the UpdateBiome
 * patch differs from the game's method only by one log call, and the dump command writes escaped
 * CSV files.
 */
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "All of src/ in the build, and every hook applied".
    public class StartTests
    {
        [Fact]
        public void EveryHookIsFoundAndEveryConfigSectionWritten()
        {
            TestGame.Start();
            // The shared line list is locked for the whole scan so it cannot change while the
            // assertion enumerates it.
            lock (ManualLogSource.Lines)
                Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("не найден") && (l.Contains("Harmony") || l.Contains("Ячейки-инвентарь")));
            string config = File.ReadAllText(TestGame.ConfigPath);
            // Each listed name must appear as a bracketed section header somewhere in the written
            // config file.
            foreach (var section in new[] { "Cell", "Drops", "Durability", "Economy", "Fuel", "Hud", "Portals", "Souls" })
                Assert.Contains("[" + section + "]", config);
        }

        [Fact]
        public void UpdateBiomeLosesOnlyItsLogCall()
        {
            TestGame.Start();
            var method = AccessTools.Method(typeof(Player), "UpdateBiome");
            var original = PatchProcessor.GetOriginalInstructions(method);
            var patched = PatchProcessor.GetCurrentInstructions(method);
            // The log call is found through the string it loads, and the assertion requires that
            // string to exist in the game's own method.
            int log = original.FindIndex(ci => ci.opcode == OpCodes.Ldstr && (string)ci.operand == "GetBiome error");
            Assert.True(log >= 0);
            // The expected listing is the game's instructions minus the string load and the
            // instruction right after it. Everything else must match one for one and in the same
            // order.
            var expected = original.Where((ci, i) => i != log && i != log + 1).Select(ci => ci.ToString());
            Assert.Equal(expected, patched.Select(ci => ci.ToString()));
        }

        [Fact]
        public void DumpWritesTheRegistryAndMobRowsEscaped()
        {
            TestGame.Start();
            // The name holds a semicolon and quotes, so the dump must wrap the field in quotes and
            // double each inner quote. The finally block unregisters it so the shared registry is
            // left as it was found.
            TestGame.Plugin.Registry.Register("Odd;\"Name\"", 5);
            try
            {
                string reply = TestGame.Run("ee_dump");
                string registryCsv = Path.Combine(BepInEx.Paths.ConfigPath, "EquivalentExchange_registry.csv");
                // The command's reply has to name the full path of the registry file it wrote.
                Assert.Contains(registryCsv, reply);
                var rows = File.ReadAllLines(registryCsv);
                Assert.Equal("prefab;emc;source", rows[0]);
                Assert.Contains("\"Odd;\"\"Name\"\"\";5;default", rows);
                Assert.Contains("Copper;32;smelted", rows);
                var mobs = File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "EquivalentExchange_mobs.csv"));
                Assert.Equal("mob;emc;trophy_emc", mobs[0]);
                Assert.True(mobs.Length > 1);
            }
            finally { TestGame.Plugin.Registry.Unregister("Odd;\"Name\""); }
        }
    }
}
