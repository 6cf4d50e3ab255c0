/*
 * A creature that paces back and forth from its start point, and whose rise, spit-out and return
 * phases form a state machine driven by its own update. In IDLE it walks at one pixel per frame
 * and reverses every three seconds. After a rise reaches its destination it plays the fire sound,
 * waits one second, then travels straight back to its start position and facing and resumes
 * pacing. The whole state machine is frozen while the creature is dead, paused or stunned.
 */
using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THDaraga))]
    class THDaraga : THNPC
    {
        #region Type Declarations

        enum THDaragaState
        {
            RISE,
            SPITOUT,
            RETURN,
            IDLE,
        }

        #endregion

        THDaragaState mState;

        const float SWALLOW_RADIUS = 16.0f;
        const float SPEED = 1.0f;
        /// <summary>
        /// Frames per patrol leg. At SPEED 1 that is about 180 pixels before turning around.
        /// </summary>
        const float PATROL_TICKS = 3.0f * 60.0f;
        const float SPITOUT_TICKS = 1.0f * 60.0f;

        float mPatrolFrames;
        float mSpitoutFrames;
        int mMouthIndex;
        Vector2 mDestination;
        Vector2 mStartPos;
        THFacingDirs mStartFacing;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("Daraga", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content,
                                         THMapObject mapObject,
                                         THNPCData npcData,
                                         Microsoft.Xna.Framework.Vector2 position,
                                         bool flipH,
                                         bool flipV)
        {
            // Returning null means no Daraga is spawned once the save has the item acquired.
            if (DalviLin.mGame.GetCurrentSave().IsItemAcquired("RedCoat"))
            {
                return null;
            }
            return new THDaraga(content, npcData, position, mapObject);
        }

        public THDaraga(Microsoft.Xna.Framework.Content.ContentManager content,
                        THNPCData npcData,
                        Vector2 position,
                        THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mState = THDaragaState.IDLE;
            mSprite.PlayAnimation("DaragaMouthOpenIdle", true);
            // The sprite art faces left by default; a flipped map object makes the creature start
            // facing right, with the sprite mirrored to match.
            if (mapObject != null && mapObject.mFlipH)
            {
                mFacing = THFacingDirs.Right;
                mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }
            // The start facing and position are saved so that RETURN can restore both exactly.
            mStartFacing = mFacing;
            mStartPos = position;
            mSprite.SetPosition(position);
            mPatrolFrames = PATROL_TICKS;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                switch (mState)
                {
                    case THDaragaState.IDLE:
                        // Movement uses the velocity set on the previous update; the new velocity
                        // for this facing is set below and takes effect next frame.
                        mPosition += mVelocity * elapsedFrames;
                        mPatrolFrames -= elapsedFrames;
                        if (mPatrolFrames <= 0.0f)
                        {
                            mPatrolFrames = PATROL_TICKS;
                            if (mFacing == THFacingDirs.Right)
                            {
                                mFacing = THFacingDirs.Left;
                            }
                            else
                            {
                                mFacing = THFacingDirs.Right;
                            }
                        }

                        mVelocity.Y = 0.0f;
                        if (mFacing == THFacingDirs.Right)
                        {
                            mVelocity.X = SPEED;
                        }
                        else
                        {
                            mVelocity.X = -SPEED;
                        }

                        break;

                    case THDaragaState.RISE:
                        mPosition += mVelocity * elapsedFrames;
                        // Arrival counts within 2 pixels, because a per-frame step will rarely
                        // land exactly on the target.
                        if ((mPosition - mDestination).Length() <= 2.0f)
                        {
                            mSprite.PlayAnimation("DaragaMouthOpenIdle", true);
                            GetAdditionalSound("Fire").Play();
                            mSpitoutFrames = 0.0f;
                            mState = THDaragaState.SPITOUT;
                        }
                        break;

                    case THDaragaState.SPITOUT:
                        mSpitoutFrames += elapsedFrames;
                        if (mSpitoutFrames >= SPITOUT_TICKS)
                        {
                            // The return velocity is the unit vector toward the start scaled to
                            // SPEED, and facing follows the sign of its X part.
                            mVelocity = mStartPos - mPosition;
                            mVelocity.Normalize();
                            mVelocity *= SPEED;

                            if (mVelocity.X > 0.0f)
                            {
                                mFacing = THFacingDirs.Right;
                            }
                            else
                            {
                                mFacing = THFacingDirs.Left;
                            }
                            mState = THDaragaState.RETURN;
                        }
                        break;

                    case THDaragaState.RETURN:
                        mPosition += mVelocity * elapsedFrames;
                        // With SPEED 1 each step is at most about one pixel per frame, so the
                        // 2-pixel window catches arrival. The position then snaps exactly to the
                        // start so later patrols do not drift.
                        if ((mPosition - mStartPos).Length() <= 2.0f)
                        {
                            mPosition = mStartPos;
                            mFacing = mStartFacing;
                            mPatrolFrames = PATROL_TICKS;
                            mState = THDaragaState.IDLE;
                        }
                        break;

                }

                // The flip is derived from facing every update, so any state change of facing
                // shows on the sprite on the same frame.
                if (mFacing == THFacingDirs.Right)
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
