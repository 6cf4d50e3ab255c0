using System;

namespace WelveRex
{
    /// <summary>
    /// Engine-wide constants. Time is counted in frames at a fixed 60 per second, distances in
    /// pixels with 16-pixel square tiles.
    /// </summary>
    static class THConstants
    {
        public const float FPS = 60.0f;
        public const float FRAMES_PER_SECOND = FPS;

        public const int TILE_SIZE = THTileConstants.TILE_SIZE;
        public const int TILE_WIDTH = TILE_SIZE;
        public const int TILE_WIDTH_PIXELS = TILE_SIZE;
        public const int TILE_HEIGHT_PIXELS = TILE_SIZE;

        /// <summary>
        /// Per-frame velocity change and fall speed cap, the same as DalviLinConstants.
        /// </summary>
        public const float GRAVITY = DalviLinConstants.GRAVITY;
        public const float TERMINAL_VELOCITY = DalviLinConstants.MAX_FALL_SPEED;

        public const double PI = Math.PI;

        /// <summary>
        /// World units per pixel; the world is measured in pixels.
        /// </summary>
        public const float INV_PIXEL_AMOUNT = 1.0f;

        public const float INV_UBYTE_MAX = 1.0f / 255.0f;

        /// <summary>
        /// Flip flags in the high bits of a tile layer entry; the rest is the tileset cell index.
        /// </summary>
        public const uint FLIP_H = 0x80000000;
        public const uint FLIP_V = 0x40000000;

        public static class THConversionUnits
        {
            public const int SecondsPerMinute = 60;
            public const int MinutesPerHour = 60;
        }

        public static class THFramerate
        {
            public const int GameplayTicksPerSecond = (int)FPS;
        }
    }
}
