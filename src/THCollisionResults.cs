using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// The default struct leaves mIntersectionPoint at 0 and mTileIndex at 0; use the constructor
    /// or set them, since "no hit" elsewhere is MaxValue and -1.
    /// </summary>
    struct THCollisionResults
    {
        public Vector2 mNewPosition;   // The position that was determined by collisions
        public Vector2 mCollisionPos; // The position that the collision took place at
        public Vector2 mNewVelocity;  // The velocity that was modified by collisions.
        public float mDeltaT;          // The number of frames in the current iteration. 
        /// <summary>
        /// Distance along the cast ray to the hit; float.MaxValue means none found yet.
        /// </summary>
        public float mIntersectionPoint;
        public THCollisionDirs mCollisionDirs;
        // Collision objects
        public Vector2 mNormal;
        public int mTileIndex;
        public THCharacter mCharacter;

        // For MultiSpriteCollisionImpl sprites
        public int mMultiCollidableIndex;
        public THSpriteCollisionFlags mSourceFlags;
        public THSpriteCollisionFlags mTargetFlags;

        public THCollisionResults(Vector2 position, Vector2 velocity, float deltaT, THCollisionDirs collisionDirs = THCollisionDirs.None)
        {
            mNewPosition = position;
            mCollisionPos = position;
            mNewVelocity = velocity;
            mDeltaT = deltaT;
            mIntersectionPoint = float.MaxValue;
            mCollisionDirs = collisionDirs;
            mNormal = Vector2.Zero;
            // -1 means no tile is involved.
            mTileIndex = -1;
            mCharacter = null;
            mMultiCollidableIndex = -1;
            mSourceFlags = THSpriteCollisionFlags.NONE;
            mTargetFlags = THSpriteCollisionFlags.NONE;
        }

        internal void SetDeepestIntersectionPoint(float length)
        {
            mIntersectionPoint = length;
        }

        internal void SetCharacter(THCharacter character)
        {
            this.mCharacter = character;
        }
    }
}
