/*
 * Tracks playback of one multi-sprite animation: the animation, the current and previous frame
 * counts, and a finished flag. Update advances or rewinds the frame count, wrapping looped
 * animations and clamping the others at an end while marking them finished. THMultiSprite keeps
 * one state for the current animation and one for the previous, and calls Update on its fields in
 * place.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// Being a struct, assignment copies every field; THMultiSprite relies on this to snapshot the
    /// previous state.
    /// </summary>
    struct THMultiSpriteAnimationState
    {
        public THMultiSpriteAnimation mAnimation;
        public float mFrameCount;
        public float mPreviousFrameCount;
        public bool mIsFinished;

        /// <summary>
        /// Looping examples with a duration of 60: forward, 58 + 5 = 63 wraps to 3; backward, 2 − 6
        /// = −4 becomes 60 − 4 = 56. mIsFinished is only ever set here, and PlayAnimation clears
        /// it.
        /// </summary>
        internal void Update(float elapsedFrames, bool reverse)
        {
            mPreviousFrameCount = mFrameCount;

            if (reverse == false)
            {
                mFrameCount = mFrameCount + elapsedFrames;

                // Looping.
                if (mAnimation.GetLooping() == true)
                {
                    mFrameCount = mFrameCount % mAnimation.GetDuration();
                }
                else if (mFrameCount >= mAnimation.GetDuration())
                {
                    mFrameCount = mAnimation.GetDuration();
                    mIsFinished = true;
                }
            }
            else
            {
                mFrameCount = mFrameCount - elapsedFrames;

                // Looping.
                if (mAnimation.GetLooping() == true)
                {
                    if (mFrameCount < 0.0f)
                    {
                        mFrameCount = mAnimation.GetDuration() - (System.Math.Abs(mFrameCount % mAnimation.GetDuration()));
                    }
                }
                else if (mFrameCount < 0.0f)
                {
                    mFrameCount = 0f;
                    mIsFinished = true;
                }
            }
        }
    }
}
