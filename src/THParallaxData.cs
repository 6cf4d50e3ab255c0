/*
 * Every setting of one parallax layer, held as public fields. Layer classes keep a reference to
 * this object and read it during Update and Draw, and the breach layer also writes a default
 * breach block into it.
 */
using Microsoft.Xna.Framework;
using System.Xml.Schema;

namespace WelveRex
{
    public class THParallaxData
    {
        public THParallaxType mType;
        public THRenderType mRenderType = THRenderType.Alpha;
        public THRenderLayer mRenderLayer = THRenderLayer.BackParallax;
        public string mTechnique = "DefaultTechnique";
        public string mTextureName;
        public THParallaxAnchor mAnchor;
        public bool mColorCycle = false;
        public Color mCycleColor0;
        public Color mCycleColor1;
        public Color mCycleColor2;
        /// <summary>
        /// The bitmap layer pulses only when this is greater than 0.
        /// </summary>
        public float mBeatsPerPulse = 0;
        /// <summary>
        /// mOffset is added to the layer position, while mScreenOffset only seeds the screen
        /// position, which is added after the draw coordinates are truncated.
        /// </summary>
        public Vector2 mOffset = Vector2.Zero;
        public Vector2 mScreenOffset = Vector2.Zero;
        public Vector2 mVelocity = Vector2.Zero;
        public Vector2 mScreenVelocity = Vector2.Zero;
        public Vector2 mParallax = new Vector2(1.0f, 1.0f);
        public Color mColorMultiply = Color.White;
        public Color mColorOffset = new Color(0, 0, 0, 0);
        public Color mFogColor = new Color(0, 0, 0, 0);
        public float mTubeStretchAmount = 0.125f;
        public float mCycleRate = 1.0f;

        /// <summary>
        /// Type-specific blocks start null; the bitmap layer skips the gradient when it is null,
        /// and the fractal layer skips its parameters.
        /// </summary>
        public THBreachParallaxData mBreachData = null;
        public THFractalParallaxData mFractalData = null;
        public THGradientParallaxData mGradientData = null;
        public THParticleParallaxData mParticleData = null;
        public THSpriteParallaxData mSpriteData = null;

        public bool mWrap = true;
        /// <summary>
        /// Only consulted when mWrap is true.
        /// </summary>
        public bool mWrapX = false;
        /// <summary>
        /// When true, Update clamps the layer position to the Min and Max values, per axis.
        /// </summary>
        public bool mEnableBounds = false;
        public float mMinX;
        public float mMaxX;
        public float mMinY;
        public float mMaxY;
    }
}
