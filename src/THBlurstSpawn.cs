/*
 * Drives a small spawned NPC that chases the hero toward its own offset point and adds a wave
 * wobble on top of that chase. The constructor rolls per-instance randomness for wave phase, top
 * speed and wobble sizes. SetParent then rolls the offset from the parent's first attachment
 * point, so it has to run after construction for the offset to take effect. Each active update
 * moves the unwobbled mGeneralPosition and derives the drawn mPosition from it plus
 * ComputeWaveMotion.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THBlurstSpawn : THNPC
    {
        private static float WAVE_PER_BEAT_X = 6.397f;
        private static float WAVE_PER_BEAT_Y = 8.293f;

        private const float MIN_START_OFFSET_MULTIPLIER = 2.0f;
        private const float MAX_START_OFFSET_MULTIPLIER = 8.0f;

        private const float MIN_AMPLITUDE = 10.0f;
        private const float MAX_AMPLITUDE = 20.0f;

        private static float MAX_FOLLOW_SPEED = 8.0f;
        private static float MIN_FOLLOW_SPEED = 2.0f;
        private static float ACCELERATION = 0.125f;
        private static float MIN_TARGET_DISTANCE = MAX_FOLLOW_SPEED;

        /// <summary>
        /// Chase position without the wobble; steering always measures from here, so the wave
        /// offset never feeds back into movement.
        /// </summary>
        private Vector2 mGeneralPosition;
        private float mElapsedFrames;
        private float mCurrentSpeed;
        private THBlurst mParent;
        private float mBeatOffset;

        private Vector2 mStartOffset = Vector2.Zero;
        private float mMaxFollowSpeed = MAX_FOLLOW_SPEED;
        private float mAmplitudeX = MAX_AMPLITUDE;
        private float mAmplitudeY = MAX_AMPLITUDE;
        public THBlurstSpawn(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("BlurstSpawn", true);

            mPosition = position;
            mGeneralPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;
            mFacing = THFacingDirs.Left;

            // Random phase in [-1, 1] passed to ComputeWaveMotion, so spawns created together
            // don't wobble in step.
            mBeatOffset = MathHelper.Lerp(-1.0f, 1.0f, (float)mRandom.NextDouble());

            // Top speed in [2, 8]; UpdateInternal also uses it as the arrival radius.
            mMaxFollowSpeed = MathHelper.Lerp(MIN_FOLLOW_SPEED, MAX_FOLLOW_SPEED, (float)mRandom.NextDouble());
            mAmplitudeX = MathHelper.Lerp(MIN_AMPLITUDE, MAX_AMPLITUDE, (float)mRandom.NextDouble());
            mAmplitudeY = MathHelper.Lerp(MIN_AMPLITUDE, MAX_AMPLITUDE, (float)mRandom.NextDouble());
        }

        internal void SetParent(THBlurst parent)
        {
            mParent = parent;

            // Offset from the parent's attachment point 0 to this spawn, scaled by a random 2 to
            // 8: spawning 10 px right of it with a roll of 0.5 gives a 50 px offset from the hero.
            // Until this runs the offset is zero and the spawn homes on the hero itself.
            mStartOffset = mGeneralPosition - parent.GetSprite().GetAttachmentPoint(0);
            mStartOffset *= MathHelper.Lerp(MIN_START_OFFSET_MULTIPLIER, MAX_START_OFFSET_MULTIPLIER, (float)mRandom.NextDouble());
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                // move towards our target, but if we're close to the position just wander around targetless
                if (DalviLin.GetGameplay().GetHero() != null)
                {
                    Vector2 targetDist = (DalviLin.GetGameplay().GetHero().GetPosition() + mStartOffset) - mGeneralPosition;

                    // Within one top-speed step of the goal the spawn stops and its speed resets
                    // to zero, so the next approach ramps up from rest again.
                    if (targetDist.Length() > mMaxFollowSpeed)
                    {
                        // Speed grows by 0.125 per frame up to the rolled cap; reaching a cap of 8
                        // from rest takes 64 frames.
                        mCurrentSpeed += ACCELERATION * elapsedFrames;
                        if (mCurrentSpeed > mMaxFollowSpeed)
                        {
                            mCurrentSpeed = mMaxFollowSpeed;
                        }

                        targetDist.Normalize();
                        mGeneralPosition += targetDist * (mCurrentSpeed * elapsedFrames);
                    }
                    else
                    {
                        mCurrentSpeed = 0;
                    }
                }

                // The wave clock only advances while the spawn is active, so the wobble freezes
                // during stun or pause.
                mElapsedFrames += elapsedFrames;

                mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, mAmplitudeX, mAmplitudeY);
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
