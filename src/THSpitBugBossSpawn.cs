/*
 * A flying bug that hovers in a wave pattern, drifts to follow the hero sideways while staying
 * within a height band, and periodically dives in a straight line at the hero before returning.
 * mGeneralPosition is the hover center that moves with mVelocity, and mPosition is that center
 * plus a wave offset from ComputeWaveMotion driven by mElapsedFrames. A dive records the start
 * point, direction and distance to the hero at launch, and ends after covering that distance. It
 * then shifts the hover center sideways so RISE heads back at an angle. RISE steers to the wave
 * point and hands back to IDLE with a fresh cooldown. Nothing updates while damage-stunned.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

//-----------------------------------------------------------------------------
//	THSpitBugBossSpawn
//
//  An aggressive flying bug. That swarms in waves and waits for the main blob to awake
// So it can fight.
//
//-----------------------------------------------------------------------------
namespace WelveRex
{
    [THFactory(typeof(THSpitBugBossSpawn))]
    class THSpitBugBossSpawn : THNPC
    {
        #region Type Declarations

        enum THSpitBugBossSpawnState
        {
            DIVE,
            RISE,
            IDLE,
        }

        #endregion

        const float WAVE_PER_BEAT_X = 2.0f;
        const float WAVE_PER_BEAT_Y = 2.0f;
        const float WAVE_AMPLITUDE_X = 4.0f;
        const float WAVE_AMPLITUDE_Y = 4.0f;
        const float MAX_X_SPEED = 3.0f;
        const float Y_SPEED = 1.0f;
        /// <summary>
        /// Added to the X velocity per frame while following and capped at ±MAX_X_SPEED, so from
        /// rest it takes 40 frames to reach 3.0.
        /// </summary>
        const float ACCELERATION = 0.075f;
        const float DIVE_SPEED = 5.0f;
        const float RISE_SPEED = 2.0f;
        /// <summary>
        /// A dive can start only when the hero is within 96 horizontal pixels of the hover center.
        /// </summary>
        const float DIVING_RANGE = 96.0f;
        const float COOLDOWN_TICKS = 60;
        /// <summary>
        /// The hover center moves vertically at Y_SPEED only when the hero is more than 192 pixels
        /// above or below it; otherwise it holds its height.
        /// </summary>
        const float PREFERRED_HEIGHT = 192.0f;

        THSpitBugBossSpawnState mState;
        Vector2                 mGeneralPosition;
        float                   mElapsedFrames;
        float                   mBeatOffset;
        /// <summary>
        /// Starts full, so a new bug waits 60 frames of IDLE before its first dive can begin.
        /// </summary>
        float                   mCoolDownTicks = COOLDOWN_TICKS;

        float                   mDiveDistance;
        Vector2                 mDiveDir;
        Vector2                 mDiveStartPos;

        //--------------------------------------------------------------------------------------------
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("SpitBugBossSpawn", Create);
        }

        //--------------------------------------------------------------------------------------------
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSpitBugBossSpawn(content, npcData, position, mapObject);
        }

        //-----------------------------------------------------------------------------
        public THSpitBugBossSpawn(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("SpitBugBossSpawnIdle", true);
            mGeneralPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;

            if (mapObject != null)
            {
                if (mapObject.mFlipH)
                {
                    mFacing = THFacingDirs.Right;
                }
                else
                {
                    mFacing = THFacingDirs.Left;
                }
            }

            // The wave phase grows by 0.5 per unit of mNPCsSpawnedInRoom, so bugs created at
            // different counts wave out of step with each other.
            mBeatOffset = mNPCsSpawnedInRoom * 0.5f;
            // The starting position is the hover center plus the wave offset at time zero.
            mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
        }

        //-----------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                switch (mState)
                {
                    case THSpitBugBossSpawnState.IDLE:
                        {
                            mCoolDownTicks -= elapsedFrames;
                            // The offset is measured from the hover center, not from the wavy
                            // drawn position.
                            Vector2     heroOff = DalviLin.GetGameplay().GetHero().GetPosition() - mGeneralPosition;

                            if (heroOff.X < 0)
                            {
                                mFacing = THFacingDirs.Left;
                            }
                            else
                            {
                                mFacing = THFacingDirs.Right;
                            }
                            // Recomputed every IDLE frame; the value at the moment a dive begins
                            // becomes that dive's length.
                            mDiveDistance = heroOff.Length();
                            // Both range and cooldown must pass; the cooldown keeps counting down
                            // below zero until a dive starts.
                            if (Math.Abs(heroOff.X) <= DIVING_RANGE && mCoolDownTicks <= 0)
                            {
                                mCoolDownTicks = 0;
                                mVelocity = Vector2.Zero;
                                mDiveStartPos = mPosition;

                                // The direction is taken from the hover center, but the dive
                                // starts from mPosition, so the path is offset from the hero by
                                // the current wave amount.
                                Vector2 normOff = Vector2.Normalize(heroOff);
                                mDiveDir = normOff;

                                mSprite.PlayAnimation("SpitBugBossSpawnAttack", true);

                                GetAdditionalSound("Roar1").Play();
                                mState = THSpitBugBossSpawnState.DIVE;
                            }
                            else
                            {
                                // Accelerates toward the hero's side; when the hero is exactly
                                // level in X, the velocity is left unchanged.
                                if (heroOff.X < 0)
                                {
                                    mVelocity.X -= elapsedFrames * ACCELERATION;
                                }
                                else if (heroOff.X > 0)
                                {
                                    mVelocity.X += elapsedFrames * ACCELERATION;
                                }

                                if (heroOff.Y < -PREFERRED_HEIGHT)
                                {
                                    mVelocity.Y = -Y_SPEED;
                                }
                                else if (heroOff.Y > PREFERRED_HEIGHT)
                                {
                                    mVelocity.Y = Y_SPEED;
                                }
                                else
                                {
                                    mVelocity.Y = 0;
                                }
                                mVelocity.X = MathHelper.Clamp(mVelocity.X, -MAX_X_SPEED, MAX_X_SPEED);
                            }

                            // The wave clock advances only in IDLE, so during RISE the target wave
                            // point stays fixed.
                            mElapsedFrames += elapsedFrames;
                            mGeneralPosition += mVelocity * elapsedFrames;
                            mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
                        }
                        break;
                    case THSpitBugBossSpawnState.DIVE:
                        // Straight-line travel that stops once the distance from the start reaches
                        // the recorded length. It can pass that length by up to one step of
                        // DIVE_SPEED times elapsed frames.
                        mPosition += mDiveDir * (DIVE_SPEED * elapsedFrames);
                        if ( (mPosition - mDiveStartPos).Length() >= mDiveDistance)
                        {
                            mState = THSpitBugBossSpawnState.RISE;
                            mSprite.PlayAnimation("SpitBugBossSpawnIdle", true);

                            // offY is how far below the hover center the dive ended, and the
                            // center moves ahead in the dive's direction by half of it. Example: a
                            // rightward dive ending 100 pixels below moves the center to 50 pixels
                            // right of the end point, facing left.
                            float   offY = mPosition.Y - mGeneralPosition.Y;
                            if (mDiveDir.X > 0)
                            {
                                mGeneralPosition.X = mPosition.X + Math.Abs(offY) * 0.5f;
                                mFacing = THFacingDirs.Left;
                            }
                            else
                            {
                                mGeneralPosition.X = mPosition.X - Math.Abs(offY) * 0.5f;
                                mFacing = THFacingDirs.Right;
                            }
                        }
                        break;
                    case THSpitBugBossSpawnState.RISE:
                        {
                            // Recomputed each frame, but with the wave clock frozen it is the same
                            // point each time.
                            Vector2     targetPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
                            Vector2     diff = targetPosition - mPosition;
                            // Steps toward the target at RISE_SPEED until within 4 pixels, then
                            // snaps onto it and resumes IDLE.
                            if (diff.Length() > 4.0f)
                            {
                                diff.Normalize();
                                mPosition += diff * (RISE_SPEED * elapsedFrames);
                            }
                            else
                            {
                                mPosition = targetPosition;
                                mState = THSpitBugBossSpawnState.IDLE;
                                mCoolDownTicks = COOLDOWN_TICKS;
                            }
                            break;
                        }
                }

                // Left facing leaves the sprite unflipped and right facing mirrors it.
                if (mFacing == THFacingDirs.Left)
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
