namespace EquivalentExchange.Core
{
    /// One stored stack, reduced to what a count cares about: the game's prefab
    /// name, its quality, the amount, and the world level it was crafted under.
    /// Lives here so the matching rule has one implementation and can be tested
    /// away from the game.
    public readonly struct StockStack
    {
        public readonly string Name;
        public readonly int Quality;
        public readonly int Stack;
        public readonly int WorldLevel;

        public StockStack(string name, int quality, int stack, int worldLevel)
        {
            Name = name;
            Quality = quality;
            Stack = stack;
            WorldLevel = worldLevel;
        }
    }

    public static class StockCount
    {
        /// <summary>
        /// Whether one stack counts toward the stock. A negative quality ignores quality;
        /// a world-level gate rejects stacks crafted under a lower world level.
        /// </summary>
        public static bool Matches(StockStack stack, string name, int quality,
            bool worldLevelBased, int worldLevel)
        {
            // Names match exactly and case-sensitively. An empty name matches nothing, and empty
            // or negative stacks never count.
            if (string.IsNullOrEmpty(name) || stack.Name != name || stack.Stack <= 0) return false;
            // Any negative quality matches every quality.
            if (quality >= 0 && stack.Quality != quality) return false;
            // Stacks crafted at the required world level or higher count.
            if (worldLevelBased && stack.WorldLevel < worldLevel) return false;
            return true;
        }

        public static int Count(System.Collections.Generic.IEnumerable<StockStack> stacks,
            string name, int quality, bool worldLevelBased, int worldLevel)
        {
            // A null sequence counts as 0.
            if (stacks == null) return 0;
            int count = 0;
            foreach (var stack in stacks)
                if (Matches(stack, name, quality, worldLevelBased, worldLevel))
                    count += stack.Stack;
            return count;
        }
    }
}
