/*
 * Spawner definition read from XML, where mName and mPPS are attributes and the other public
 * fields are elements. Any field missing from the XML keeps the initializer shown here. Angles and
 * rotation spreads are in degrees and are converted by the spawner. Age and speed variations are
 * fractions. mPPS of 60 yields one particle per frame at emission scale 1. Every definition
 * without its own mSeed uses the same seed, so those spawners produce identical random sequences.
 * mMaxCount becomes the buffer capacity, but only when the buffer is first created.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THParticleSpawnerData
    {
        [XmlAttribute("mName")]
        public string mName;
        public int mInitialCount;
        public THSpawnShape mSpawnShape;
        public string mSpriteSheet;
        public string mColorScheme;
        public string mAnimation;
        public bool mHoldFirstFrame;
        public THRenderType mRenderType;
        public string mTechnique;
        public float mSpeedVariation;
        public float mDrag;
        public float mRotationRate;
        public float mRotationRateVariation;
        public float mInitialRotationVariation;
        public float mVelocityAngleVariation;
        public bool mVelocityAligned;
        public float mScaleInAge;
        public float mFadeEnd;
        public float mFadeInAge;
        public float mAgeVariation;
        [XmlAttribute("mPPS")]
        public float mPPS = 60.0f;
        public Rectangle mBounds = Rectangle.Empty;
        public float mFrameDelay = -1.0f;
        public THRenderLayer mRenderLayer = THRenderLayer.FG;
        public Vector2 mStartOffset = Vector2.Zero;
        public Vector2 mVelocity = Vector2.Zero;
        public Vector2 mAcceleration = new Vector2(0.0f, 0.0f);
        public float mInitialRotationIncrement = 1.0f;
        public bool mInitialVelocityAligned = true;
        public float mVelocityInheritPercent = 1.0f;
        public Vector2 mScaleStart = new Vector2(1.0f, 1.0f);
        public Vector2 mScaleMid = new Vector2(1.0f, 1.0f);
        public Vector2 mScaleEnd = new Vector2(1.0f, 1.0f);
        public float mScaleOutAge = 0.5f;
        public Vector4 mColor = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
        public float mIntensity = 1.0f;
        public float mFadeStart = 1.0f;
        public float mFadeOutAge = 0.5f;
        public float mMaxAge = 10.0f;
        public bool mUniqueIDs = true;
        public int mSeed = 1934232355;
        public int mMaxCount = 1000;

        public THParticleSpawnerData()
        {
        }
    }
}
