/*
 * A ground crawler that creeps along at CRAWL_SPEED, turning around at the front edge when the
 * test points there say so, and that rolls fast toward its target enemy when the enemy is inside a
 * 128 by 48 box and the crawl cooldown is over. A roll lasts ROLL_TICKS frames, after which
 * EnterCrawl restarts crawling in the current direction with a fresh cooldown. mMovingDir is the
 * shared state that edge turning, rolls, crawl speed and sprite flip all read and write, and
 * knockback suspends all of it. Movement is applied first each frame, then the state timers, then
 * the edge test, then the facing flip.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THPotato))]
    class THPotato : THNPC
    {
        #region Type Declarations

        public enum PotatoMovingDirs
        {
            Right,
            Left,
        }

        #endregion

        private enum PotatoState
        {
            WALK,
            ROLL,
        }

        /// <summary>
        /// Half-widths of the roll trigger box: |dx| ≤ 128 and |dy| ≤ 48 from the potato's
        /// position.
        /// </summary>
        const float ATTACK_RANGE_X = 128;
        const float ATTACK_RANGE_Y = 48;
        PotatoState mState;
        const float CRAWL_SPEED = 0.5f;
        const float ROLLING_SPEED = 2.0f;
        const float COOLDOWN_TICKS = 60.0f;
        const float ROLL_TICKS = 120.0f;
        /// <summary>
        /// Zero at start, so the range check can trigger on the first update.
        /// </summary>
        float mCoolDownTicks = 0;
        float mRollTicks = 0;
        /// <summary>
        /// The constructor overrides this to Right to match its positive starting velocity.
        /// </summary>
        public PotatoMovingDirs mMovingDir = PotatoMovingDirs.Left;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THPotato", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THPotato(content, npcData, position);
        }

        public THPotato(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mMovingDir = PotatoMovingDirs.Right;
            mVelocity.X = CRAWL_SPEED;
            mSprite.PlayAnimation("Crawl");
            mSprite.SetPosition(position);
        }

        /// <summary>
        /// Velocity sign follows mMovingDir, which edge turning keeps current, so crawling resumes
        /// the way the roll last went.
        /// </summary>
        private void EnterCrawl()
        {
            if (mMovingDir == PotatoMovingDirs.Right)
                mVelocity.X = CRAWL_SPEED;
            else
                mVelocity.X = -CRAWL_SPEED;

            mSprite.PlayAnimation("Unmorph");
            mSprite.QueueAnimation("Crawl");
            // After a roll, 60 frames must pass before another roll can start.
            mCoolDownTicks = COOLDOWN_TICKS;
            mState = PotatoState.WALK;
        }

        /// <summary>
        /// The roll direction is fixed at entry from the opponent's X; an equal X rolls right.
        /// Morph plays first and Roll is queued after it.
        /// </summary>
        private void EnterRoll(THCharacter opponent)
        {
            if (opponent.GetPosition().X < mPosition.X)
            {
                mVelocity.X = -ROLLING_SPEED; //roll to the left
                mMovingDir = PotatoMovingDirs.Left;
            }
            else
            {
                mVelocity.X = ROLLING_SPEED; //roll to the right
                mMovingDir = PotatoMovingDirs.Right;
            }

            mSprite.PlayAnimation("Morph");
            mSprite.QueueAnimation("Roll");
            GetAdditionalSound("Roar1").Play(mPosition);
            mState = PotatoState.ROLL;
            mRollTicks = ROLL_TICKS;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // If knockback, update knockback values
                if (mKnockback == true)
                {
                    // Knockback replaces normal movement, so timers and state do not advance while
                    // it lasts.
                    UpdateWalkingKnockback(elapsedFrames);
                }
                else
                {
                    // Moving first means the edge test below uses this frame's new position.
                    mPosition += mVelocity * elapsedFrames;

                    if (mState == PotatoState.WALK)
                    {
                        // The cooldown only counts down while walking.
                        mCoolDownTicks -= elapsedFrames;
                        if (mCoolDownTicks <= 0.0f)
                        {
                            mCoolDownTicks = 0.0f;
                            var opponent = GetTargetEnemy();
                            if (opponent != null)
                            {
                                Vector2 diff = opponent.GetPosition() - mPosition;
                                if (Math.Abs(diff.X) <= ATTACK_RANGE_X && Math.Abs(diff.Y) <= ATTACK_RANGE_Y)
                                {
                                    EnterRoll(opponent);
                                }
                            }
                        }
                    }
                    else if (mState == PotatoState.ROLL)
                    {
                        // When this reaches zero, EnterCrawl switches back to WALK and restarts
                        // the cooldown.
                        mRollTicks -= elapsedFrames;
                        if (mRollTicks <= 0.0f)
                        {
                            EnterCrawl();
                        }
                    }

                    // World-space bounds; only the Left or Right side matching the moving
                    // direction is tested.
                    var collision = GetWorldCollisionBounds().CreateBoundingRect();
                    if (mMovingDir == PotatoMovingDirs.Right)
                    {
                        //If the thing we're crawling on left has changed, then turn around
                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collision.Right, mPosition.Y - 1)
                    || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collision.Right, mPosition.Y + 1))
                        {
                            // Negating keeps the current magnitude, so a rolling potato keeps
                            // rolling speed after bouncing.
                            mVelocity.X *= -1;
                            mMovingDir = PotatoMovingDirs.Left;

                            //logically reverse the direction too
                            float deltaX = mPosition.X - mSprite.GetVisualBounds().Center.X;
                            if (mState == PotatoState.WALK)
                                mPosition.X = mSprite.GetVisualBounds().Center.X - deltaX;
                        }
                    }
                    else if (mMovingDir == PotatoMovingDirs.Left)
                    {
                        if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collision.Left, mPosition.Y - 1)
                    || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(collision.Left, mPosition.Y + 1))
                        {
                            mVelocity.X *= -1;
                            mMovingDir = PotatoMovingDirs.Right;

                            //logically reverse the direction too
                            float deltaX = mSprite.GetVisualBounds().Center.X - mPosition.X;
                            if (mState == PotatoState.WALK)
                                mPosition.X = mSprite.GetVisualBounds().Center.X + deltaX;
                        }
                    }

                    // Set after any turn this frame so the sprite faces mMovingDir.
                    if (mMovingDir == PotatoMovingDirs.Right)
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
