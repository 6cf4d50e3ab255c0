/*
 * Controls a rolling hazard that falls until it lands, then rolls straight ahead at a fixed speed
 * and dies when it hits a wall or leaves the room. UpdateInternal alternates between two states.
 * FALL resolves gravity through THRectanglePhysics and calls EnterRoll on landing; ROLL probes the
 * leading edge and uses ElevateToTerrain to decide whether ground still supports it. Its sounds
 * are cached in the constructor and play only when the hero's centre is within 432 units.
 */
namespace WelveRex
{
    #region THNrok

    class THNrok : THNPC
    {
        #region Constants

        private const float ROLL_SPEED = 2.0f;
        private const float GRAVITY = 0.5f;
        /// <summary>
        /// Frames between repeats of the rolling sound while the rock stays on the ground.
        /// </summary>
        private const float ROLL_REPEAT_TICKS = 30.0f;

        #endregion

        #region Members

        private enum THNrokState
        {
            FALL,
            ROLL
        };

        /// <summary>
        /// Starts falling so that a spawn in the air drops first; landing moves it to ROLL.
        /// </summary>
        private THNrokState mState = THNrokState.FALL;
        private THSoundEffect mDeathSound;
        private THSoundEffect mLandSound;
        private THSoundEffect mRollSound;
        private float mSoundTicks;

        #endregion

        #region Initialization
        #endregion

        #region Utility

        public THNrok(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Microsoft.Xna.Framework.Vector2 position) :
            base(content, npcData, position, null)
        {
            mPosition = position;
            mSprite.SetPosition(position);
            mSprite.PlayAnimation("NrokRoll", true);
            
            // Facing is picked at random with equal odds, and this class sets it nowhere else, so
            // the rock never turns.
            if (mRandom.NextDouble() < 0.5)
            {
                mFacing = THFacingDirs.Left;
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            // Sounds are fetched once here and reused by every later play call.
            mDeathSound = GetAdditionalSound("Death");
            mLandSound = GetAdditionalSound("Land");
            mRollSound = GetAdditionalSound("Roll");
        }

        public override void BeginDeath()
        {
            mIsDying = true;
            mSprite.PlayAnimation("NrokDeath", true);
            // The death animation's length sets mDeathTicks. The sound is skipped when the hero is
            // 432 or more away.
            mDeathTicks = mSprite.GetDuration();
            Microsoft.Xna.Framework.Vector2 enemyDistance = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
            if (enemyDistance.Length() < 432.0f)
            {
                mDeathSound.Play();
            }
        }

        /// <summary>
        /// Called on each landing, including after rolling off a ledge. It resets horizontal
        /// velocity to ±2 and vertical velocity to zero, and plays the land and roll sounds if the
        /// hero is in earshot.
        /// </summary>
        internal void EnterRoll()
        {
            if (mFacing == THFacingDirs.Left)
            {
                mVelocity = new Microsoft.Xna.Framework.Vector2(-ROLL_SPEED, 0);
            }
            else
            {
                mVelocity = new Microsoft.Xna.Framework.Vector2(ROLL_SPEED, 0);
            }
            mState = THNrokState.ROLL;
            
            Microsoft.Xna.Framework.Vector2 enemyDistance = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
            if (enemyDistance.Length() < 432.0f)
            {
                mLandSound.Play();
                mRollSound.Play();
            }
            // Restarts the repeat timer so the roll sound next plays 30 frames after landing.
            mSoundTicks = ROLL_REPEAT_TICKS;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // A dying rock stops moving and runs only the base update; damage stun is not checked
            // here.
            if (mIsAlive && !mIsDying && !mPaused)
            {
                switch (mState)
                {
                    case THNrokState.FALL:
                        {
                            // Gravity of 0.5 per elapsed frame, capped at 5, so a rock falling
                            // from rest reaches the cap after 10 frames.
                            mVelocity.Y += GRAVITY * elapsedFrames;
                            if (mVelocity.Y > 5.0f)
                            {
                                mVelocity.Y = 5.0f;
                            }

                            // Copies of the state before the move, used by the corner retry below.
                            Microsoft.Xna.Framework.Vector2 newPosition = mPosition;
                            Microsoft.Xna.Framework.Vector2 newVelocity = mVelocity;
                            THCollidable localCollider = GetLocalCollisionBounds();

                            THCollisionResults collisionResults;
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                localCollider.CreateBoundingRect(), mVelocity, elapsedFrames, false, out collisionResults);

                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;

                            // A step that touches both a vertical surface and a side is redone
                            // from the original Y with no horizontal speed, keeping the X already
                            // resolved for the side, so a corner contact becomes a straight drop
                            // or rise.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Top) != 0 || (collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                if ((collisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                {
                                    newVelocity.X = 0;
                                    mPosition.Y = newPosition.Y;
                                    THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                        GetLocalCollisionBounds().CreateBoundingRect(), newVelocity, elapsedFrames, false, out collisionResults);
                                    mPosition = collisionResults.mNewPosition;
                                    mVelocity = collisionResults.mNewVelocity;
                                }
                            }

                            // Floor contact starts the roll with a fresh velocity.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                EnterRoll();
                            }
                        }
                        break;
                    case THNrokState.ROLL:
                        {
                            Microsoft.Xna.Framework.Vector2 newPosition = mPosition + mVelocity * elapsedFrames;
                            
                            mSprite.SetPosition(newPosition);

                            RectangleF baseRect = GetWorldCollisionBounds().CreateBoundingRect();

                            int dx;
                            bool collisionFound = false;
                            if (mFacing == THFacingDirs.Right)
                            {
                                // A solid point at the leading edge, at Bottom − 1 of the moved
                                // bounds, counts as a wall; hitting it starts the death.
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(baseRect.Right, baseRect.Bottom - 1))
                                {
                                    BeginDeath();
                                    collisionFound = true;
                                }
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(baseRect.Left, baseRect.Bottom - 1))
                                {
                                    BeginDeath();
                                    collisionFound = true;
                                }
                            }
                            // The step is committed even when a wall was hit.
                            mPosition = newPosition;
                            mSprite.SetPosition(newPosition);
                            if (!collisionFound)
                            {
                                // ElevateToTerrain on the candidate position decides whether
                                // terrain still supports the rock. If it does not, the rock falls
                                // and keeps its ±2 horizontal speed as it drops.
                                if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref newPosition,
                                    GetLocalCollisionBounds().CreateBoundingRect(), true, true, out dx))
                                {
                                    mState = THNrokState.FALL;
                                }
                                else
                                {
                                    mSoundTicks -= elapsedFrames;
                                    if (mSoundTicks <= 0)
                                    {
                                        mSoundTicks = ROLL_REPEAT_TICKS;
                                        Microsoft.Xna.Framework.Vector2 enemyDistance = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
                                        if (enemyDistance.Length() < 432.0f)
                                        {
                                            mRollSound.Play();
                                        }
                                    }
                                }
                            }
                        }
                        break;
                }

                if (mFacing == THFacingDirs.Right)
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                }
                mSprite.SetPosition(mPosition);

                // Leaving the room's pixel bounds, tested at the position truncated to integers,
                // removes the rock through Die.
                if (!DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds().Contains((int)mPosition.X, (int)mPosition.Y))
                {
                    Die();
                }
            }
            // The base update runs every frame, including while the rock is dying.
            base.UpdateInternal(elapsedFrames);
        }
        #endregion
    }

    #endregion
}
