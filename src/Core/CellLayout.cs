namespace EquivalentExchange.Core
{
    /// <summary>6×2 grid of three 2×2 blocks: feed, repair, convert. Cells whose
    /// stored grid position lies outside the grid resolve to the convert block.</summary>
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

        /// <summary>True only inside the 6x2 grid, filling the block and the
        /// block-local coordinates; otherwise false with the convert block and -1/-1.</summary>
        public static bool Resolve(int gridX, int gridY, out int block, out int localX, out int localY)
        {
            // For example, (5,1) gives block 2 at local (1,1), while (6,0) or (0,2) gives false.
            if (gridX >= 0 && gridX < BlockColumns * BlockCount && gridY >= 0 && gridY < BlockRows)
            {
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

    /// <summary>Pure text shaping for crafting buttons: the count prefix and an
    /// optional total price, which can be recognised and stripped again.</summary>
    public static class CraftButtonLabel
    {
        /// <summary>
        /// Matches "x3", "х3 (120 EMC)" and "x3 &lt;color=…&gt;(120 EMC)&lt;/color&gt;", and
        /// nothing more.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OwnPattern = new System.Text.RegularExpressions.Regex(
            "^[хx]\\d+(?:\\s*(?:<color=[^>]*>)?\\(\\d+\\s*EMC\\)(?:</color>)?)?$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly System.Text.RegularExpressions.Regex PriceSuffix = new System.Text.RegularExpressions.Regex(
            "\\s*(?:<color=[^>]*>)?\\(\\d+\\s*EMC\\)(?:</color>)?\\s*$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // RU renders the level as the Cyrillic "х" (U+0445); the Latin "x" stays for EN.
        public static string Prefix => Loc.IsRussian ? "х" : "x";

        public static string Count(int multiplier)
        {
            // Multipliers below 1 are shown as 1.
            return Prefix + System.Math.Max(1, multiplier);
        }

        public static string CountWithPrice(int multiplier, long? cost, bool affordable)
        {
            var count = Count(multiplier);
            // A null or non-positive cost shows only the count.
            if (!cost.HasValue || cost.Value <= 0)
            {
                return count;
            }
            return affordable
                ? count + " (" + cost.Value + " EMC)"
                : count + " <color=#FF6A6A>(" + cost.Value + " EMC)</color>";
        }

        // Either prefix, optionally followed by a price that may be coloured.
        public static bool IsOwn(string text)
        {
            return !string.IsNullOrEmpty(text) && OwnPattern.IsMatch(text.Trim());
        }

        public static string StripPrice(string text)
        {
            // Removes only a trailing price. For example, "x3 (120 EMC)" becomes "x3".
            return string.IsNullOrEmpty(text) ? string.Empty : PriceSuffix.Replace(text, string.Empty);
        }
    }

    /// <summary>One recipe ingredient at multiplier 1: quantity per craft and EMC per
    /// unit (null price = unpriced). <paramref name="Amount"/> may be 0 — it
    /// contributes nothing.</summary>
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

    /// <summary>Total EMC for crafting a recipe at a multiplier: Σ price × amount × N.
    /// Null means an unpriced required ingredient or an overflowing total. Amount 0
    /// is free but never unpriced. Pure.</summary>
    public static class CraftCost
    {
        public static long? Compute(System.Collections.Generic.IReadOnlyList<CraftRequirement> requirements, int multiplier)
        {
            if (requirements == null)
            {
                return null;
            }
            // Multipliers below 1 are priced as 1.
            var n = System.Math.Max(1, multiplier);
            long sum = 0;
            foreach (var r in requirements)
            {
                // Only positive amounts count; a 0-amount ingredient's price is ignored.
                var need = (long)System.Math.Max(0, r.Amount) * n;
                if (need <= 0)
                {
                    continue;
                }
                // A zero or negative price counts as unpriced.
                if (!r.Price.HasValue || r.Price.Value <= 0)
                {
                    return null; // unpriced required ingredient → can't value
                }
                // need × price fits in a long exactly when need ≤ MaxValue / price.
                if (need > long.MaxValue / r.Price.Value)
                {
                    return null; // astronomic N x price -> can't afford, and no overflow
                }
                sum += need * r.Price.Value;
            }
            return sum;
        }
    }

    /// <summary>One ingredient alternative at crafting time: required (need × N) and
    /// currently available from unlocked cells + inventory.</summary>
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

    /// <summary>Checks whether the available stock covers a recipe's requirements. Pure.</summary>
    public static class CraftResourceGate
    {
        /// <summary>Single-recipe path: every positive requirement fully covered.</summary>
        public static bool HasAll(System.Collections.Generic.IReadOnlyList<CraftStock> stocks)
        {
            // Null or empty input counts as fully covered, and non-positive requirements are
            // ignored.
            if (stocks != null)
            {
                foreach (var s in stocks)
                {
                    if (s.Required > 0 && s.Available < s.Required)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Alternatives: true when any positive requirement is fully covered,
        /// or when there is no positive requirement at all.</summary>
        public static bool HasAny(System.Collections.Generic.IReadOnlyList<CraftStock> stocks)
        {
            // Null input has no requirements and so returns true.
            if (stocks == null)
            {
                return true;
            }
            var hadPositive = false;
            foreach (var s in stocks)
            {
                if (s.Required > 0)
                {
                    hadPositive = true;
                    if (s.Available >= s.Required)
                    {
                        return true;
                    }
                }
            }
            // No positive requirement: nothing is needed.
            return !hadPositive;
        }
    }
}
