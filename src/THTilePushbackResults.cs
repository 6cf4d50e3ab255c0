/*
 * Holds a tile index with the push-back vector and collision directions for it; the constructor
 * zeroes both of those.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    struct THTilePushbackResults
    {
        public int mTileIndex;
        public Vector2 mPushBack;
        public THCollisionDirs mCollisionDirs;

        public THTilePushbackResults(int tileIndex)
        {
            mTileIndex = tileIndex;
            mPushBack = Vector2.Zero;
            mCollisionDirs = THCollisionDirs.None;
        }
    }}
