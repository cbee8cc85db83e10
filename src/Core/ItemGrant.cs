using System;

namespace EquivalentExchange.Core
{
    // A batch granter does not tell the caller which amounts failed, and a shared
    // inventory can accept one batch while a later batch exceeds its slot count.
    // Only the amounts actually granted are returned.
    public static class ItemGrant
    {
        public static int AddAll(
            int amount,
            int maxStackSize,
            Func<int, bool> addBatch)
        {
            if (amount <= 0 || addBatch == null) return 0;

            // A stack size of 0 or less still advances by 1, so the loop always ends.
            int batchSize = Math.Max(1, maxStackSize);
            int granted = 0;
            while (granted < amount)
            {
                int batch = Math.Min(batchSize, amount - granted);
                // Stops at the first refused batch. For example, 120 at stack 50 tries 50, 50, 20.
                // A refusal of the second batch returns 50.
                if (!addBatch(batch)) break;
                granted += batch;
            }

            return granted;
        }
    }
}
