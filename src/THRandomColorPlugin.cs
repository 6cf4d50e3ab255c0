using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    /// <summary>
    /// Tuning for the colour glitch. Durations are in frames; the upper bounds are exclusive in
    /// Next, so 2 and 25 give 2 to 24.
    /// </summary>
    public class THRandomColorPluginData
    {
        public string mColorTexture;
        public bool mAnimateRandomColor = true;
        public int mMinRestDuration = 4;
        public int mMaxRestDuration = 60;
        public int mMinRandomColorDuration = 2;
        public int mMaxRandomColorDuration = 25;
        public float mChanceToRest = 0.25f;
        public Color mShadowTint = Color.White;
        public Color mHighlightTint = Color.White;
        public float mShadowHighlightTintAmount = 1;
        public float mBaseScrambleLuminanceChance = 1;
        public float mBaseRandomizeColorUVChance = 0.5f;
        public int mBaseRandomizeColorUVRange = 12;
        public float mDeltaRandomizeColorUVChance = 0.25f;
        public int mDeltaRandomizeColorUVRange = 12;
    }

    /// <summary>
    /// Scrambles tile colours through a colour texture. The base offset is seeded by room, and a
    /// delta offset, reset at rest, is added on top over time.
    /// </summary>
    class THRandomColorPlugin
    {
        public THRandomColorPluginData mRandomizeData;

        Texture2D mColorTexture;
        /// <summary>
        ///  Controls how long the Effect "lasts" until it
        ///  readjusts its random state.
        /// </summary>
        public float mRandomizeDuration;
        public float mTotalFrames;

        Vector2 mBaseColorUVOffset = Vector2.Zero;
        Vector2 mDeltaColorUVOffset = Vector2.Zero;
        float mBaseScrambleLuminance;
        float mShadowHighlightTintAmount;
        bool mIsAtRest;

        public THRandomColorPlugin(THRandomColorPluginData randomizeData, ContentManager content)
        {
            mRandomizeData = randomizeData;
            mColorTexture = content.Load<Texture2D>("Art/Textures/Glitches/" + mRandomizeData.mColorTexture);
            InitializeBaseValues();
        }
		
		/// <summary>
        /// All of these values are ONLY initialized to a value at the START of the Plugin's lifetime, 
        /// OR at the start of the Animation Lifetime.
        /// No matter what, this will set up the "BASE" which is what governs most of the
        /// plugin's behavior, and is largely unchanging over time. Delta controls
        /// the AMOUNT by which this randomization changes over time.       
        /// </summary>
        internal void InitializeBaseValues()
        {
            // Initializes the "Static" randomized values of the plugin, every time it 
            // is animating. This is a good time to randomize these values as they 
            // are intentionally meant to be static.
            Rectangle bounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
            // Seed from room pixel bounds, so the same room always gets the same base values.
            // Example: X 320, Y 180, Width 640 gives 180*640+320 = 115520.
            THFastRandom random = new THFastRandom(bounds.Y * bounds.Width + bounds.X);
            mShadowHighlightTintAmount = mRandomizeData.mShadowHighlightTintAmount;
            // The default chance of 1 always turns luminance scrambling on; it is never switched
            // back off here.
            if ((float)random.NextDouble() < mRandomizeData.mBaseScrambleLuminanceChance)
            {
                mBaseScrambleLuminance = 1;
            }
            if ((float)random.NextDouble() < mRandomizeData.mBaseRandomizeColorUVChance)
            {
                // Uses += so each call adds to the previous base offset rather than replacing it.
                // The range is -12 to 11 with the default 12.
                mBaseColorUVOffset.X += (float)random.Next(-mRandomizeData.mBaseRandomizeColorUVRange, mRandomizeData.mBaseRandomizeColorUVRange);
                mBaseColorUVOffset.Y += (float)random.Next(-mRandomizeData.mBaseRandomizeColorUVRange, mRandomizeData.mBaseRandomizeColorUVRange); 
            }

            if(mRandomizeData.mAnimateRandomColor)
            {
                mRandomizeDuration = DalviLin.mGame.GetDateTimeRandom().Next(mRandomizeData.mMinRandomColorDuration, mRandomizeData.mMaxRandomColorDuration);
            }
        }

        /// <summary>
        /// Flicker reduction runs time at a fifth of normal speed, so every duration lasts five
        /// times as long.
        /// </summary>
        internal void Update(float elapsedFrames)
        {
            if (DalviLin.mGame.GetSettingsData().mFlickerReduction)
            {
                elapsedFrames *= 0.2f;
            }
            THFastRandom random = DalviLin.mGame.GetDateTimeRandom();

            if (!mRandomizeData.mAnimateRandomColor)
            {
                return;
            }

            mTotalFrames += elapsedFrames;
            mRandomizeDuration -= elapsedFrames;
            // The leftover negative time is kept by adding the new duration, so chunk timing does
            // not drift.
            if (mRandomizeDuration < 0)
            {
                if (mIsAtRest)
                {
                    mIsAtRest = false;
                    mRandomizeDuration += (float)DalviLin.mGame.GetDateTimeRandom().Next(mRandomizeData.mMinRandomColorDuration, mRandomizeData.mMaxRandomColorDuration);
                }
                else if ((float)DalviLin.mGame.GetDateTimeRandom().NextDouble() <= mRandomizeData.mChanceToRest)
                {
                    mIsAtRest = true;
                    mDeltaColorUVOffset = Vector2.Zero;
                    mRandomizeDuration += (float)DalviLin.mGame.GetDateTimeRandom().Next(mRandomizeData.mMinRestDuration, mRandomizeData.mMaxRestDuration);
                }

                // Now, randomize the delta values.
                // The base value lasts as long as this plugin is animating.
                // The delta value lasts as long as a "chunk", controlled by mRandomizeDuration.                    
                if (!mIsAtRest)
                {
                    // The chance scales with this frame's elapsed frames, and under flicker
                    // reduction becomes five times smaller. The delta only runs once per chunk,
                    // when the duration expires.
                    if ((float)random.NextDouble() < mRandomizeData.mDeltaRandomizeColorUVChance * elapsedFrames)
                    {
                        // The delta adds up over chunks and only goes back to zero when a rest
                        // starts.
                        mDeltaColorUVOffset.X += (float)random.Next(-mRandomizeData.mDeltaRandomizeColorUVRange, mRandomizeData.mDeltaRandomizeColorUVRange);
                        mDeltaColorUVOffset.Y += (float)random.Next(-mRandomizeData.mDeltaRandomizeColorUVRange, mRandomizeData.mDeltaRandomizeColorUVRange);
                    }
                }
            }
        }

        internal void BeginDraw(Effect effect)
        {
            THGraphics.SetEffectParameter(effect, "ColorTexture", mColorTexture);
            THGraphics.SetEffectParameter(effect, "ColorizeAmount", 1f);
            THGraphics.SetEffectParameter(effect, "ColorTextureSize", new Vector2(mColorTexture.Width, mColorTexture.Height));

            THGraphics.SetEffectParameter(effect, "ShadowTint", mRandomizeData.mShadowTint.ToVector4());
            THGraphics.SetEffectParameter(effect, "HighlightTint", mRandomizeData.mHighlightTint.ToVector4());
            THGraphics.SetEffectParameter(effect, "ShadowHighlightTintAmount", mShadowHighlightTintAmount);
  
            THGraphics.SetEffectParameter(effect, "ScrambleLuminance", mBaseScrambleLuminance);
            // The shader sees the base and delta offsets summed.
            THGraphics.SetEffectParameter(effect, "ColorUVOffset", mBaseColorUVOffset + mDeltaColorUVOffset);

        }

    }
}
