using System;
using System.Collections.Generic;

namespace EquivalentExchange.Economy;

/// <summary>
/// Реестр EMC: цена каждого предмета.
/// Ключ — имя префаба (без учёта регистра), EMC — целое неотрицательное число.
/// </summary>
public sealed class EmcRegistry
{
    /// <summary>
    /// Smelting one bar takes ore plus this many coal, as the defaults assume.
    /// </summary>
    private const int CoalPerBar = 2;

    /// <summary>
    /// Lookups ignore case, so "wood" and "Wood" share one price.
    /// </summary>
    private readonly Dictionary<string, long> _values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

    public int Count => _values.Count;

    public void Register(string prefabName, long emc)
    {
        if (string.IsNullOrWhiteSpace(prefabName)) throw new ArgumentException("Имя префаба не может быть пустым", nameof(prefabName));
        if (emc < 0L) throw new ArgumentException("EMC не может быть отрицательным", nameof(emc));
        // Registering a name again overwrites its earlier price, so later registrations (such as
        // RawGoodsPrices) win.
        _values[prefabName] = emc;
    }

    public bool TryGetValue(string prefabName, out long emc) => _values.TryGetValue(prefabName, out emc);

    public IReadOnlyCollection<KeyValuePair<string, long>> GetAll() => _values;

    /// <summary>
    /// Базовые цены сырья. Слитки оцениваются по переплавке: руда + 2 угля.
    /// Остальные цены добавляет RawGoodsPrices.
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

        // Ore prices must be registered above these calls; example: Copper = 16 + 2 × 8 = 32.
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
        // Called last, so its prices override any default above with the same name.
        RawGoodsPrices.RegisterAll(this);
    }

    /// <summary>EMC слитка = EMC руды + 2 × EMC угля. Руда должна быть зарегистрирована раньше.</summary>
    private void RegisterSmelted(string ingot, string ore, long coalEmc)
    {
        if (!_values.TryGetValue(ore, out long oreEmc))
            throw new InvalidOperationException($"Сначала зарегистрируйте руду '{ore}'.");
        Register(ingot, oreEmc + CoalPerBar * coalEmc);
    }
}
