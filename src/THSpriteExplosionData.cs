/*
 * An XML-serialised description of a sprite explosion, covering animation, tint, sound, fades,
 * scaling, render layer, cache duration and nested group entries, plus a sound effect set at
 * runtime through a setter. The copy constructor copies every setting, including that sound.
 * THGroupSpriteExplosion is the runtime form of one group entry, with a counter of how many have
 * exploded.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;
namespace WelveRex
{
    public class THSpriteExplosionData
    {
        [XmlAttribute("mName")]
        public string   mName;
        public string   mAnimationName;
        /// <summary>
        /// Initialisers act as defaults: XmlSerializer keeps them when an element is missing from
        /// the XML.
        /// </summary>
        public Vector4  mTint = new Vector4(1,1,1,1);
        public string   mSoundName;
        public int      mSoundCount=2;
        public float    mFadeInDuration;
        public float    mFadeOutDuration;
        public float    mTimeStretch=1;
        public bool     mReverse;
        public THSpriteExplosionType    mType;
        public int      mMaxCount=1;
        public Vector2  mStartScale = new Vector2(1,1);
        public Vector2  mEndScale = new Vector2(1,1);
        public float    mDistortionScale=1;
        public THRenderLayer mRenderLayer = THRenderLayer.FG;
        public THEffectCacheDuration mCacheDuration = THEffectCacheDuration.ROOM;

        /// <summary>
        /// Because the list has an XmlElement attribute, each THGroupSpriteExplosion element
        /// appears directly in the parent element, with no wrapper element.
        /// </summary>
        [XmlElement("THGroupSpriteExplosion")]
        public List<THGroupSpriteExplosionData> mGroupSpriteExplosions;

        /// <summary>
        /// Private fields are not serialised; this one is attached after loading through
        /// SetSoundEffect.
        /// </summary>
        private THSoundEffect mSoundEffect;


        internal void SetSoundEffect(THSoundEffect sound)
        {
            mSoundEffect=sound;
        }

        internal THSoundEffect GetSoundEffect()
        {
            return mSoundEffect;
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor.
        /// </summary>
        public THSpriteExplosionData()
        {
        }

        /// <summary>
        /// Copies field by field. The group list and sound effect references are shared with the
        /// source object, while vector and enum values are copied.
        /// </summary>
        public THSpriteExplosionData(THSpriteExplosionData other)
        {
            mName = other.mName;
            mAnimationName = other.mAnimationName;
            mTint = other.mTint;
            mSoundName = other.mSoundName;
            mSoundCount = other.mSoundCount;
            mFadeInDuration = other.mFadeInDuration;
            mFadeOutDuration = other.mFadeOutDuration;
            mStartScale = other.mStartScale;
            mEndScale = other.mEndScale;
            mDistortionScale = other.mDistortionScale;
            mRenderLayer = other.mRenderLayer;
            mTimeStretch = other.mTimeStretch;
            mSoundEffect = other.mSoundEffect;
            mReverse = other.mReverse;
            mMaxCount = other.mMaxCount;
            mCacheDuration = other.mCacheDuration;
            mType = other.mType;
            mGroupSpriteExplosions = other.mGroupSpriteExplosions;
        }

    }

    /// <summary>
    /// Runtime state for one group entry, built from its data.
    /// </summary>
    internal struct THGroupSpriteExplosion
    {
        internal string mName;
        internal int mNumExploded;
        internal float mStartTime;
        internal float mDuration;
        internal int mCount;
        internal float mRadius;

        internal THGroupSpriteExplosion(THGroupSpriteExplosionData data)
        {
            mName = data.mName;
            mCount = data.mCount;
            mStartTime = data.mStartTime;
            mDuration = data.mDuration;
            mRadius = data.mRadius;
            // The explosion counter starts at zero; a struct constructor must assign every field.
            mNumExploded = 0;
        }
    }
}
