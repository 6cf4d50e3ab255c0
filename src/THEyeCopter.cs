/*
 * Drives a flying enemy that hovers on a wave path around an anchor point, dives in a fixed
 * straight line at a target that comes within range, then climbs back to a new anchor above that
 * target. The constructor seeds the anchor, the wave phase and the sprite. UpdateInternal then
 * steps a three-state machine each frame, skipping it while dead, paused or in knockback. The
 * anchor in mGeneralPosition and the wave clock in mElapsedFrames are shared by the hover and the
 * climb, so the climb ends on the point of the wave path where the hover left off.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using WelveRex;

namespace WelveRex
{
    [THFactory(typeof(THEyeCopter))]
    class THEyeCopter : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// The field starts at IDLE as the enum default. The order is always IDLE, then DIVE, then
        /// RISE, then IDLE again.
        /// </summary>
        enum THEyeCopterState
        {
            IDLE,
            DIVE,
            RISE,
        }

        #endregion

        #region Private Members

        // State
        private THEyeCopterState mState;

        // Geometry
        private Vector2 mGeneralPosition;

        // Motion
        private const float WAVE_PER_BEAT_X = 1f;
        private const float WAVE_PER_BEAT_Y = 4f;
        private const float WAVE_AMPLITUDE_X = 10f;
        private const float WAVE_AMPLITUDE_Y = 5f;
        private const float MAX_FOLLOW_SPEED = 2f;
        private const float DIVE_SPEED = 5f;
        /// <summary>
        /// A dive may start when the distance from this position to the target's position is this
        /// value or less.
        /// </summary>
        private const float DIVING_RANGE = 144f;
        private const float MIN_TARGET_DISTANCE = 2f;
        /// <summary>
        /// When a dive ends, the new anchor is the target's position shifted by a random amount
        /// from -64 to 64 on X, and 128 up on Y.
        /// </summary>
        private const float PREFERRED_X_OFFSET = 64f;
        private const float PREFERRED_Y_OFFSET = 128f;
        /// <summary>
        /// Frames the copter must hover after reaching its anchor before it may dive again.
        /// </summary>
        private const float COOLDOWN = 30f;

        /// <summary>
        /// Wave clock. It only advances while idle, so the climb aims at a fixed point.
        /// </summary>
        private float mElapsedFrames;
        private float mBeatOffset;
        private float mCoolDownTicks;

        private Vector2 mStartOffset = Vector2.Zero;

        private float mMaxFollowSpeed = MAX_FOLLOW_SPEED;

        /// <summary>
        /// Unit direction to the target, taken once when the dive starts; the dive does not steer
        /// after that.
        /// </summary>
        private Vector2 mDiveDir;

        #endregion

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THEyeCopter", Create);
        }

        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV)
        {
            return new THEyeCopter(content, npcData, position);
        }

        #region THNPC Implementation

        public THEyeCopter(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            // init sprite
            mSprite.PlayAnimation("Idle", true);
            mSprite.SetLockToBeat(true);
            mSprite.SetTimeStretch(0.25f);

            // init position
            mPosition = position;
            mGeneralPosition = position;
            mSprite.SetPosition(position);

            // init motion
            mVelocity = Vector2.Zero;

            mFacing = THFacingDirs.Left;

            // Wave phase grows by 0.5 for each NPC counted in THNPC.mNPCsSpawnedInRoom, so copters
            // in one room get different phases.
            mBeatOffset = THNPC.mNPCsSpawnedInRoom * 0.5f;

            mMaxFollowSpeed = (float)mRandom.NextDouble() * MAX_FOLLOW_SPEED;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames);
                }
                else
                {
                    THCharacter target = GetTargetEnemy();

                    if (mState == THEyeCopterState.IDLE)
                    {
                        // The cooldown starts at zero, so a fresh copter may dive on its first
                        // idle frame that has a target in range.
                        mCoolDownTicks -= elapsedFrames;

                        if (mCoolDownTicks <= 0)
                        {
                            mCoolDownTicks = 0;

                            if (target != null)
                            {
                                float distance = (target.GetPosition() - this.mPosition).Length();
                                if (distance <= DIVING_RANGE)
                                {
                                    mState = THEyeCopterState.DIVE;
                                    mDiveDir = target.GetPosition() - mPosition;
                                    mDiveDir.Normalize();
                                    PlayAdditionalSound("Dive", mPosition);
                                }
                            }
                        }

                        mElapsedFrames += elapsedFrames;
                        Vector2 wavePos = ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
                        // Position is set outright each idle frame rather than integrated from
                        // velocity.
                        this.mPosition = mGeneralPosition + wavePos;
                    }
                    else if (mState == THEyeCopterState.DIVE)
                    {
                        mPosition += mDiveDir * DIVE_SPEED * elapsedFrames;
                        
                        if (target != null)
                        {
                            // The dive ends once the copter is level with or below the target's
                            // current position, compared on Y only.
                            if (this.mPosition.Y >= target.GetPosition().Y)
                            {
                                this.mGeneralPosition = target.GetPosition();
                                // Example: a target at (300, 200) and a random value of 0.75 give
                                // Lerp(-64, 64, 0.75) = 32, so the new anchor is (332, 72).
                                this.mGeneralPosition.X += MathHelper.Lerp(-PREFERRED_X_OFFSET, PREFERRED_X_OFFSET, mRandom.NextFloat());
                                this.mGeneralPosition.Y -= PREFERRED_Y_OFFSET;

                                mState = THEyeCopterState.RISE;
                            }
                        }
                        else
                        {
                            // With no target, the dive turns straight into a climb back to the old
                            // anchor.
                            mState = THEyeCopterState.RISE;
                        }
                    }
                    else if (mState == THEyeCopterState.RISE)
                    {

                        Vector2 wavePos = ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
                        Vector2 goal = mGeneralPosition + wavePos;
                        Vector2 dir = goal - mPosition;
                        // Farther than 5 units means step toward the goal. Closer means snap onto
                        // it, go back to IDLE and restart the 30-frame cooldown.
                        if (dir.Length() > DIVE_SPEED)
                        {
                            dir.Normalize();
                            mPosition += dir * DIVE_SPEED * elapsedFrames;
                        }
                        else
                        {
                            mPosition = goal;
                            mState = THEyeCopterState.IDLE;

                            mCoolDownTicks = COOLDOWN;
                        }
                    }
                }
            }

            // The base update runs in every case, including when dead or paused.
            base.UpdateInternal(elapsedFrames);
        }

        #endregion
    };
}
