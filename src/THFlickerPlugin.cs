/*
 * Drives a random glitch flicker. Update advances a timer in scaled frames, and each time it runs
 * out it takes a random step in a flicker level between 0 and mMaxFlickerFrame. It re-rolls the
 * flip flags when a burst starts from 0, and schedules the next change. BeginDraw turns that state
 * into shader parameters, picking a key frame of the glitch sprite's animation by level.
 * THFlickerPluginData holds the tuning chances, lengths and limits that both read.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    /// <summary>
    /// Tuning values for one flicker; lengths are in scaled frames and every chance is compared
    /// against a NextDouble roll.
    /// </summary>
    public class THFlickerPluginData
    {
        public string mFlickerAnimation;
        public int mMinRestLength;
        public int mMaxMaxRestLength = 45;
        public int mMinFlickerLength = 2;
        public int mMaxFlickerLength = 10;
        public float mChanceToIncrease = 0.5f;
        public float mChanceToDecrease = 0.65f;
        public float mChanceForAdditionalIncrease = 0.15f;
        public bool mInvert;
        public float mFlipHChance = 0.4f;
        public float mFlipVChance = 0.1f;
        /// <summary>
        /// Highest flicker level, and also the divisor that maps a level onto the 1x to 2x burst
        /// length scale in Update.
        /// </summary>
        public int mMaxFlickerFrame = 8;
        /// <summary>
        /// Divides elapsed frames, so with 1.5 each real frame advances both timers by about 0.67.
        /// </summary>
        public float mFlickerTimeScale = 1.5f;
    }

    class THFlickerPlugin
    {
        public THFlickerPluginData mFlickerData;
        public THSprite mFlickerSprite;
        /// <summary>
        /// Current flicker level, kept within 0 to mMaxFlickerFrame and used as the key frame index
        /// when drawn.
        /// </summary>
        public int mFlickerFrame;
        /// <summary>
        /// Countdown to the next level change; it can go negative by one update's overshoot, which
        /// the next roll absorbs.
        /// </summary>
        public float mFlickerDuration;
        /// <summary>
        /// Running scaled frame count, whose integer parity BeginDraw uses to alternate frames.
        /// </summary>
        public float mTotalFrames;
        public bool mIsFlickerIncreasing = true;
        public Vector2 mFlickerFlip = new Vector2(0.0f, 0.0f);

        private THFastRandom mRandom;

        public THFlickerPlugin(THFlickerPluginData flickerData, ContentManager content)
        {
            mFlickerData = flickerData;
            mRandom = DalviLin.mGame.GetDateTimeRandom();
            // Starts in a rest gap, so the first burst begins after a random delay.
            mFlickerDuration = mRandom.Next(mFlickerData.mMinRestLength, mFlickerData.mMaxMaxRestLength);
            mFlickerSprite = new THSprite(content, "Content/Art/Sprites/Packed/Glitches.xml");
            mFlickerSprite.PlayAnimation(mFlickerData.mFlickerAnimation, true);
        }

        internal void Update(float elapsedFrames)
        {
            if (DalviLin.mGame.GetSettingsData().mFlickerReduction)
            {
                // With flicker reduction on, time runs at a fifth of the speed, so level changes
                // and the draw alternation slow by the same factor.
                elapsedFrames *= 0.2f;
            }

            mTotalFrames += elapsedFrames / mFlickerData.mFlickerTimeScale;
            mFlickerDuration -= elapsedFrames / mFlickerData.mFlickerTimeScale;

            if (mFlickerDuration < 0)
            {
                int newFlickerFrame = 0;

                // setting new flip values
                if (mFlickerFrame == 0)
                {
                    // Leaving level 0 always steps up, restarts the increasing phase and re-rolls
                    // the flips (by default 40% horizontal, 10% vertical).
                    newFlickerFrame = 1;

                    mIsFlickerIncreasing = true;
                    if (mRandom.NextDouble() < mFlickerData.mFlipHChance)
                    {
                        mFlickerFlip.X = 1.0f;
                    }
                    else
                    {
                        mFlickerFlip.X = 0.0f;
                    }
                    if (mRandom.NextDouble() < mFlickerData.mFlipVChance)
                    {
                        mFlickerFlip.Y = 1.0f;
                    }
                    else
                    {
                        mFlickerFlip.Y = 0.0f;
                    }
                }
                else if (mFlickerFrame == mFlickerData.mMaxFlickerFrame)
                {
                    // At the top the only move is down.
                    newFlickerFrame = -1;
                }
                else if (mIsFlickerIncreasing)
                {
                    if (mRandom.NextDouble() < mFlickerData.mChanceToIncrease)
                    {
                        newFlickerFrame = 1;
                    }
                    else if (mRandom.NextDouble() < mFlickerData.mChanceToDecrease)
                    {
                        // Reached only when the increase roll fails, so with the defaults the
                        // chance to turn down is 0.5 × 0.65 = 0.325 and the chance to hold is
                        // 0.175.
                        newFlickerFrame = -1;
                        mIsFlickerIncreasing = false;
                    }
                    else
                    {
                        newFlickerFrame = 0;
                    }
                }
                else
                {
                    // Once decreasing, the level never rises again until it is back at 0.
                    if ((float)mRandom.NextDouble() < mFlickerData.mChanceToDecrease)
                    {
                        newFlickerFrame = -1;
                    }
                    else
                    {
                        newFlickerFrame = 0;
                    }
                }

                // Each passed roll at 15% doubles the step while the stepped level is still
                // strictly between 0 and the maximum; e.g. level 3 with step 1 can grow to steps
                // 2, 4 and 8, giving 11, which the clamp below brings back to 8.
                while (newFlickerFrame != 0 &&
                    mFlickerFrame + newFlickerFrame > 0 &&
                    mFlickerFrame + newFlickerFrame < mFlickerData.mMaxFlickerFrame &&
                    mRandom.NextDouble() < mFlickerData.mChanceForAdditionalIncrease)
                {
                    newFlickerFrame += newFlickerFrame;
                }

                mFlickerFrame += newFlickerFrame;
                // Needed because the last doubling can overshoot either end.
                mFlickerFrame = MathHelper.Clamp(mFlickerFrame, 0, mFlickerData.mMaxFlickerFrame);

                float maxFlickerDuration = mFlickerData.mMaxFlickerLength;
                float flickerPercent = (float)mFlickerFrame / (float)mFlickerData.mMaxFlickerFrame;
                // Higher levels last longer: with the defaults, level 4 of 8 gives 10 × 1.5 = 15
                // as the upper bound of the burst length.
                maxFlickerDuration *= MathHelper.Lerp(1.0f, 2.0f, flickerPercent);

                if (mFlickerFrame > 0)
                {
                    // Added rather than assigned, so the negative overshoot is taken off the new
                    // duration.
                    mFlickerDuration += mRandom.Next(mFlickerData.mMinFlickerLength, (int)maxFlickerDuration);
                }
                else
                {
                    mFlickerDuration += mRandom.Next(mFlickerData.mMinRestLength, mFlickerData.mMaxMaxRestLength);
                }
            }
        }

        internal void BeginDraw(int identifier, Effect effect)
        {
            // Parity of the whole scaled frame count plus the caller's identifier, so drawing
            // alternates between the level's key frame and key frame 0 on each frame unit, and odd
            // and even identifiers run in opposite phase.
            int shift = ((int)mTotalFrames + identifier) & 1;
            int actualFlickerFrame = mFlickerFrame * shift;
            THGraphics.SetEffectParameter(effect, "FlickerAmount", 1.0f);
            THGraphics.SetEffectParameter(effect, "FlickerFlip", mFlickerFlip);
            THGraphics.SetEffectParameter(effect, "FlickerMask", mFlickerSprite.GetTexture());
            // The key frame comes from the animation the constructor started on the sprite.
            THFrameData frame = mFlickerSprite.GetCurrentAnimation().GetKeyFrame(actualFlickerFrame);
            THGraphics.SetEffectParameter(effect, "FlickerFrameBounds", new Vector4(frame.mU, frame.mV, frame.mUVWidth, frame.mUVHeight));
            THGraphics.SetEffectParameter(effect, "FlickerTextureSize", new Vector2(mFlickerSprite.GetTexture().Width, mFlickerSprite.GetTexture().Height));
        }
    }
}
