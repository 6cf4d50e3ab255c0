/*
 * A hovering shooter whose position is a drifting anchor, mGeneralPosition, plus a wave offset
 * computed from its own count of idle frames. In IDLE it steers the anchor toward a point beside
 * the hero's head, moves through tile collision to the anchor-plus-wave spot, and counts down to a
 * shot. In FIRE it holds still until the animation reaches its fire frame, shoots level left or
 * right, and returns to IDLE. The weapon is fetched in the constructor and again on each room
 * entry.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THYorchug : THNPC
    {
        enum THYorchugState
        {
            IDLE,
            FIRE
        }
        private THYorchugState mState;
        private Vector2 mStartPosition;
        const float RADIUS_X = 16;
        const float RADIUS_Y = 24;
        const float WAVE_PER_BEAT_X = 1 / 2f;
        const float WAVE_PER_BEAT_Y = 1 / 4f;
        const float MAX_SPEED = 1.25f;
        const float ACCELERATION = 0.05f;
        private const float TRACE_HEAD_HEIGHT = 33f;
        const float FIRING_RANGE = 12f;
        const float AGGRO_RANGE = 192f;
        /// <summary>
        /// Anchor the wave offset is added to; after each collision it is rebuilt from the resolved
        /// position so it follows where the body actually is.
        /// </summary>
        private Vector2 mGeneralPosition;
        /// <summary>
        /// Counts only IDLE frames, so the wave pauses during FIRE and resumes from the same phase.
        /// </summary>
        private float mElapsedFrames;
        const float MIN_X_DISTANCE = 64;
        private THWeapon mWeapon;
        const int FIRE_FRAME = 3;
        const float FIRING_RATE = 20;
        float mROFCounter = FIRING_RATE;

        public THYorchug(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("YorchugIdle", true);
            mPosition = position;
            mStartPosition = position;
            mGeneralPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;
            // Initial facing comes from the hero's side; with equal X neither branch runs and
            // mFacing keeps its default.
            Vector2 targetPos = DalviLin.GetGameplay().GetHero().GetPosition();
            if (targetPos.X > mGeneralPosition.X)
            {
                mFacing = THFacingDirs.Right;
            }
            if (targetPos.X < mGeneralPosition.X)
            {
                mFacing = THFacingDirs.Left;
            }
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("YorchugLaser");
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("YorchugLaser");
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                Vector2 targetPos = DalviLin.GetGameplay().GetHero().GetPosition();
                // Aims at a point 33 px above the hero's position, used both for steering and for
                // the firing height test.
                targetPos.Y -= TRACE_HEAD_HEIGHT;

                if (targetPos.X > mGeneralPosition.X)
                {
                    mFacing = THFacingDirs.Right;
                }
                if (targetPos.X < mGeneralPosition.X)
                {
                    mFacing = THFacingDirs.Left;
                }

                if (mState == THYorchugState.IDLE && mDamageStunFrames == 0)
                {
                    mElapsedFrames += elapsedFrames;
                    Vector2 muzzlecenter = mSprite.GetAttachmentPoint("Muzzle0");
                    Vector2 center = muzzlecenter;

                    Vector2 vectorToEnemy = targetPos - center;

                    if (vectorToEnemy.Length() < AGGRO_RANGE)
                    {
                        // The goal sits MIN_X_DISTANCE from the head target on the muzzle's side:
                        // with the muzzle at X 300 and the target at X 200 the goal is X 264, so
                        // it holds off instead of closing in.
                        Vector2 goal = targetPos;
                        if (goal.X < center.X)
                        {
                            goal.X += MIN_X_DISTANCE;
                        }
                        else
                        {
                            goal.X -= MIN_X_DISTANCE;
                        }
                        Vector2 vsAccel = goal - center;
                        if (vsAccel != Vector2.Zero)
                        {
                            Vector2 accelDir = vsAccel;
                            accelDir.Normalize();
                            // Acceleration is 0.05 per frame toward the goal, then speed is
                            // clamped to 1.25 keeping direction: velocity (1.2, 0.5) has length
                            // 1.3 and becomes about (1.15, 0.48). The newLen check avoids
                            // normalizing a zero vector.
                            Vector2 acceleration = accelDir * ACCELERATION * elapsedFrames;
                            mVelocity += acceleration;
                            float newLen = MathHelper.Min(MAX_SPEED, mVelocity.Length());
                            if (newLen != 0)
                            {
                                Vector2 newDir = Vector2.Normalize(mVelocity);
                                mVelocity = newDir * newLen;
                            }
                        }
                    }
                    else
                    {
                        // Beyond AGGRO_RANGE the anchor stops dead, but the wave offset keeps
                        // playing.
                        mVelocity = Vector2.Zero;
                    }

                    mGeneralPosition += mVelocity * elapsedFrames;
                    Vector2 waveMotion = DalviLinObject.ComputeWaveMotion(mElapsedFrames, 0, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, RADIUS_X, RADIUS_Y);
                    Vector2 newPosition = mGeneralPosition + waveMotion;
                    if (elapsedFrames > 0)
                    {
                        // This is the velocity needed to reach the anchor-plus-wave point this
                        // frame, so the collision step moves it there or as far as the tiles
                        // allow. A zero elapsedFrames takes the else branch and never divides by
                        // it.
                        Vector2 requiredVel = (newPosition - mPosition) / elapsedFrames;
                        THCollisionResults results;
                        bool controlled = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), requiredVel, elapsedFrames, false, out results);
                        mPosition = results.mNewPosition;
                        // Rebuilding the anchor from the collided position stops it from running
                        // on past a wall the body could not pass.
                        mGeneralPosition = mPosition - waveMotion;
                        if (controlled)
                        {
                            // Speed is kept but turned along the surface; Math.Sign gives 0 for a
                            // zero component, so velocity (1, 0) into a wall becomes (0, 0).
                            if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                            {
                                float speed = mVelocity.Length();
                                mVelocity.X = 0;
                                mVelocity.Y = Math.Sign(mVelocity.Y) * speed;
                            }
                            else if ((results.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                            {
                                float speed = mVelocity.Length();
                                mVelocity.Y = 0;
                                mVelocity.X = Math.Sign(mVelocity.X) * speed;
                            }
                        }
                    }
                    else
                    {
                        mPosition = newPosition;
                    }

                    mROFCounter -= elapsedFrames;
                    // Once below zero the counter is held at 0, so from then on the fire test runs
                    // every idle frame until the hero is in range and within 12 px of the muzzle's
                    // height.
                    if (mROFCounter < 0)
                    {
                        mROFCounter = 0;
                        float yDiff = Math.Abs(targetPos.Y - muzzlecenter.Y);
                        if ((vectorToEnemy.Length() < AGGRO_RANGE) && yDiff <= FIRING_RANGE)
                        {
                            mSprite.PlayAnimation("YorchugFire", true);
                            mState = THYorchugState.FIRE;
                        }
                    }
                }
                else if (mState == THYorchugState.FIRE && mSprite.GetKeyFrameIndex() == FIRE_FRAME && mSprite.GetPreviousFrameIndex() != FIRE_FRAME)
                {
                    if (mFacing == THFacingDirs.Right)
                    {
                        mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(0));
                    }
                    else if (mFacing == THFacingDirs.Left)
                    {
                        mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(180));
                    }

                    // Returns to IDLE right after the shot, letting the rest of the fire animation
                    // play before the queued idle one, and restarts the 20-frame counter.
                    mSprite.QueueAnimation("YorchugIdle");
                    mState = THYorchugState.IDLE;
                    mROFCounter = FIRING_RATE;
                }
                if (mFacing == THFacingDirs.Left)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
