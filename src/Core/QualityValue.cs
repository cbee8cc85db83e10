using System;
using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    // One ingredient of a quality upgrade with its EMC price.
    public readonly struct QualityRequirement
    {
        public readonly long Price;
        public readonly int Amount;
        public readonly int AmountPerLevel;
        public readonly bool UpgraderResource;

        public QualityRequirement(long price, int amount, int amountPerLevel,
            bool upgraderResource)
        {
            Price = price;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            UpgraderResource = upgraderResource;
        }
    }

    // Added value of a quality level: every upgrade to level N consumes GetAmount(N)
    // of each ingredient, summed over the levels 2..quality. Null if an ingredient
    // in use has no price or the sum overflows.
    public static class QualityValue
    {
        public static long? AddedValue(IReadOnlyList<QualityRequirement> requirements, int quality)
        {
            if (requirements == null)
                return null;
            // Quality 1 or lower has no upgrade cost.
            if (quality <= 1)
                return 0L;

            long added = 0L;
            // Each level from 2 to quality adds its own cost, so quality 3 sums the costs of
            // levels 2 and 3.
            for (int nextQuality = 2; nextQuality <= quality; nextQuality++)
            {
                foreach (QualityRequirement requirement in requirements)
                {
                    int amount = GetAmount(requirement, nextQuality);
                    if (amount <= 0)
                        continue;
                    if (requirement.Price <= 0L)
                        return null;
                    // Checked before multiplying; the sign check on the sum below catches overflow
                    // in the addition.
                    if (amount > long.MaxValue / requirement.Price)
                        return null;
                    added += amount * requirement.Price;
                    if (added < 0L)
                        return null;
                }
            }
            return added;
        }

        public static int GetAmount(QualityRequirement requirement, int quality)
        {
            // Level 1 or lower uses the base craft amount.
            if (quality <= 1)
                return requirement.Amount;

            // Levels 2 and 3 scale by 1 and 2; from level 4 the scale grows by 0.5 per level (4 →
            // 4, 6 → 5).
            float scale = quality >= 4 ? 4f + (quality - 4) / 2f : quality - 1f;
            float amount = scale * requirement.AmountPerLevel
                + (requirement.UpgraderResource ? requirement.Amount : 0);
            // The result is floored: AmountPerLevel 3 at level 5 gives 4.5 × 3 = 13.5, which
            // becomes 13.
            return (int)Math.Floor(amount);
        }
    }
}
