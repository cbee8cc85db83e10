/*
 * Decides whether a dead creature drops a soul orb and hands a drop to SoulOrbNet.Spawn. Only the
 * fight's owner may spawn it, so each death creates at most one orb.
 */
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Drops
{
    /// <summary>Броски орбов после нативного лута. Без режима дропов: спавн только владельцу боя — иначе дубликат EMC.</summary>
    public static class SoulOrbSpawner
    {
        public static void OnDeath(MobLootDrop.DeathState state)
        {
            if (state == null || !SoulOrbConfig.Enabled)
            {
                return;
            }
            if (state.IsPlayer)
            {
                return;
            }
            if (state.IsTamed && !SoulOrbConfig.IncludeTamed)
            {
                return;
            }
            if (!state.IsOwner)
            {
                return;
            }
            // A price of zero or less means the creature gives no orb.
            var value = EquivalentExchange.Economy.MobEmcPrices.Resolve(state.Name, state.Biome, state.Stars);
            if (value <= 0L)
            {
                return;
            }
            // Bosses always drop. Others drop when the roll is within BaseChance: with a chance of
            // 0.25, a roll of 0.6 gives nothing.
            if (!state.IsBoss && Random.value > SoulOrbConfig.BaseChance)
            {
                return;
            }
            var pos = SoulOrb.SnapToGround(state.Position);
            var color = BiomeLootTables.GetBiomeColor(state.Biome);
            // The orb sits at the ground-snapped position, while the death height is passed
            // separately as spawnY.
            SoulOrbNet.Spawn(pos, value, SoulOrb.ColorKey(color), state.IsBoss, state.Position.y);
            Plugin.Instance?.Log.LogInfo($"Души: {state.Name} (звёзд: {state.Stars}, {state.Biome}) -> орб {value} EMC");
        }
    }
}
