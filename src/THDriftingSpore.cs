/*
 * Runs a spore that a THSporeSpawner releases: Spawn places it, marks it alive and adds it to the
 * current room. It falls at a fixed SPEED while its sideways speed eases toward random values. It
 * dies when it overlaps tiles after drifting more than SPAWN_DISTANCE from its spawn point, or
 * when its position leaves the room's pixel bounds. Die clears the spawned flag read by IsSpawned,
 * and Spawn resets the alive and dying flags, so one object can be spawned again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THDriftingSpore))]
    class THDriftingSpore : THNPC
    {
        #region Private Members

        /// <summary>
        /// SMOOTH_FRAMES sets how strongly a new random value pulls the sideways speed;
        /// RANDOMIZE_TICKS is the frames between random draws.
        /// </summary>
        private const float SMOOTH_FRAMES = 8;
        private const float RANDOMIZE_TICKS = 2;
        private const float SPEED = 0.5f;
        private const float SPAWN_DISTANCE = 32.0f;
        /// <summary>
        /// Starting full makes the first update draw a random value at once.
        /// </summary>
        private float mTicks = RANDOMIZE_TICKS;

        private Vector2 mSpawnPosition;
        private bool mSpawned = false;

        private THSporeSpawner mParent;

        #endregion
        #region Static Methods

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THDriftingSpore", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THDriftingSpore(content, npcData, position, mapObject);
        }

        #endregion
        #region Public Methods

        public THDriftingSpore(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position)
        {
            mSprite.PlayAnimation("Idle", true);
            mSprite.SetLockToBeat(true);
            mPosition = position;
            mSprite.SetPosition(position);

            // Only the X part ever changes after this, so the spore keeps falling at SPEED.
            mVelocity = new Vector2(0, SPEED);
        }

        internal void SetParent(THSporeSpawner parent)
        {
            mParent = parent;
        }

        internal void Spawn(Vector2 position)
        {
            mSpawnPosition = position;
            mPosition = position;
            mSprite.SetPosition(position);
            mSpawned = true;
            mIsAlive = true;
            mIsDying = false;

            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(this);
        }

        internal bool IsSpawned()
        {
            return mSpawned;
        }

        public override void Die()
        {
            PlayAdditionalSound("Death", mPosition, 1.0f);
            mSpawned = false;
            base.Die(false);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                mTicks += elapsedFrames;
                if (mTicks >= RANDOMIZE_TICKS)
                {
                    // Subtracting keeps the leftover frames so the draw rate holds steady.
                    mTicks -= RANDOMIZE_TICKS;

                    float value = MathHelper.Lerp(-SPEED, SPEED, (float)(mRandom.NextDouble()));
                    
                    // A running average that keeps 7/8 of the old X speed and adds 1/8 of the new
                    // draw. From 0 with a draw of 0.4, X becomes 0.05.
                    mVelocity.X = (value * (1.0f / SMOOTH_FRAMES) + mVelocity.X * ((SMOOTH_FRAMES - 1.0f) / SMOOTH_FRAMES ));
                }
                mPosition += mVelocity * elapsedFrames;
                mSprite.SetPosition(mPosition);

                bool dead = false;

                // Tiles are checked only once it is more than SPAWN_DISTANCE away, so tiles around
                // the spawn point do not kill it.
                if ((mPosition - mSpawnPosition).Length() > SPAWN_DISTANCE)
                {
                    THCollisionResults results;
                    // A zero-velocity collision check acts as an overlap test at the current
                    // position.
                    dead = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), Vector2.Zero, elapsedFrames, false, out results);
                }

                // Only the center point is tested against the room rectangle, after truncation to
                // whole pixels.
                if (!DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds().Contains((int)mPosition.X, (int)mPosition.Y))
                {
                    dead = true;
                }

                if (dead)
                {
                    Die();
                }

            }

            base.UpdateInternal(elapsedFrames);
        }
        #endregion

    }
}
