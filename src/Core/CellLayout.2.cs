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

        public static int StartColumn(int block) => block * BlockColumns;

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
}
