/*
 * Kills mobs through Character.Damage, advances the engine with EngineLoop frames, and then
 * inspects the ItemDrops, SoulOrbs and loot-beam children left in the world. The world tests
 * change config through TestGame.EditConfig and restore the defaults in finally, so later tests
 * start from the same settings. The remaining tests call the rules directly with worked numbers:
 * drop chance, mob value, orb fall and hover, the orb ledger and claim list, and the biome tables.
 */
using System.Collections.Generic;
using EquivalentExchange.Core;
using EquivalentExchange.Drops;
using EquivalentExchange.Economy;
using UnityEngine;
using Xunit;

namespace EquivalentExchange.Tests
{
    // Issue "Mob drops, soul orbs and loot beams": mobs killed in the stand-in world, orbs moved by
    // frames and picked up by walking, beams on items lying in the world.
    public class DropsTests
    {
        /// <summary>
        /// The tests treat this point as lying in the Meadows. Kills here draw from the Meadows
        /// pool, and orbs take its colour.
        /// </summary>
        private static readonly Vector3 Meadows = new Vector3(20f, 0f, 0f);

        /// <summary>
        /// Level 1 is a mob without stars; level 2 has one star.
        /// </summary>
        private static Character Spawn(string mob, Vector3 at, int level = 1)
        {
            var c = Object.Instantiate(ZNetScene.instance.GetPrefab(mob), at, Quaternion.identity).GetComponent<Character>();
            c.SetLevel(level);
            return c;
        }

        /// <summary>
        /// Only items that use durability count as gear, so every other drop in the world is
        /// ignored.
        /// </summary>
        private static List<ItemDrop> Gear()
        {
            var list = new List<ItemDrop>();
            foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (d.m_itemData.m_shared.m_useDurability) list.Add(d);
            return list;
        }

        /// <summary>
        /// The damage is far above these mobs' health, and one frame lets the death and its drops
        /// run before the caller looks.
        /// </summary>
        private static void Kill(Character c)
        {
            c.Damage(10000f);
            EngineLoop.Frame();
        }

        private static SoulOrb[] Orbs() => Object.FindObjectsByType<SoulOrb>(FindObjectsSortMode.None);

