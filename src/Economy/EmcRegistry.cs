/*
 * Holds EMC prices for item prefabs, keyed case-insensitively by prefab name, together with a
 * parallel map recording where each price came from. Register writes both maps and Unregister
 * clears both, so the two stay keyed alike. RegisterDefaults seeds base materials first. It then
 * derives ingot prices from ores that are already registered, through RegisterSmelted. Finally it
 * hands the registry to RawGoodsPrices.RegisterAll.
 */
using System;
using System.Collections.Generic;

namespace EquivalentExchange.Economy
{
    /// <summary>
    /// Таблица цен в EMC по префабам предметов Valheim (имя = GameObject.name).
    /// </summary>
    public sealed class EmcRegistry
    {
        /// <summary>
        /// Coal units charged per ingot in RegisterSmelted; with coal at 8, Copper becomes 16 + 2 ×
        /// 8 = 32.
        /// </summary>
        private const int CoalPerBar = 2;

        public int Count => _values.Count;

        public void Register(string prefabName, long emc)
            => Register(prefabName, emc, null);

        public void Register(string prefabName, long emc, string source)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                throw new ArgumentException("Имя префаба не может быть пустым", nameof(prefabName));
            // Zero passes this check, so an item can be registered as worth nothing; a name
            // already present is overwritten, not rejected.
            if (emc < 0) throw new ArgumentException("EMC не может быть отрицательным", nameof(emc));
            _values[prefabName] = emc;
            // A null source keeps the source from an earlier registration of the same name, so
            // re-pricing a smelted ingot without a source leaves it marked smelted; a first
            // registration without one gets default.
            _sources[prefabName] = source ?? (_sources.TryGetValue(prefabName, out var s) ? s : "default");
        }

        /// <summary>Снимает цену предмета.</summary>
        public bool Unregister(string prefabName)
        {
            // Blank names return false here instead of throwing as Register does.
            if (string.IsNullOrWhiteSpace(prefabName)) return false;
            var removed = _values.Remove(prefabName);
            _sources.Remove(prefabName);
            return removed;
        }

        /// <summary>Источник цены ("default", "smelted", "fermenter" и т. п.) или null.</summary>
        public string GetSource(string prefabName)
            => _sources.TryGetValue(prefabName, out var s) ? s : null;

        public bool TryGetValue(string prefabName, out long emc)
            => _values.TryGetValue(prefabName, out emc);

        /// <summary>
        /// Returns the live dictionary itself under a read-only type, so it reflects later Register
        /// and Unregister calls.
        /// </summary>
        public IReadOnlyCollection<KeyValuePair<string, long>> GetAll() => _values;

        /// <summary>Все материалы с источниками цен — для таблицы игрока.</summary>
        public IEnumerable<(string Prefab, long Emc, string Source)> GetAllDetailed()
        {
            // Changing the registry while this lazy sequence is being enumerated makes the
            // dictionary enumerator throw.
            foreach (var kv in _values)
                yield return (kv.Key, kv.Value, _sources.TryGetValue(kv.Key, out var s) ? s : "default");
        }

        /// <summary>
        /// Both maps use the same case-insensitive comparer, so Wood and wood share one price and
        /// one source.
        /// </summary>
        private readonly Dictionary<string, long> _values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Регистрирует цены базового сырья и слитков, затем — таблицу RawGoodsPrices.
        /// </summary>
        public void RegisterDefaults()
        {
            Register("Wood", 8);
            Register("Stone", 4);
            Register("Flint", 16);
            Register("Coal", 8);
            Register("CopperOre", 16);
            Register("TinOre", 12);
            Register("IronScrap", 96);
            Register("SilverOre", 128);
            Register("BlackMetalScrap", 384);

            RegisterSmelted("Copper", "CopperOre", 8);
            RegisterSmelted("Tin", "TinOre", 8);
            RegisterSmelted("Iron", "IronScrap", 8);
            RegisterSmelted("Silver", "SilverOre", 8);
            RegisterSmelted("BlackMetal", "BlackMetalScrap", 8);

            Register("Resin", 4);
            Register("Raspberry", 8);
            Register("Torch", 12);

            Register("ArmorRagsChest", 16);
            Register("DeerHide", 16);
            Register("LeatherScraps", 12);
            Register("BoneFragments", 6);
            Register("Feathers", 8);

            // Runs last, so any name it registers again replaces the value set above.
            RawGoodsPrices.RegisterAll(this);
        }

        /// <summary>Цена слитка = цена руды + CoalPerBar × цена угля.</summary>
        private void RegisterSmelted(string ingot, string ore, long coalEmc)
        {
            // Ingots depend on their ore being registered already, which is why RegisterDefaults
            // lists ores before the smelted block; Iron, for example, is 96 + 2 × 8 = 112.
            if (!_values.TryGetValue(ore, out var orePrice))
                throw new InvalidOperationException($"Сначала зарегистрируйте руду '{ore}'.");
            Register(ingot, orePrice + CoalPerBar * coalEmc, "smelted");
        }
    }
}
