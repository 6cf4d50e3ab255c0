/*
 * Small swarm members that follow a parent at a fixed offset, hover in a wave around that slot,
 * and dive at the hero when it is horizontally close. mGeneralPosition is the hover center, pulled
 * toward the parent's mGeneralPosition plus the mStartOffset recorded by SetParent; mPosition is
 * that center plus a wave offset. A dive travels in a straight line until it reaches the hero's
 * height, then RISE flies back to the wave point and returns to IDLE. A child with no parent
 * hovers in place but can still dive.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

//-----------------------------------------------------------------------------
//	THSwarmilyChild
//
//  Child of Swarmilly from a https://metroid.fandom.com/wiki/Swarmily
//  
//  These are the tiny swarmlies, they slowly linger around their parent
// dive bombing Don, and chippping away a little bit of health each time.
// 
//
//-----------------------------------------------------------------------------
namespace WelveRex
{
    [THFactory(typeof(THSwarmilyChild))]
    class THSwarmilyChild : THNPC
    {
        #region Type Declarations

        enum THSwarmilyChildState
        {
            DIVE,
            RISE,
            IDLE,
        }

        #endregion

        private static float WAVE_PER_BEAT_X = 1.0f;
        private static float WAVE_PER_BEAT_Y = 4.0f;
        private static float WAVE_AMPLITUDE_X = 10.0f;
        private static float WAVE_AMPLITUDE_Y = 5.0f;
        private static float MAX_FOLLOW_SPEED = 2.0f;
        private static float DIVE_SPEED = 4.0f;
        private static float ACCELERATION = 0.025f;
        private static float DIVING_RANGE = 64.0f;
        private static float MIN_TARGET_DISTANCE = MAX_FOLLOW_SPEED;

        THSwarmilyChildState    mState;

        /// <summary>
        /// Offset from the parent's hover center, recorded by SetParent; it stays zero until then.
        /// </summary>
        Vector2 mStartOffset = Vector2.Zero;

        Vector2 mGeneralPosition;
        float   mElapsedFrames;
        /// <summary>
        /// Ramps up by ACCELERATION while catching up and resets to 0 once the child is close
        /// enough.
        /// </summary>
        float   mCurrentSpeed;

        THSwarmilyParent    mParent;
        /// <summary>
        /// Replaced in the constructor by a random value in [0, 2), so each child follows at its
        /// own top speed.
        /// </summary>
        float   mMaxFollowSpeed = MAX_FOLLOW_SPEED;
        float   mBeatOffset;

        Vector2 mDiveDir;

        //--------------------------------------------------------------------------------------------
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("SwarmilyChild", Create);
        }

        //--------------------------------------------------------------------------------------------
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSwarmilyChild(content, npcData, position);
        }

        //-----------------------------------------------------------------------------
        public THSwarmilyChild(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("SwarmilyChildIdle", true);
            mPosition = position;
            mGeneralPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;
            mFacing = THFacingDirs.Left;

            // Same half-beat phase step per mNPCsSpawnedInRoom as the other swarming enemies, so
            // children wave out of step.
            mBeatOffset = mNPCsSpawnedInRoom * 0.5f;
            mMaxFollowSpeed = (float)mRandom.NextDouble() * MAX_FOLLOW_SPEED;
        }

        //--------------------------------------------------------------------------------------------
        internal void SetParent(THSwarmilyParent parent)
        {
            mParent = parent;
            // Captures the child's spawn offset from the parent's current center; the child then
            // keeps trying to hold that slot as the parent moves.
            mStartOffset = mGeneralPosition - parent.mGeneralPosition;
        }

        //-----------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                if (mState == THSwarmilyChildState.IDLE)
                {
                    if (mParent != null)
                    {
                        // Vector from the hover center to this child's slot beside the parent.
                        Vector2     swarmPos = mParent.mGeneralPosition + mStartOffset - mGeneralPosition;
                        // Moves only when farther than its max follow speed. Example with max 1.5
                        // at 1 frame per update: the speed goes 0.025, 0.05, and so on, capped at
                        // 1.5.
                        if (swarmPos.Length() > mMaxFollowSpeed)
                        {
                            mCurrentSpeed += ACCELERATION * elapsedFrames;
                            if (mCurrentSpeed > mMaxFollowSpeed)
                            {
                                mCurrentSpeed = mMaxFollowSpeed;
                            }
                            swarmPos.Normalize();
                            mGeneralPosition += swarmPos * (mCurrentSpeed * elapsedFrames);
                        }
                        else
                        {
                            mCurrentSpeed = 0;
                        }
                    }

                    // Only horizontal distance is tested (64 pixels); the dive direction toward
                    // the hero is fixed at that moment.
                    if (Math.Abs(DalviLin.GetGameplay().GetHero().GetPosition().X - mPosition.X) <= DIVING_RANGE)
                    {
                        mState = THSwarmilyChildState.DIVE;

                        mDiveDir = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
                        mDiveDir.Normalize();
                    }

                    // The wave clock advances only in IDLE, so RISE returns to a frozen wave
                    // point.
                    mElapsedFrames += elapsedFrames;
                    mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset,
                                                                     WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
                }
                else if (mState == THSwarmilyChildState.DIVE)
                {
                    mPosition += mDiveDir * (DIVE_SPEED * elapsedFrames);
                    // The dive ends at or below the hero's current Y; no tile collision is done
                    // while diving.
                    if (mPosition.Y >= DalviLin.GetGameplay().GetHero().GetPosition().Y)
                    {
                        mState = THSwarmilyChildState.RISE;
                    }
                }
                else if (mState == THSwarmilyChildState.RISE)
                {
                    Vector2 returnPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset,
                                                                     WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
                    Vector2 diff = returnPosition - mPosition;
                    // Moves at DIVE_SPEED until within 4 pixels of the wave point, then snaps onto
                    // it and resumes IDLE.
                    if (diff.Length() > DIVE_SPEED)
                    {
                        diff.Normalize();
                        mPosition += diff * (DIVE_SPEED * elapsedFrames);
                    }
                    else
                    {
                        mPosition = returnPosition;
                        mState = THSwarmilyChildState.IDLE;
                    }
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
