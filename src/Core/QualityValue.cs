using System;
using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    /// A quality requirement exactly as the game reports it.
    public readonly struct QualityRequirement
    {
        public readonly long Price;
        public readonly int Amount;
        public readonly int AmountPerLevel;
        public readonly bool UpgraderResource;

        public QualityRequirement(
            long price, int amount, int amountPerLevel, bool upgraderResource)
        {
            Price = price;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            UpgraderResource = upgraderResource;
        }
    }

    public static class QualityValue
    {
        /// Extra EMC from upgrading the batch to <paramref name="quality"/>, summed level by level.
        ///
        /// Returns null whenever the result would not be exact—an unpriced requirement,
        /// or arithmetic that overflows—so every caller applies its own specific fallback.
        public static long? AddedValue(
            IReadOnlyList<QualityRequirement> requirements, int quality)
        {
            if (requirements == null) return null;
            // Quality 1 or lower adds nothing. For quality 3, levels 2 and 3 are summed.
            if (quality <= 1) return 0L;

            long added = 0L;
            for (int level = 2; level <= quality; level++)
                foreach (var requirement in requirements)
                {
                    int amount = GetAmount(requirement, level);
                    if (amount <= 0) continue;
                    // A missing price fails the whole result only for a requirement actually
                    // consumed at that level.
                    if (requirement.Price <= 0L) return null;
                    // Checked before multiplying so the product cannot wrap.
                    if (amount > long.MaxValue / requirement.Price) return null;
                    added += amount * requirement.Price;
                    // A wrapped running sum turns negative and is reported as inexact.
                    if (added < 0L) return null;
                }

            return added;
        }

        public static int GetAmount(QualityRequirement requirement, int quality)
        {
            if (quality <= 1) return requirement.Amount;
            // Levels 2 and 3 use (level − 1) × per-level; from 4 on, 4 + (level − 4)/2 is used.
            // For example, level 5 with per-level 3 and an upgrader amount of 5 gives 13.5 + 5 =
            // 18.5, which becomes 18.
            return (int)Math.Floor(
                ((quality >= 4 ? 4f + (quality - 4) / 2f : quality - 1) * requirement.AmountPerLevel
                    + (requirement.UpgraderResource ? requirement.Amount : 0)));
        }
    }
}
