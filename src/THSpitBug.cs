/*
 * Drives a flying bug that hovers in a wave around a drifting centre point and, when infected,
 * spits projectiles toward the hero. While the bug is linked to a nest, the centre point
 * accelerates away from the nest until it is a set distance from its start, and the hover radius
 * grows with that distance. Infected bugs count down a fire timer in IDLE and switch to FIRE when
 * the hero is within horizontal range. They release one projectile on the last key frame and then
 * return to IDLE. Death is reported to the nest so it can free the slot.
 */
using System;
using Microsoft.Xna;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THSpitBug))]
    internal class THSpitBug : THNPC
    {
        #region Type Declarations

        enum THSpitBugState
        {
            IDLE,
            FIRE,
        }

        #endregion

        static float RADIUS = 32.0f;
        static float WAVE_PER_BEAT = 1.0f;
        static float DISTANCE_FROM_START = 48.0f;
        static float MAX_SPEED = 1.0f;
        static float ACCELERATION = 0.025f;
        /// <summary>
        /// Frames between shots; the counter starts full, so an infected bug waits this long before
        /// its first shot.
        /// </summary>
        static float FIRING_RATE = 90.0f;
        static float FIRING_RANGE = 96.0f;

        float mROFCounter = FIRING_RATE;

        THSpitBugState mState;
        /// <summary>
        /// Fixed at construction; SetPosition moves only mGeneralPosition, so drift distance is
        /// measured from where the bug was built.
        /// </summary>
        Vector2 mStartPosition;
        /// <summary>
        /// Centre of the hover; in IDLE, mPosition is this point plus the wave offset.
        /// </summary>
        Vector2 mGeneralPosition;
        /// <summary>
        /// Wave clock, advanced only in IDLE, so the hover freezes while the bug fires.
        /// </summary>
        float mElapsedFrames;
        float mCurrentSpeed;
        float mCurrentRadius;
        /// <summary>
        /// Null when the bug is detached; the drift and radius updates then stop and BeginDeath
        /// reports to no one.
        /// </summary>
        THSpitbugNest mNest;
        THWeapon mStinger;
        bool mInfected;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSpitBug", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THSpitBug ret = new THSpitBug(content, npcData, position, false);

            return ret;
        }

        public THSpitBug(ContentManager content, THNPCData npcData, Vector2 position, bool infected = false)
            : base(content, npcData, position, null)
        {
            mInfected = infected;

            mSprite.PlayAnimation("SpitBugIdle");

            mPosition = position;
            mStartPosition = position;
            mGeneralPosition = position;

            mSprite.SetPosition(position);

            mVelocity = Vector2.Zero;
            mFacing = THFacingDirs.Left;

            mStinger = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SpitBugProj");
        }

        internal void SetInfected(bool infected)
        {
            mInfected = infected;

            if (infected)
                mSprite.PlayAnimation("SpitBugIdle");
            else
            {
                mSprite.PlayAnimation("Idle");
            }
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            mStinger = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SpitBugProj");
           
        }

        /// <summary>
        /// Keeps the hover centre in step with explicit repositioning, such as the nest placing the
        /// bug at a spawn point.
        /// </summary>
        public override void SetPosition(Vector2 position)
        {
            base.SetPosition(position);
            mGeneralPosition = position;
        }

        internal void SetNest(THSpitbugNest nest)
        {
            mNest = nest;
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            if (mNest != null)
            {
                mNest.OnSpitBugDeath(this);
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {

            if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
            {
                // Facing flips only when the hero's X crosses the hover centre to the other side.
                if (mFacing == THFacingDirs.Left)
                {
                    if (DalviLin.GetGameplay().GetHero().GetPosition().X > mGeneralPosition.X)
                    {
                        mFacing = THFacingDirs.Right;
                    }
                }
                else if (mFacing == THFacingDirs.Right)
                {
                    if (DalviLin.GetGameplay().GetHero().GetPosition().X < mGeneralPosition.X)
                    {
                        mFacing = THFacingDirs.Left;
                    }
                }



                if (mNest != null)
                {
                    Vector2 distanceFromStart = mGeneralPosition - mStartPosition;
                    float distance = distanceFromStart.Length();

                    // Uninfected bugs use half the drift limit and half the radius: 24 and 16
                    // instead of 48 and 32.
                    float distFromStartMod = DISTANCE_FROM_START;
                    float radius = RADIUS;
                    if (!mInfected)
                    {
                        distFromStartMod = DISTANCE_FROM_START * 0.5f;
                        radius = RADIUS * 0.5f;
                    }



                    // Below the limit the centre keeps moving straight away from the nest, at a
                    // speed rising by 0.025 per frame up to 1.0. Once the limit is reached,
                    // distance is clamped so the radius stays at its maximum.
                    if (distance < distFromStartMod)
                    {
                        mCurrentSpeed += ACCELERATION * elapsedFrames;
                        if (mCurrentSpeed > MAX_SPEED)
                        {
                            mCurrentSpeed = MAX_SPEED;
                        }

                        Vector2 direction = mGeneralPosition - mNest.GetPosition();
                        direction.Normalize();

                        mGeneralPosition += direction * (mCurrentSpeed * elapsedFrames);
                    }
                    else
                    {
                        distance = distFromStartMod;
                    }

                    // The radius grows linearly with drift, e.g. an infected bug 24 pixels from
                    // its start hovers with radius 24 / 48 * 32 = 16.
                    mCurrentRadius = (distance / distFromStartMod) * radius;
                }

                switch (mState)
                {
                    default:
                        break;
                    case THSpitBugState.IDLE:

                        if (mInfected)
                        {

                            mROFCounter -= elapsedFrames;
                            // After expiry the counter is held at 0, so it dips below zero again
                            // on the next frame and the range test repeats every frame until the
                            // hero is within 96 pixels horizontally.
                            if (mROFCounter < 0)
                            {
                                mROFCounter = 0;

                                float distX = Math.Abs(DalviLin.GetGameplay().GetHero().GetPosition().X - mPosition.X);

                                if (distX <= FIRING_RANGE)
                                {
                                    mSprite.PlayAnimation("SpitBugFire");
                                    mState = THSpitBugState.FIRE;
                                }
                            }


                        }

                        mElapsedFrames += elapsedFrames;
                        mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, 0.0f, WAVE_PER_BEAT, WAVE_PER_BEAT, mCurrentRadius, mCurrentRadius);


                        break;
                    case THSpitBugState.FIRE:

                        // The shot fires on the last key frame of the fire animation, from the
                        // "Muzzle0" point: at 45 degrees when facing right and at 135 degrees when
                        // facing left.
                        if (mSprite.GetKeyFrameIndex() == mSprite.GetKeyFrameCount() - 1)
                        {
                            if (mFacing == THFacingDirs.Right)
                            {
                                mStinger.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(45));
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                mStinger.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(135));
                            }

                            mSprite.QueueAnimation("SpitBugIdle");
                            
                            // Refilling the counter here restarts the wait before the next range
                            // check.
                            mROFCounter = FIRING_RATE;

                            mState = THSpitBugState.IDLE;
                        }

                        break;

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
