using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THPliaa))]
    class THPliaa : THNPC
    {
        private enum PliaaState
        {
            IDLE,
            JUMP,
        }

        /// <summary>
        /// Starts at IDLE, the enum's first value.
        /// </summary>
        PliaaState mState;
        const float ATTACK_RANGE_X = 192;
        const float ATTACK_RANGE_Y = 192;
        /// <summary>
        /// Together with JUMP_TIME this sets takeoff speed and gravity in the constructor so the
        /// peak is exactly JUMP_HEIGHT above the start, reached after JUMP_TIME frames.
        /// </summary>
        const float JUMP_HEIGHT = 112;
        const float JUMP_TIME = 48.0f;
        /// <summary>
        /// Cap on downward speed while falling.
        /// </summary>
        const float MAX_FALL_SPEED = 8.0f;
        /// <summary>
        /// Wait after every landing; the first wait is set separately in the constructor.
        /// </summary>
        const float IDLE_TICKS = 30.0f;
        Vector2 mStartPosition;
        Vector2 mSurfacePosition;
        /// <summary>
        /// True from takeoff until the first frame the vertical velocity turns positive at the
        /// peak.
        /// </summary>
        bool mRising;
        float mJumpVelocity;
        float mGravity;
        float mIdleTicks = IDLE_TICKS;
        /// <summary>
        /// Assigned only in OnRoomEnter.
        /// </summary>
        THWeapon mWeapon;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THPliaa", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THPliaa(content, npcData, position);
        }

        public THPliaa(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mStartPosition = position;
            mSurfacePosition = position;
            mSurfacePosition.Y -= 32;
            mSprite.PlayAnimation("Idle");
            mSprite.SetPosition(position);
            // Worked numbers: v0 = -(2 × 112) / 48 ≈ -4.667 and g = 224 / 2304 ≈ 0.0972, so v0 / g
            // = 48 frames to the peak and v0² / (2g) ≈ 112 units of height.
            mJumpVelocity = -(2.0f * JUMP_HEIGHT) / JUMP_TIME;
            mGravity = (2.0f * JUMP_HEIGHT) / (JUMP_TIME * JUMP_TIME);
            // First wait is 10, 20 or 30 frames from THNPC.mNPCsSpawnedInRoom % 3; for example a
            // value of 4 gives 1 × 10 + 10 = 20, which staggers several of these spawned together.
            mIdleTicks = (THNPC.mNPCsSpawnedInRoom % 3) * 10 + 10;
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("FireFiendProj");
            // Pre-caches the splash effect that StartExplosion uses on each surface crossing.
            DalviLin.GetGameplay().GetEffectsManager().CacheExplosion("BubblingFluidSplash");
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Stun freezes the timer and the jump; no position change happens while stunned.
                if (mDamageStunFrames == 0)
                {
                    switch (mState)
                    {
                        case PliaaState.IDLE:
                            {
                                mIdleTicks -= elapsedFrames;
                                if (mIdleTicks <= 0)
                                {
                                    // Clears any negative remainder left by a large elapsedFrames
                                    // step.
                                    mIdleTicks = 0;
                                    mSprite.SetFlip(SpriteEffects.None);
                                    mSprite.PlayAnimation("Idle");
                                    // Takeoff velocity is only set here; integration starts in the
                                    // JUMP branch on the next update.
                                    mVelocity.Y = mJumpVelocity;
                                    mState = PliaaState.JUMP;
                                    mRising = true;
                                }
                            }
                            break;
                        case PliaaState.JUMP:
                            {
                                // Peak detection: on the first frame velocity goes positive the
                                // Flip animation starts and velocity is zeroed, so the fall begins
                                // from rest and gravity is added again just below.
                                if (mRising && mVelocity.Y > 0)
                                {
                                    mSprite.PlayAnimation("Flip");
                                    mRising = false;
                                    mVelocity.Y = 0.0f;
                                }

                                if (mVelocity.Y > 0 && mSprite.IsFinished())
                                {
                                    mSprite.PlayAnimation("Idle");
                                    mSprite.SetFlip(SpriteEffects.FlipVertically);
                                }

                                //update y direction is if we are down
                                mVelocity.Y += mGravity * elapsedFrames;
                                //clamp it
                                if (mVelocity.Y > MAX_FALL_SPEED)
                                    mVelocity.Y = MAX_FALL_SPEED;

                                // Velocity is updated before position, so this frame's gravity
                                // already affects this step.
                                mPosition += mVelocity * elapsedFrames;

                                //take into account dawn on the way up
                                if ((mLastPosition.Y < mSurfacePosition.Y && mPosition.Y > mSurfacePosition.Y) ||
                                    (mLastPosition.Y > mSurfacePosition.Y && mPosition.Y < mSurfacePosition.Y))
                                {
                                    GetAdditionalSound("Roar1").Play(mPosition);
                                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("BubblingFluidSplash", mSurfacePosition, null, null, THAllegiance.NONE);
                                }

                                //reset position back to start if we're done
                                if (mPosition.Y > mStartPosition.Y)
                                {
                                    mPosition.Y = mStartPosition.Y;
                                    mSprite.PlayAnimation("Idle");
                                    mSprite.SetFlip(SpriteEffects.None);

                                    //back to idle
                                    mState = PliaaState.IDLE;
                                    // Every wait after the first uses the full IDLE_TICKS.
                                    mIdleTicks = IDLE_TICKS;
                                }
                                else //see if we should shoot someone
                                {
                                    // Fires only on the frame the sprite moves onto a new keyframe
                                    // flagged FIRE, not every tick that frame is shown; the range
                                    // test uses the hero, not GetTargetEnemy, and the shot is
                                    // aimed at 270 degrees.
                                    if (mSprite.GetPreviousFrameIndex() != mSprite.GetKeyFrameIndex() && mSprite.GetCurrentFrame().mFrameFlags.HasFlag(THFrameFlags.FIRE))
                                    {
                                        float enemyDiffX = DalviLin.GetGameplay().GetHero().GetPosition().X - mPosition.X;
                                        float enemyDiffY = DalviLin.GetGameplay().GetHero().GetPosition().Y - mPosition.Y;
                                        if (Math.Abs(enemyDiffX) <= ATTACK_RANGE_X && Math.Abs(enemyDiffY) <= ATTACK_RANGE_Y)
                                        {
                                            mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(270));
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
