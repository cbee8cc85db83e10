using EquivalentExchange.Core;
using System.Collections.Generic;

namespace EquivalentExchange.Economy;

/// <summary>
/// EMC улучшений предмета: стоимость ресурсов, вложенных в уровни выше первого,
/// по рецепту предмета. Если у какого-либо ресурса нет цены в реестре или нет данных — 0.
/// </summary>
public static class QualityPricing
{
    public static long AddedValue(ItemDrop.ItemData item, EmcRegistry registry)
    {
        // Quality 1 or lower has no upgrades, so there is nothing added.
        if (item == null || item.m_quality <= 1) return 0L;
        ObjectDB db = ObjectDB.instance;
        if (db == null) return 0L;
        Recipe recipe = db.GetRecipe(item);
        if (recipe?.m_resources == null) return 0L;

        var requirements = new List<QualityRequirement>();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement?.m_resItem == null) continue;
            string prefab = RecipePricing.PrefabNameOf(requirement.m_resItem);
            // A single unpriced or zero-priced ingredient makes the whole upgrade value 0, so a
            // partial sum is never returned.
            if (!registry.TryGetValue(prefab, out long unit) || unit <= 0L) return 0L;
            requirements.Add(new QualityRequirement(unit, requirement.m_amount,
                requirement.m_amountPerLevel, requirement.m_upgraderResource));
        }

        // A null result from the core calculation becomes 0.
        return Core.QualityValue.AddedValue(requirements, item.m_quality) ?? 0L;
    }
}
