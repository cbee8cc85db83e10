namespace EquivalentExchange.Core
{
    // Pure geometry for the converter inventory: a 6x2 grid split into three
    // side-by-side 2x2 function blocks, left to right — feed, repair, convert.
    // Cell coordinate = column in 0..5, row in 0..1. A column belongs to exactly
    // one block, so the block of a cell is gridX / BlockColumns.
    // No engine calls: safe for unit tests.
    public static class CellLayout
    {
        public const int BlockColumns = 2;
        public const int BlockRows = 2;
        public const int BlockCount = 3;
        public const int FeedBlock = 0;
        public const int RepairBlock = 1;
        public const int ConvertBlock = 2;

        /// <summary>
        /// For example, block 2 starts at column 4.
        /// </summary>
        public static int StartColumn(int block)
        {
            return block * BlockColumns;
        }

        // Returns false for a coordinate outside the 6x2 grid; block becomes
        // ConvertBlock and both local coordinates -1.
        public static bool Resolve(int gridX, int gridY, out int block,
            out int localX, out int localY)
        {
            // The grid is 6 columns (3 blocks × 2) by 2 rows; anything outside it falls to the
            // convert block.
            if (gridX >= 0 && gridX < BlockCount * BlockColumns && gridY >= 0 && gridY < BlockRows)
            {
                // Example: gridX 3 gives block 1 (repair) with localX 1.
                block = gridX / BlockColumns;
                localX = gridX % BlockColumns;
                localY = gridY;
                return true;
            }
            block = ConvertBlock;
            localX = -1;
            localY = -1;
            return false;
        }
    }

    /// <summary>Per-block cumulative slot unlock. Each block has 1..4 unlocked
    /// slots; slots open in order. Pure.</summary>
    public static class CellSlots
    {
        public const int SlotsPerBlock = CellLayout.BlockColumns * CellLayout.BlockRows;
        public const int MinUnlocked = 1;
        /// <summary>
        /// Costs for the 2nd, 3rd and 4th slot of a block; the first slot is always unlocked.
        /// </summary>
        public static readonly long[] DefaultCosts = { 100L, 200L, 400L };

        public static int[] DefaultCounts()
        {
            var r = new int[CellLayout.BlockCount];
            for (var i = 0; i < r.Length; i++) r[i] = MinUnlocked;
            return r;
        }

        public static int Clamp(int count)
        {
            // Keeps counts within 1..SlotsPerBlock (4).
            return count < MinUnlocked ? MinUnlocked : (count > SlotsPerBlock ? SlotsPerBlock : count);
        }

        /// <summary>Parses "a;b;c" into three non-negative unlock costs. Returns false
        /// on empty or malformed input (wrong arity, unparsable or negative value).</summary>
        public static bool TryParseCosts(string raw, out long[] costs)
        {
            costs = null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            var parts = raw.Split(';');
            // Exactly three values.
            if (parts.Length != CellLayout.BlockCount)
            {
                return false;
            }
            var c = new long[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!long.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0)
                {
                    return false;
                }
                c[i] = v;
            }
            costs = c;
            return true;
        }

        /// <summary>Parses "a;b;c" into per-block counts (1..4). Absent or malformed →
        /// <see cref="DefaultCounts"/>.</summary>
        public static int[] ParseCounts(string raw)
        {
            var r = DefaultCounts();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return r;
            }
            var parts = raw.Split(';');
            // Extra parts are ignored, and missing or unparsable parts keep 1. For example,
            // "4;abc;9" gives [4,1,4].
            for (var i = 0; i < r.Length && i < parts.Length; i++)
            {
                if (int.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                {
                    r[i] = Clamp(v);
                }
            }
            return r;
        }

        public static string EncodeCounts(int[] counts)
        {
            var p = new string[CellLayout.BlockCount];
            for (var i = 0; i < p.Length; i++)
            {
                // A null or short array is padded with 1.
                var v = counts != null && i < counts.Length ? Clamp(counts[i]) : MinUnlocked;
                p[i] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            return string.Join(";", p);
        }

        public enum RestoreAction { Slot, AutoPlace, Eject }

        /// <summary>Plans where a restored item goes: its own slot when that slot is
        /// unlocked, automatic placement when its grid position is unknown, otherwise
        /// ejection.</summary>
        public static RestoreAction PlanRestore(int[] unlocked, CellItem item, out int block, out int x, out int y)
        {
            // These defaults are what callers see on the Eject and AutoPlace paths.
            block = CellLayout.ConvertBlock;
            x = -1;
            y = -1;
            if (item == null || string.IsNullOrEmpty(item.Prefab) || item.Stack <= 0)
            {
                return RestoreAction.Eject;
            }
            // Positions outside the grid, including the -1/-1 of v1 records, are auto-placed
            // rather than ejected.
            if (!CellLayout.Resolve(item.GridX, item.GridY, out block, out x, out y))
            {
                return RestoreAction.AutoPlace;
            }
            // A missing count for the block counts as 1 unlocked slot.
            var available = unlocked != null && block >= 0 && block < unlocked.Length
                ? unlocked[block] : CellSlots.MinUnlocked;
            return IsUnlocked(available, x, y) ? RestoreAction.Slot : RestoreAction.Eject;
        }

        /// <summary>Is the block-local slot at (<paramref name="x"/>, <paramref name="y"/>) unlocked? Slot 0 is always open.</summary>
        public static bool IsUnlocked(int unlockedCount, int x, int y)
        {
            if (x < 0 || x >= CellLayout.BlockColumns || y < 0 || y >= CellLayout.BlockRows)
                return false;
            // For example, a count of 2 unlocks (0,0) and (1,0), while (0,1) has index 2 and is
            // locked.
            return IndexOf(x, y) < Clamp(unlockedCount);
        }

        public static int IndexOf(int x, int y)
        {
            return y * CellLayout.BlockColumns + x; // in-block sibling order: (0,0),(1,0),(0,1),(1,1)
        }

        /// <summary>EMC cost to unlock the next slot of this block, given how many are
        /// already unlocked. Null when already fully unlocked (nothing left to buy).</summary>
        public static long? NextCost(int unlockedCount, System.Collections.Generic.IReadOnlyList<long> costs)
        {
            var c = Clamp(unlockedCount);
            if (c >= SlotsPerBlock)
            {
                return null;
            }
            // For example, a count of 1 gives costs[0] (100 by default) and a count of 3 gives
            // costs[2] (400). A short list falls back to the default per index.
            var idx = c - 1; // 1st unlock → costs[0]
            var v = costs != null && idx < costs.Count ? costs[idx] : DefaultCosts[idx];
            // Negative configured costs are priced as 0.
            return System.Math.Max(0L, v);
        }
    }

    /// <summary>Decides whether dropping a dragged stack onto an occupied cell swaps
    /// the two stacks instead of merging them. Pure.</summary>
    public static class CellSwapRule
    {
        public static bool WouldSwap(string slotName, int slotQuality, int slotMaxStackSize, string dragName, int dragQuality, int dragMaxQuality, int dragStack, int dragAmount)
        {
            // Dragging only part of a stack never swaps.
            if (dragStack != dragAmount)
            {
                return false;
            }
            if (slotName != dragName)
            {
                return true;
            }
            // The same item at a different quality swaps only when the item has quality levels.
            if (dragMaxQuality > 1 && slotQuality != dragQuality)
            {
                return true;
            }
            // The same item merges unless the slot holds unstackable items.
            return slotMaxStackSize == 1;
        }
    }
}
