/*
 * Holds one precomputed jump arc: its horizontal speed, starting vertical speed and height, plus
 * the tile offsets it crosses while rising and while falling, all relative to the starting tile. A
 * mirrored copy can be produced for jumps in the opposite direction.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    // a jump arc, stored as the tiles it passes through relative to its starting tile
    internal class THJumpTrajectory
    {
        internal float mXSpeed;
        internal float mStartYSpeed;
        internal float mHeight;
        /// <summary>
        /// Offsets are in tiles from the starting tile, in the order they were first reached. The
        /// rising list holds only rows above the start.
        /// </summary>
        internal List<Point> mTilesJumpingUpThrough;
        internal List<Point> mTilesFallingDownThrough;

        // mirrors the trajectory horizontally
        internal THJumpTrajectory CreateFlippedVersion()
        {
            // The copy gets new lists, so editing one trajectory's tiles leaves the other alone.
            // Only X offsets and X speed change sign, because gravity acts the same way in both
            // directions.
            THJumpTrajectory flipped = new THJumpTrajectory();
            flipped.mXSpeed = -mXSpeed;
            flipped.mStartYSpeed = mStartYSpeed;
            flipped.mHeight = mHeight;

            flipped.mTilesJumpingUpThrough = new List<Point>(mTilesJumpingUpThrough.Count);
            for (int ii = 0; ii < mTilesJumpingUpThrough.Count; ++ii)
            {
                Point tile = mTilesJumpingUpThrough[ii];
                flipped.mTilesJumpingUpThrough.Add(new Point(-tile.X, tile.Y));
            }

            flipped.mTilesFallingDownThrough = new List<Point>(mTilesFallingDownThrough.Count);
            for (int ii = 0; ii < mTilesFallingDownThrough.Count; ++ii)
            {
                Point tile = mTilesFallingDownThrough[ii];
                flipped.mTilesFallingDownThrough.Add(new Point(-tile.X, tile.Y));
            }

            return flipped;
        }
    }
}
