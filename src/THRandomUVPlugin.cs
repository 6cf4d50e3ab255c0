/*
 * Drives a glitch shader's tile-UV corruption parameters from a per-room base plus delta values
 * that change over time. The data class supplies the tuning. The constructor derives the base
 * values once, seeding from the current room's pixel bounds, and Update counts down frames and
 * alternates between rest and active chunks, rerolling deltas only while active. BeginDraw sends
 * the base and delta sums to the effect, so anything Update changes shows on the next draw. A rest
 * sets every delta back to zero and the selection window back to its base.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    public class THRandomUVPluginData {
        public bool mAnimateRandomUV = true;
        public Vector2 mGlobalTileOffset = Vector2.Zero;
        public int mBaseMinTileOffset;
        public int mBaseMaxTileOffset;
        public int mDeltaMinTileOffset;
        public int mDeltaMaxTileOffset;
        public int mMinRestDuration = 60;
        public int mMaxRestDuration = 60;
        public int mMinRandomUVDuration = 1;
        public int mMaxRandomUVDuration = 1;
        public float mChanceToRest = 1.0f;
        public float mBaseRandomizeGlobalOffsetChance;
        public int mBaseRandomizeGlobalOffsetRange;
        public float mBasePerTileRandomizeChance;
        public float mBaseChanceToRandomizeDirectionOfOffset;
        public float mDeltaRandomizeGlobalOffsetChance;
        public int mDeltaRandomizeGlobalOffsetRange;
        public float mDeltaPerTileRandomizeChance;
        public float mDeltaChanceToRandomizeOffsetAmount;
        public float mDeltaChanceToRandomizeDirectionOfOffset;
        public float mDeltaChanceToRandomizeSelectionRange;
    }

    class THRandomUVPlugin
    {
        public THRandomUVPluginData mRandomizeData;

        /// <summary>
        ///  Controls how long the Effect "lasts" until it
        ///  readjusts its random state.
        /// </summary>
        public float mRandomizeDuration;
        public float mTotalFrames;
        /// <summary>
        /// Base selection window, fixed after construction, which a rest copies back into the live
        /// window.
        /// </summary>
        public float mBaseStaticTextureRangeMin;
        public float mBaseStaticTextureRangeMax;
        public Vector2 mBaseGlobalOffset = Vector2.Zero;
        public Vector2 mDeltaGlobalOffset = Vector2.Zero;
		
		/// <summary>
        /// Determines how far the UV scrolling can move over 
        /// the course of the Randomizal's lifetime.
        /// </summary>
         public float mStaticTextureRangeMin, mStaticTextureRangeMax;
        /// <summary>
        /// Tile offset multipliers, whose sum BeginDraw sends as MaxTileOffset; a rest zeroes the
        /// delta one.
        /// </summary>
        int mBaseTileOffsetMultiplier;
        int mDeltaTileOffsetMultiplier;
        float mBaseTileModSlider, mDeltaTileModSlider;
        /// <summary>
        /// Because the plugin starts at rest, the first expired countdown flips straight to an
        /// active chunk instead of rolling the rest chance.
        /// </summary>
        bool mIsAtRest = true;


        public THRandomUVPlugin(THRandomUVPluginData randomizeData) {
            mRandomizeData = randomizeData;
            // Initializes the "Static" randomized values of the plugin. These values
            // are intentionally meant to be static.
            Rectangle bounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
            // The same room bounds give the same seed and so the same base offset, multiplier and
            // slider: bounds X 16, Y 2 and Width 320 seed 2*320+16 = 656.
            THFastRandom random = new THFastRandom(bounds.Y * bounds.Width + bounds.X);
            mBaseGlobalOffset = randomizeData.mGlobalTileOffset;
            if ((float)random.NextDouble() < mRandomizeData.mBaseRandomizeGlobalOffsetChance)
            {
                mBaseGlobalOffset.X += (float)random.Next(-mRandomizeData.mBaseRandomizeGlobalOffsetRange,
                    mRandomizeData.mBaseRandomizeGlobalOffsetRange);
                mBaseGlobalOffset.Y += (float)random.Next(-mRandomizeData.mBaseRandomizeGlobalOffsetRange,
                    mRandomizeData.mBaseRandomizeGlobalOffsetRange);
            }
            float StaticTileRandomizePercentage = randomizeData.mBasePerTileRandomizeChance;
            float inverseRandomizePercentage = 1.0f - StaticTileRandomizePercentage;
            // makes sure jump range is not more than 0 nor more than the difference between the percentage and one. 
            float startRandomizeRange = ((float)DalviLin.mGame.GetDateTimeRandom().NextDouble() * inverseRandomizePercentage);
            mBaseStaticTextureRangeMin = startRandomizeRange;
            mBaseStaticTextureRangeMax = startRandomizeRange + StaticTileRandomizePercentage;
            mStaticTextureRangeMin = mBaseStaticTextureRangeMin;
            mStaticTextureRangeMax = mBaseStaticTextureRangeMax;
            // Only the first countdown depends on animation; with animation off the duration stays
            // 0 and Update returns before reading it.
            if (mRandomizeData.mAnimateRandomUV)
            {
                mRandomizeDuration = DalviLin.mGame.GetDateTimeRandom().Next(mRandomizeData.mMinRandomUVDuration,
                    mRandomizeData.mMaxRandomUVDuration);
            }
            // The maximum gets one added, as the delta draw in Update also does. When the roll
            // below fails, the base slider keeps its default of 0.
            mBaseTileOffsetMultiplier = random.Next(mRandomizeData.mBaseMinTileOffset, mRandomizeData.mBaseMaxTileOffset + 1);
            if ((float)random.NextDouble() < mRandomizeData.mDeltaChanceToRandomizeDirectionOfOffset)
            {
                mBaseTileModSlider = (float)random.NextDouble();
            }
        }

        internal void Update(float elapsedFrames)
        {
			// Flicker Reduction should slow down all of these effects, artificially.
            if (DalviLin.mGame.GetSettingsData().mFlickerReduction)
            {
                // One frame counts as 0.2 here, so chunks and rests last five times as long and
                // each per-frame chance below is scaled down the same way.
                elapsedFrames *= 0.2f;
            }

            // Returning here freezes the deltas at their last values, and BeginDraw still sends
            // the base values.
            if (!mRandomizeData.mAnimateRandomUV)
            {
                return;
            }

            mTotalFrames += elapsedFrames;
            mRandomizeDuration -= elapsedFrames;
            if (mRandomizeDuration < 0)
            {
                THFastRandom random = DalviLin.mGame.GetDateTimeRandom();

                // A rest always ends when its countdown expires. An active chunk turns into a rest
                // only when the roll passes; otherwise the countdown stays negative, so the next
                // Update comes back here and rolls again. Adding to the negative remainder carries
                // the overshoot: -0.5 plus a draw of 60 leaves 59.5.
                if (mIsAtRest)
                {
                    mIsAtRest = false;
                    mRandomizeDuration += random.Next(mRandomizeData.mMinRandomUVDuration,
                        mRandomizeData.mMaxRandomUVDuration);
                }
                else if ((float)random.NextDouble() <= mRandomizeData.mChanceToRest)
                {
                    mIsAtRest = true;
                    mRandomizeDuration += random.Next(mRandomizeData.mMinRestDuration,
                        mRandomizeData.mMaxRestDuration);
                    mDeltaTileModSlider = 0;
                    mDeltaTileOffsetMultiplier = 0;
                    mStaticTextureRangeMin = mBaseStaticTextureRangeMin;
                    mStaticTextureRangeMax = mBaseStaticTextureRangeMax;
                    mDeltaGlobalOffset = Vector2.Zero;
                }

                // Now, randomize the delta values.
                // The base value lasts as long as this plugin is animating.
                // The delta value lasts as long as a "chunk", controlled by mRandomizeDuration.                    
                if (!mIsAtRest)
                {
                    // Each delta roll is scaled by the elapsed frames: a chance of 0.25 over one
                    // frame becomes 0.05 with flicker reduction. Delta offsets are assigned
                    // outright, so they replace each other instead of building up.
                    if ((float)random.NextDouble() < mRandomizeData.mDeltaRandomizeGlobalOffsetChance * elapsedFrames)
                    {
                        mDeltaGlobalOffset.X = (float)random.Next(
                            -mRandomizeData.mDeltaRandomizeGlobalOffsetRange, mRandomizeData.mDeltaRandomizeGlobalOffsetRange);
                        mDeltaGlobalOffset.Y = (float)random.Next(
                            -mRandomizeData.mDeltaRandomizeGlobalOffsetRange, mRandomizeData.mDeltaRandomizeGlobalOffsetRange);
                    }

                    if ((float)random.NextDouble() < mRandomizeData.mDeltaChanceToRandomizeOffsetAmount * elapsedFrames)
                    {
                        mDeltaTileOffsetMultiplier = random.Next(
                            mRandomizeData.mDeltaMinTileOffset, mRandomizeData.mDeltaMaxTileOffset + 1);
                    }

                    if ((float)random.NextDouble() < mRandomizeData.mDeltaChanceToRandomizeDirectionOfOffset * elapsedFrames)
                    {
                        mDeltaTileModSlider = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble();
                    }

                    if ((float)random.NextDouble() < mRandomizeData.mDeltaChanceToRandomizeSelectionRange * elapsedFrames)
                    {
                        // Picks a NEW present randomization choice. This means that
                        // most of the time, it won't even look different from the base randomization choice
                        // because it's randomly around that spot, and we cannot go past it without also
                        // scrambling the base values.
                        float middlePercentage = (float)random.NextDouble();
                        // Maps the roll onto -1..1 and scales it by the per-tile delta chance,
                        // then moves both window ends outward by that amount, or inward when it is
                        // negative. Example: base window 0.2..0.5 and a roll of 0.25 give -0.5,
                        // times 0.4 is -0.2, so min becomes 0.4 and max 0.3, and the check below
                        // then sets min to 0.3.
                        middlePercentage -= 0.5f;
                        middlePercentage *= 2;
                        middlePercentage *= mRandomizeData.mDeltaPerTileRandomizeChance;
                        mStaticTextureRangeMin = mBaseStaticTextureRangeMin - middlePercentage;
                        mStaticTextureRangeMax = mBaseStaticTextureRangeMax + middlePercentage;
                        if (mStaticTextureRangeMin > mStaticTextureRangeMax)
                        {
                            mStaticTextureRangeMin = mStaticTextureRangeMax;
                        }
                    }
                }                
            }

        }

        internal void BeginDraw(Effect effect)
        {
            // Randomize Stuff
            THGraphics.SetEffectParameter(effect, "CorruptionAmount", 1f);
            // Base and delta offsets are summed on every draw, so zeroing the delta leaves the
            // base offset in effect.
            THGraphics.SetEffectParameter(effect, "GlobalTileOffset", mBaseGlobalOffset + mDeltaGlobalOffset);

            // These start at the base window, which the constructor also copies here.
            THGraphics.SetEffectParameter(effect, "StaticTextureRangeMin", mStaticTextureRangeMin);
            // After the crossing check in Update, min is never above max.
            THGraphics.SetEffectParameter(effect, "StaticTextureRangeMax", mStaticTextureRangeMax);

            // The two integer multipliers are summed and then cast to float for the effect
            // parameter.
            THGraphics.SetEffectParameter(effect, "MaxTileOffset", (float)(mBaseTileOffsetMultiplier + mDeltaTileOffsetMultiplier));
            // During a rest the delta slider is 0, so the shader sees only the base slider.
            THGraphics.SetEffectParameter(effect, "TileModSlider", mBaseTileModSlider + mDeltaTileModSlider);
        }

    }
}
