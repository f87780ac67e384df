using System;

namespace platform_xna
{
    /// <summary>
    /// Shared random numbers and tile sizes.
    /// </summary>
    public static class Utility
    {
        public const int TileHeight = Room.TILE_SIZE;
        public const int HalfTileWidth = Room.TILE_SIZE / 2;

        private static Random m_Random;

        public static void Init()
        {
            m_Random = new Random();
        }

        /// <summary>
        /// Returns a number from min up to, but not including, max.
        /// </summary>
        public static int RandomNumber(int min, int max)
        {
            return m_Random.Next(min, max);
        }
    }
}
