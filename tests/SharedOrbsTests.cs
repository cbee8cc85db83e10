using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using EquivalentExchange.Drops;
using UnityEngine;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "Mob drops, soul orbs and loot beams", job 3: two players, each in their own game (player
    // B's runs beside the test's in its own load context, as a second game process), joined by the
    // game's stand-in network (ZNet.OpenWire).
    public class SharedOrbsTests
    {
        // Player B's game: its own copy of the game's stand-in and the mod, driven by reflection. Harmony is
        // shared: a second copy of it breaks on MonoMod's IL generator proxy, which is kept process-wide.
        private sealed class OtherGame : AssemblyLoadContext
        {
            private static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            private readonly Assembly _game, _mod;
            public dynamic Player;

            public OtherGame() : base("player B")
            {
                _game = LoadFromAssemblyName(new AssemblyName("Stubs"));
                // Harmony finds a patch method by its module's id, which both copies of the mod file
                // share, so B's copy gets an id of its own (in the game the copies live in two processes).
                byte[] mod = File.ReadAllBytes(Path.Combine(Dir, "EquivalentExchange.dll"));
                byte[] id = typeof(Plugin).Module.ModuleVersionId.ToByteArray(), fresh = Guid.NewGuid().ToByteArray();
                for (int i = 0; i <= mod.Length - 16; i++) if (mod.AsSpan(i, 16).SequenceEqual(id)) fresh.CopyTo(mod, i);
                _mod = LoadFromStream(new MemoryStream(mod));
            }

            protected override Assembly Load(AssemblyName name) =>
                name.Name == "Stubs" ? LoadFromAssemblyPath(Path.Combine(Dir, name.Name + ".dll")) : null;

            private object Call(string type, string method, params object[] args) => _game.GetType(type).GetMethod(method).Invoke(null, args);

            public void Start(string folder, string playerName)
            {
                Call("GameWorld", "Boot", folder);
                dynamic manager = Activator.CreateInstance(_game.GetType("UnityEngine.GameObject"), "BepInEx_Manager");
                manager.AddComponent(_mod.GetType("EquivalentExchange.Plugin"));
                Player = Call("GameWorld", "Start", folder, playerName);
            }

            public void Frame() => Call("UnityEngine.EngineLoop", "Frame", 0.02f);
            public void MoveTo(float x, float z) => Player.transform.position = (dynamic)Activator.CreateInstance(_game.GetType("UnityEngine.Vector3"), x, 0f, z);
            public long Balance => ((dynamic)_mod.GetType("EquivalentExchange.Plugin").GetProperty("Instance").GetValue(null)).EmcBalance;

            public int Orbs() => ((Array)_game.GetType("UnityEngine.Resources").GetMethod("FindObjectsOfTypeAll")
                .MakeGenericMethod(_mod.GetType("EquivalentExchange.Drops.SoulOrb")).Invoke(null, null)).Length;

            public void Stop() => Call("GameWorld", "Stop");
        }

        private static SoulOrb[] Orbs() => UnityEngine.Object.FindObjectsByType<SoulOrb>(FindObjectsSortMode.None);

        private static void Frames(OtherGame b, int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Frame();
                b.Frame();
            }
        }

        [Fact]
        public void EachPlayerSeesTheOthersOrbAndWhoPicksItUpIsCreditedOnce()
        {
            ZNet.OpenWire(true);
            var b = new OtherGame();
            try
            {
                TestGame.Start();
                b.Start(Path.Combine(Path.GetTempPath(), "ee-tests-b-" + Environment.ProcessId), "Bob");
                Frames(b, 3);

                // Player A kills a boar far from A, near where B stands in B's game.
                var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(20f, 5f, 0f), Quaternion.identity).GetComponent<Character>();
                boar.SetLevel(2);
                boar.Damage(10000f);
                Frames(b, 1);
                Assert.Single(Orbs());
                Assert.Equal(1, b.Orbs());

                b.MoveTo(17f, 0f);
                Frames(b, 200);
                Assert.Empty(Orbs());
                Assert.Equal(0, b.Orbs());
                // Boar is 2 EMC, one star doubles it; only B, who picked it up, gets it.
                Assert.Equal(4, b.Balance);
                Assert.Equal(0, TestGame.Plugin.EmcBalance);
            }
            finally
            {
                b.Stop();
                ZNet.OpenWire(false);
            }
        }
    }
}
