using System;

namespace EquivalentExchange.Core
{
    /// <summary>
    /// Grants an amount in batches no larger than the stack size and stops at the first batch the
    /// callback refuses.
    /// </summary>
    public static class ItemGrant
    {
        /// <summary>
        /// Adds <paramref name="amount"/> by invoking the supplied callback in bounded
        /// batches. Returns the total amount accepted by the callback.
        /// </summary>
        public static int AddAll(int amount, int maxStackSize, Func<int, bool> addBatch)
        {
            if (amount <= 0 || addBatch == null)
                return 0;

            // A stack size of 0 or less still moves one unit per batch, so the loop cannot spin
            // forever.
            int batchLimit = Math.Max(1, maxStackSize);
            int added = 0;
            while (added < amount)
            {
                int batch = Math.Min(batchLimit, amount - added);
                // A refused batch is not counted; the return value is only what was accepted.
                // Example: amount 250, stack 100 gives calls of 100, 100 and 50.
                if (!addBatch(batch))
                    break;
                added += batch;
            }
            return added;
        }
    }
}
