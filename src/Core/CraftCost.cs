using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    // One crafting ingredient: unit EMC price and how many of it the batch consumes.
    public readonly struct CraftRequirement
    {
        public readonly long? Price;
        public readonly int Amount;

        public CraftRequirement(long? price, int amount)
        {
            Price = price;
            Amount = amount;
        }
    }

    // Total EMC cost of crafting `multiplier` batches: each ingredient contributes
    // price * amount * multiplier. Null if any ingredient 1) has no price or
    // 2) the multiplication overflows — such a recipe is not crafted at all.
    // Pure logic, no engine calls: safe for unit tests.
    public static class CraftCost
    {
        public static long? Compute(IReadOnlyList<CraftRequirement> requirements, int multiplier)
        {
            if (requirements == null)
                return null;
            // Multipliers below 1 count as 1.
            int m = System.Math.Max(1, multiplier);
            long total = 0L;
            foreach (CraftRequirement r in requirements)
            {
                // The product is taken in long so Amount × m cannot overflow int. Ingredients with
                // a non-positive amount cost nothing and need no price.
                long units = (long)System.Math.Max(0, r.Amount) * m;
                if (units <= 0L)
                    continue;
                if (!r.Price.HasValue || r.Price.Value <= 0L)
                    return null; // No sell price: the recipe is not purchasable from EMC.
                // Check before multiplying. Example: price 10, units 3 × 4 = 12 adds 120.
                if (units > long.MaxValue / r.Price.Value)
                    return null; // Astronomical total: do not show the button.
                total += units * r.Price.Value;
            }
            return total;
        }
    }
}
