/*
 * Describes and plays the keyframed timeline of a cutscene sprite. THCutsceneSpriteData, loaded
 * through XmlSerializer, holds the sheet, position, beat settings, render type and an ordered list
 * of THSpriteEventData keyframes. THCutsceneSprite pairs that data with a loaded sprite and, on
 * each Update, applies the next keyframe once its time has come.
 */
namespace WelveRex
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;

    public class THSpriteEventData
    {
        [XmlAttribute("mT")]
        public float mT;

        [XmlAttribute("mAnimation")]
        public string mAnimation;

        [XmlAttribute("mReverse")]
        public bool mReverse;

        [XmlAttribute("mEnd")]
        public bool mEnd;

        /// <summary>
        /// Values of 0 or below, including the default -1, leave the sprite's current scale
        /// unchanged.
        /// </summary>
        [XmlAttribute("mScale")]
        public float mScale = -1f;

        public Color mTint = Color.White;
    }

    public class THCutsceneSpriteData
    {
        [XmlAttribute("mSpriteSheet")]
        public string mSpriteSheet;

        [XmlAttribute("mX")]
        public float mX;

        [XmlAttribute("mY")]
        public float mY;

        [XmlAttribute("mLockToBeat")]
        public bool mLockToBeat = false;

        [XmlAttribute("mBeatOffset")]
        public float mBeatOffset = 0f;

        [XmlElement("THSpriteEvent")]
        public List<THSpriteEventData> mSpriteEvents;

        [XmlAttribute("mTimeStretch")]
        public float mTimeStretch = 1f;

        /// <summary>
        /// START makes the dialogue event draw this sprite with additive blending; any other value
        /// uses the normal UI blend.
        /// </summary>
        [XmlAttribute("mRenderType")]
        public THRenderType mRenderType = THRenderType.Alpha;
    }

    internal class THCutsceneSprite
    {
        public THCutsceneSpriteData mCutsceneSpriteData;
        public THBaseSprite mSprite;
        /// <summary>
        /// Next keyframe to apply; it only moves forward, by at most one keyframe per Update.
        /// </summary>
        public int mSpriteEventIndex;
        /// <summary>
        /// Stays false until the first keyframe fires, so the sprite is neither updated nor drawn
        /// before then.
        /// </summary>
        public bool mPlaying;

        private bool mVisible = true;

        public THCutsceneSprite(THCutsceneSpriteData data, THBaseSprite sprite)
        {
            this.mCutsceneSpriteData = data;
            this.mSprite = sprite;
        }

        internal void SetVisible(bool onoff)
        {
            mVisible = onoff;
        }

        /// <summary>
        /// Returns false once an mEnd keyframe is reached, which tells the owner to remove the
        /// sprite; that keyframe's other fields are ignored and the index does not advance.
        /// Keyframes are consumed in list order, so one with a later mT holds back the ones after
        /// it.
        /// </summary>
        public bool Update(float currentTime, float elapsedFrames)
        {
            if (this.mCutsceneSpriteData.mSpriteEvents != null && this.mSpriteEventIndex < this.mCutsceneSpriteData.mSpriteEvents.Count)
            {
                THSpriteEventData spriteEvent = this.mCutsceneSpriteData.mSpriteEvents[this.mSpriteEventIndex];
                if (currentTime >= spriteEvent.mT)
                {
                    if (spriteEvent.mEnd)
                    {
                        this.mPlaying = false;
                        return false;
                    }

                    this.mPlaying = true;
                    this.mSpriteEventIndex++;

                    if (!string.IsNullOrEmpty(spriteEvent.mAnimation))
                    {
                        this.mSprite.PlayAnimation(spriteEvent.mAnimation, true);
                    }

                    this.mSprite.SetReverse(spriteEvent.mReverse);

                    if (spriteEvent.mScale > 0f)
                    {
                        this.mSprite.SetScale(new Vector2(spriteEvent.mScale, spriteEvent.mScale));
                    }

                    this.mSprite.SetTint(spriteEvent.mTint);
                }
            }

            if (this.mPlaying)
            {
                this.mSprite.Update(elapsedFrames);
            }

            return true;
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            if (mVisible && this.mPlaying)
            {
                this.mSprite.Draw(spriteBatch);
            }
        }
    }
}