        [Fact]
        public void KilledMobsDropWornGearOfTheirBiome()
        {
            TestGame.Start();
            // [Drops] comes first in the file, so "Enabled" and "BaseChancePercent" are its entries.
            TestGame.EditConfig("BaseChancePercent", "0");
            // With a base chance of 0 and 100 per star, a one-star mob always drops and a starless
            // one never does, so each outcome is fixed.
            TestGame.EditConfig("ChancePerStarPercent", "100");
            try
            {
                Kill(Spawn("Boar", Meadows));
                // The level 2 boar drops exactly one item from the Meadows pool, worn to between
                // 20 % and 75 % of its max durability.
                Assert.Empty(Gear());
                Kill(Spawn("Boar", Meadows, 2));
                var drop = Assert.Single(Gear());
                Assert.Contains(drop.m_itemData.m_dropPrefab.name, new[] { "Club", "ArmorLeatherChest" });
                float max = drop.m_itemData.GetMaxDurability();
                Assert.InRange(drop.m_itemData.m_durability, max * 0.2f, max * 0.75f);
                Object.Destroy(drop.gameObject);

                // A boss always drops, but only gear whose recipe a player knows.
                var known = (HashSet<string>)typeof(Player).GetField("m_knownRecipes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(TestGame.Player);
                // Clearing the player's known recipes through reflection leaves the boss nothing
                // it may drop until RequireKnownRecipe is turned off.
                known.Clear();
                Kill(Spawn("Eikthyr", Meadows));
                Assert.Empty(Gear());
                TestGame.EditConfig("RequireKnownRecipe", "false");
                Kill(Spawn("Eikthyr", Meadows));
                Object.Destroy(Assert.Single(Gear()).gameObject);

                // The tamed kill, the kill with Enabled off and the player's own death must all
                // leave no gear. The last runs with a 100 % base chance, so any drop would surely
                // show.
                var tame = Spawn("Eikthyr", Meadows);
                tame.m_tamed = true;
                Kill(tame);
                TestGame.EditConfig("Enabled", "false");
                Kill(Spawn("Eikthyr", Meadows));
                TestGame.EditConfig("Enabled", "true");
                TestGame.EditConfig("BaseChancePercent", "100");
                TestGame.Player.SetHealth(0f);
                EngineLoop.Frame();
                Assert.Empty(Gear());
            }
            finally
            {
                // Restores the values the other tests expect.
                TestGame.EditConfig("BaseChancePercent", "1");
                TestGame.EditConfig("ChancePerStarPercent", "1");
                TestGame.EditConfig("RequireKnownRecipe", "true");
                TestGame.EditConfig("Enabled", "true");
            }
        }

        [Fact]
        public void SoulOrbsFallDriftToThePlayerAndPayOnPickup()
        {
            TestGame.Start();
            TestGame.EditConfig("Messages", "true");
            try
            {
                // The boar is spawned 5 units up so the fall can be checked, and at level 2 it
                // leaves one orb.
                Kill(Spawn("Boar", new Vector3(20f, 5f, 0f), 2));
                var orb = Assert.Single(Orbs());
                // Boar is 2 EMC, one star doubles it.
                Assert.Equal(4, orb.Value);
                Assert.True(orb.transform.position.y > 5f);
                var core = orb.transform.Find("EEV_SoulOrb_Core").GetComponent<MeshRenderer>().sharedMaterial;
                // The orb's core takes the colour of the biome where the mob died.
                Assert.Equal(SoulOrb.ColorKey(BiomeLootTables.GetBiomeColor(Heightmap.Biome.Meadows)), SoulOrb.ColorKey(core.GetColor("_Color")));
                // After 100 frames the orb has fallen and hovers in a band around y 0.45, above
                // the ground at 0.
                EngineLoop.Frames(100);
                Assert.InRange(orb.transform.position.y, 0.3f, 0.6f);

                // Hidden and shown again in one frame: the old orb's late destroy leaves the new one listed.
                SoulOrb.Hide(orb.Id);
                SoulOrb.Show(new OrbLedger.Entry { Id = orb.Id, Value = orb.Value, X = 20, Y = 0.45, SpawnY = 0.45 });
                // After one frame exactly one orb is left, which shows the hide and show with the
                // same Id did not cancel out.
                EngineLoop.Frame();
                orb = Assert.Single(Orbs());

                // The player stands 3 units from the orb, so over 200 frames the orb drifts in and
                // is picked up. That adds 4 EMC, and with Messages on it posts a HUD line.
                TestGame.Player.transform.position = new Vector3(17f, 0f, 0f);
                EngineLoop.Frames(200);
                Assert.Empty(Orbs());
                Assert.Equal(4, TestGame.Plugin.EmcBalance);
                Assert.Contains("Soul: +4 EMC", MessageHud.instance.Messages);
            }
            finally { TestGame.EditConfig("Messages", "false"); }
        }

        [Fact]
        public void SoulOrbsFadeOutAndTheOldestMakesRoom()
        {
            TestGame.Start();
            // A 5 second lifetime and a cap of 2 let the fade-out and the eviction show within a
            // few hundred frames.
            TestGame.EditConfig("LifetimeSeconds", "5");
            TestGame.EditConfig("MaxOrbs", "2");
            try
            {
                Kill(Spawn("Boar", new Vector3(20f, 0f, 0f)));
                EngineLoop.Frames(50);
                var first = Assert.Single(Orbs());
                // The third orb goes over the cap, so the oldest one, first, is removed to make
                // room.
                Kill(Spawn("Boar", new Vector3(30f, 0f, 0f)));
                Kill(Spawn("Boar", new Vector3(40f, 0f, 0f)));
                Assert.Equal(2, Orbs().Length);
                Assert.DoesNotContain(first, Orbs());
                var core = Orbs()[0].transform.Find("EEV_SoulOrb_Core");
                // The core's scale is read after 60 more frames as its full size. It is smaller
                // 150 frames later as the lifetime runs out, and after 60 more all orbs are gone.
                EngineLoop.Frames(60);
                float full = core.localScale.x;
                EngineLoop.Frames(150);
                Assert.True(core.localScale.x < full);
                EngineLoop.Frames(60);
                Assert.Empty(Orbs());
            }
            finally
            {
                TestGame.EditConfig("LifetimeSeconds", "120");
                TestGame.EditConfig("MaxOrbs", "40");
            }
        }

        [Fact]
        public void ItemsWithDurabilityAndTrinketsGetABeamInTheirBiomeColour()
        {
            TestGame.Start();
            // A club has durability, so it gets a beam child tinted with its colour.
            var club = Drop("Club");
            var beam = club.transform.Find("EEV_LootBeam");
            var material = beam.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(SoulOrb.ColorKey(new Color(0.1f, 1f, 0.1f)), SoulOrb.ColorKey(material.GetColor("_Color")));
            byte alpha = 0;
            // The highest alpha in the beam texture carries the opacity: 10 % of 255 is 25.5, and
            // the range allows for rounding.
            foreach (var p in ((Texture2D)material.GetTexture("_MainTex")).GetPixels32()) alpha = (byte)Mathf.Max(alpha, p.a);
            // The default opacity is 10 %.
            Assert.InRange(alpha, (byte)20, (byte)26);
            var turn = beam.rotation;
            // The beam turns as frames pass.
            EngineLoop.Frames(10);
            Assert.NotEqual(turn, beam.rotation);

            // The trinket's tier is the Black Forest, wherever it lies.
            var trinket = Drop("TrinketBronzeHealth").transform.Find("EEV_LootBeam").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(SoulOrb.ColorKey(new Color(0.1f, 1f, 0.7f)), SoulOrb.ColorKey(trinket.GetColor("_Color")));
            // Wood has no durability and is no trinket, so it gets no beam. With GroundParticles
            // off, even the club gets none.
            Assert.Null(Drop("Wood").transform.Find("EEV_LootBeam"));

            TestGame.EditConfig("GroundParticles", "false");
            try { Assert.Null(Drop("Club").transform.Find("EEV_LootBeam")); }
            finally { TestGame.EditConfig("GroundParticles", "true"); }
        }

        private static ItemDrop Drop(string prefab)
        {
            // The prefab's item data is cloned and given its drop prefab, then one item is dropped
            // at the Meadows point.
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            return ItemDrop.DropItem(item, 1, Meadows, Quaternion.identity);
        }

        [Fact]
        public void DropChanceAddsStarsAndClampsToCertain()
        {
            // The chance is the base plus stars x per-star: 0.1 + 3 x 0.05 = 0.25. A negative
            // total clamps to 0 and 3 clamps to 1, and a NaN base or an infinite per-star value
            // also gives 1.
            Assert.Equal(0.25, DropChance.For(3, 0.1, 0.05), 9);
            Assert.Equal(0, DropChance.For(-2, -0.5, 0.1));
            Assert.Equal(1, DropChance.For(5, 0.5, 0.5));
            Assert.Equal(1, DropChance.For(0, double.NaN, 0));
            Assert.Equal(1, DropChance.For(1, 0, double.PositiveInfinity));
        }

        [Fact]
        public void MobValueComesFromOverrideTableTrophyOrBiomeTimesStarsAndMultiplier()
        {
            // The value is multiplied by (1 + stars x percent / 100) and then by the multiplier:
            // 100 x (1 + 2 x 0.5) x 1.5 = 300. Negative stars count as 0, so 3 x 0.5 = 1.5 becomes
            // 2. Zero stays zero, and long.MaxValue saturates instead of overflowing.
            Assert.Equal(300, MobValueMath.Apply(100, 2, 50, 1.5));
            Assert.Equal(2, MobValueMath.Apply(3, -1, 50, 0.5));
            Assert.Equal(0, MobValueMath.Apply(0, 3, 50, 1));
            Assert.Equal(long.MaxValue, MobValueMath.Apply(long.MaxValue, 1, 100, 1));
            // Keys ignore case and spaces, and the last duplicate wins, so Troll is 50 and a zero
            // is kept. Entries without '=', with a negative value or with two '=' are dropped.
            var parsed = MobValueMath.ParseOverrides("Troll=40; wolf = 0;Bad;X=-1;Y=a=b;Troll=50");
            Assert.Equal(2, parsed.Count);
            Assert.Equal(50, parsed["troll"]);
            Assert.Equal(0, parsed["Wolf"]);

            TestGame.Start();
            // An empty name resolves to 0, and an unknown Plains mob falls back to that biome's
            // 32.
            Assert.Equal(0, MobEmcPrices.Resolve("", Heightmap.Biome.Meadows, 0));
            Assert.Equal(72, MobEmcPrices.Resolve("Troll", Heightmap.Biome.Meadows, 2));
            Assert.Equal(32, MobEmcPrices.Resolve("NoSuchMob", Heightmap.Biome.Plains, 1));
            // A mixed biome mask still yields a price, and None falls back to 8.
            Assert.Equal(12, MobEmcPrices.FallbackForBiome(Heightmap.Biome.Swamp | Heightmap.Biome.Mountain));
            Assert.Equal(8, MobEmcPrices.FallbackForBiome(Heightmap.Biome.None));
            // Trophies: TrophyBoar 16 gives a mob 2, the boss Eikthyr keeps all 256 of its trophy.
            Assert.True(MobEmcPrices.TryResolveFromTrophy("Boar", out long boar));
            Assert.Equal(2, boar);
            Assert.True(MobEmcPrices.TryResolveFromTrophy("Eikthyr", out long boss));
            Assert.Equal(256, boss);
            Assert.False(MobEmcPrices.TryResolveFromTrophy("NoSuchMob", out _));
            // MobValues overrides win over trophies and the biome fallback and ignore case, and 0
            // sets a mob's value to nothing.
            TestGame.EditConfig("MobValues", "Troll=7;Boar=0");
            try
            {
                Assert.Equal(7, MobEmcPrices.Resolve("troll", Heightmap.Biome.Meadows, 0));
                Assert.Equal(0, MobEmcPrices.Resolve("Boar", Heightmap.Biome.Meadows, 0));
            }
            finally { TestGame.EditConfig("MobValues", ""); }
        }

        [Fact]
        public void OrbFallAcceleratesRisesSteadilyAndSnapsToTheTarget()
        {
            // Falling, a speed of 2 gains 10 x 0.1 and becomes 3, and y drops by 3 x 0.1 to 9.7.
            // Speed is capped at 12, and a step that would pass the target snaps to it and lands.
            var fall = OrbFall.Step(10, 2, 0, 0.1, 10, 12, 2);
            Assert.Equal(9.7, fall.y, 9);
            Assert.Equal(3, fall.velocity, 9);
            Assert.False(fall.landed);
            Assert.Equal(12, OrbFall.Step(10, 11.5, 0, 0.1, 10, 12, 2).velocity, 9);
            Assert.Equal((0.0, 0.0, true), OrbFall.Step(0.1, 5, 0, 0.1, 10, 12, 2));
            // Below the target the orb rises a steady 2 x 0.1 = 0.2 per step with no velocity, and
            // a zero time step changes nothing.
            var rise = OrbFall.Step(-1, 5, 0, 0.1, 10, 12, 2);
            Assert.Equal(-0.8, rise.y, 9);
            Assert.Equal(0, rise.velocity);
            Assert.Equal((0.0, 0.0, true), OrbFall.Step(-0.1, 0, 0, 0.1, 10, 12, 2));
            Assert.Equal((3.0, 4.0, false), OrbFall.Step(3, 4, 0, 0, 10, 12, 2));
        }

        [Fact]
        public void OrbHoverPrefersHigherWaterAndIgnoresGroundFarBelow()
        {
            // Water at 2 wins over ground at 1 as the higher surface. Ground 2 below the orb
            // counts, but ground 2.1 below gives null here, while water alone is taken when there
            // is no ground.
            Assert.Equal(2.0, OrbHover.ResolveY(10, true, 1, true, 2, 2));
            Assert.Equal(8.0, OrbHover.ResolveY(10, true, 8, false, 0, 2));
            Assert.Null(OrbHover.ResolveY(10, true, 7.9, true, 5, 2));
            Assert.Equal(-3.0, OrbHover.ResolveY(10, false, 0, true, -3, 2));
            Assert.Null(OrbHover.ResolveY(10, false, 0, false, 0, 2));
            // FlightFloorY takes the higher of the two floors, and is null when neither exists.
            Assert.Equal(4.0, OrbHover.FlightFloorY(true, 4, true, 4));
            Assert.Equal(5.0, OrbHover.FlightFloorY(true, 4, true, 5));
            Assert.Null(OrbHover.FlightFloorY(false, 4, false, 5));
        }

        [Fact]
        public void OrbLedgerPaysEachOrbOnceAndExpiresOrEvictsTheOldest()
        {
            var ledger = new OrbLedger();
            // An empty Id or a zero value is refused with null.
            Assert.Null(ledger.Add(new OrbLedger.Entry { Id = "", Value = 5 }));
            Assert.Null(ledger.Add(new OrbLedger.Entry { Id = "a", Value = 0 }));
            ledger.Add(new OrbLedger.Entry { Id = "a", Value = 5, Born = 1 });
            ledger.Add(new OrbLedger.Entry { Id = "b", Value = 7, Born = 2 });
            // Each orb can be claimed only once.
            Assert.True(ledger.TryClaim("a", out var a));
            Assert.False(ledger.TryClaim("a", out _));
            // Added again: value and birth change, the claim stays.
            Assert.Same(a, ledger.Add(new OrbLedger.Entry { Id = "a", Value = 9, Born = 3 }));
            Assert.True(a.Claimed);
            // Total counts only unclaimed entries, so claimed a drops out and b's 7 is left.
            // FindOldest picks b, born at 2, over a, born again at 3.
            Assert.Equal(7, ledger.Total);
            Assert.Equal("b", ledger.FindOldest().Id);
            // With a lifetime of 10, b, born at 2, expires at time 12, while a, born at 3, is not
            // yet due.
            var expired = ledger.Prune(12, e => 10);
            Assert.Equal("b", Assert.Single(expired).Id);
            Assert.True(ledger.Remove("a"));
            Assert.False(ledger.Remove("a"));
            ledger.Add(new OrbLedger.Entry { Id = "c", Value = 1 });
            ledger.Reset();
            Assert.Equal(0, ledger.Count);

            var claims = new OrbClaims();
            // Empty ids and zero values are not stored.
            claims.Add("", 1, 5, 0);
            claims.Add("x", 1, 0, 0);
            Assert.Equal(0, claims.Count);
            claims.Add("o", 1, 50, 0);
            // A claim needs the matching second value and a time within 30 of its start at 0. Time
            // 31 fails, and 30 succeeds once and gives 50.
            Assert.False(claims.TryConsume("o", 2, 1, 30, out _));
            Assert.False(claims.TryConsume("o", 1, 31, 30, out _));
            Assert.True(claims.TryConsume("o", 1, 30, 30, out long max));
            Assert.Equal(50, max);
            Assert.False(claims.TryConsume("o", 1, 30, 30, out _));
            claims.Add("p", 1, 5, 0);
            // Pruning at 31 with a window of 30 drops p, which was stored at 0.
            claims.Prune(31, 30);
            Assert.Equal(0, claims.Count);
        }

        [Fact]
        public void BiomeTablesGiveTheFirstTierPoolAndRecipeBiome()
        {
            TestGame.Start();
            // CapeTrollHide is listed under the Black Forest, while a null name or an item not in
            // the tables gives false.
            Assert.True(BiomeLootTables.TryGetItemBiome("CapeTrollHide", out var cape));
            Assert.Equal(Heightmap.Biome.BlackForest, cape);
            Assert.False(BiomeLootTables.TryGetItemBiome(null, out _));
            Assert.False(BiomeLootTables.TryGetItemBiome("KnifeChitin", out _));
            // Only the prefabs the game has, in table order.
            Assert.Equal(new[] { "ArmorLeatherChest", "Club" }, BiomeLootTables.GetPool(Heightmap.Biome.Meadows));
            Assert.Empty(BiomeLootTables.GetPool(Heightmap.Biome.None));
            ItemDrop.ItemData Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;
            // The recipe lookup places BronzeNails in the Black Forest. Wood has no recipe biome,
            // and Biome.None's colour is a light grey.
            Assert.True(BiomeLootTables.TryGetBiomeByRecipe(Item("BronzeNails"), out var nails));
            Assert.Equal(Heightmap.Biome.BlackForest, nails);
            Assert.False(BiomeLootTables.TryGetBiomeByRecipe(Item("Wood"), out _));
            Assert.Equal(new Color(0.85f, 0.85f, 0.85f), BiomeLootTables.GetBiomeColor(Heightmap.Biome.None));
        }
    }
}
