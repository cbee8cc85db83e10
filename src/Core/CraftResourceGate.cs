using System.Collections.Generic;

namespace EquivalentExchange.Core
{
    // Stock of one crafting ingredient: how much the batch needs and how much the
    // player has right now.
    public readonly struct CraftStock
    {
        public readonly long Required;
        public readonly long Available;

        public CraftStock(long required, long available)
        {
            Required = required;
            Available = available;
        }
    }

    // Pure boundary contract for the crafting gate. Running out of EVERY ingredient
    // hides the recipe; covering ANY one of them is enough.
    public static class CraftResourceGate
    {
        // All positive-demand ingredients are covered: slot is purchasable right now.
        public static bool HasAll(IReadOnlyList<CraftStock> stocks)
        {
            // A null list means no demand, so the check passes.
            if (stocks == null)
                return true;

            foreach (CraftStock stock in stocks)
            {
                // Ingredients with no demand neither block nor satisfy the check.
                if (stock.Required <= 0L)
                    continue;
                if (stock.Available < stock.Required)
                    return false;
            }
            return true;
        }

        // At least one ingredient is fully covered — the gate visibility rule. An
        // empty demand list reports true (everything is covered).
        public static bool HasAny(IReadOnlyList<CraftStock> stocks)
        {
            if (stocks == null)
                return true;

            bool hasDemand = false;
            foreach (CraftStock stock in stocks)
            {
                if (stock.Required <= 0L)
                    continue;
                hasDemand = true;
                if (stock.Available >= stock.Required)
                    return true;
            }
            // With no positive demand the result is true; otherwise no ingredient was fully
            // covered.
            return !hasDemand;
        }
    }
}
