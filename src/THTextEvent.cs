/*
 * Shows a block of timed, teletyped text with its own fade in and out. THTextEventData holds the
 * XML-loaded text, timing, width, colour and teletype settings. THTextEvent turns it into a
 * THTextBlock at construction, and on each Update it works out the block's alpha from the current
 * time relative to mT.
 */
namespace WelveRex
{
    using System;
    using System.Xml.Serialization;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public class THTextEventData
    {
        [XmlAttribute("mT")]
        public float mT;

        [XmlAttribute("mName")]
        public string mName;

        [XmlAttribute("mX")]
        public float mX;

        [XmlAttribute("mY")]
        public float mY;

        [XmlAttribute("mDuration")]
        public float mDuration;

        [XmlAttribute("mFadeInDuration")]
        public float mFadeInDuration;

        [XmlAttribute("mFadeOutDuration")]
        public float mFadeOutDuration;

        [XmlAttribute("mWidth")]
        public int mWidth = 256;

        [XmlAttribute("mFramesPerCharacter")]
        public float mFramesPerCharacter = 2f;

        [XmlAttribute("mPlayTeletypeSound")]
        public bool mPlayTeletypeSound;

        [XmlAttribute("mCharsPerSoundBlip")]
        public int mCharsPerSoundBlip = 2;

        [XmlText]
        public string mText;

        /// <summary>
        /// Text colour channels, 0 to 255 each, combined into a Color in the THTextEvent
        /// constructor; the default is white.
        /// </summary>
        [XmlAttribute("mR")]
        public int mR = 255;

        [XmlAttribute("mG")]
        public int mG = 255;

        [XmlAttribute("mB")]
        public int mB = 255;
    }

    public class THTextEvent
    {
        private THTextEventData mEventData;

        private THTextBlock mTextBlock;

        private bool mVisible = true;

        public THTextEvent(THTextEventData eventData)
        {
            this.mEventData = eventData;

            this.mTextBlock = new THTextBlock(DalviLin.mGame.GetMediumFont(), eventData.mText, new Vector2(eventData.mX, eventData.mY), eventData.mWidth, true, 2f);
            this.mTextBlock.SetFramesPerCharacter(eventData.mFramesPerCharacter);
            this.mTextBlock.SetCharsPerSoundBlip(eventData.mCharsPerSoundBlip);
            this.mTextBlock.SetPlayTeletypeSound(eventData.mPlayTeletypeSound);
            Color color = new Color(eventData.mR, eventData.mG, eventData.mB);
            this.mTextBlock.SetColor(color);
            // The teletype is started here, but the block only receives Update calls once
            // currentTime reaches mT, so typing advances only from then on.
            this.mTextBlock.StartTeletype();
        }

        internal void SetVisible(bool onoff)
        {
            mVisible = onoff;
        }

        /// <summary>
        /// Returns true only while the event is running, from mT up to mT + mDuration; before mT
        /// and afterwards it returns false.
        /// </summary>
        public bool Update(float currentTime, float elapsedFrames)
        {
            if (currentTime >= this.mEventData.mT)
            {
                float myTime = currentTime - this.mEventData.mT;

                // Alpha is the smaller of the fade-in and fade-out ramps, each clamped to 0..1,
                // and a zero fade duration disables its ramp. For example, with mT 100, duration
                // 120, fade-in 20 and fade-out 30, alpha at time 110 is 0.5 from the fade-in, and
                // at time 205 it is 15/30 = 0.5 from the fade-out.
                float fadeInAmount = 1f;
                if (this.mEventData.mFadeInDuration > 0f)
                {
                    fadeInAmount = (myTime / this.mEventData.mFadeInDuration);
                    fadeInAmount = MathHelper.Clamp(fadeInAmount, 0f, 1f);
                }

                float fadeOutAmount = 1f;
                if (this.mEventData.mFadeOutDuration > 0f)
                {
                    fadeOutAmount = ((this.mEventData.mDuration - myTime) / this.mEventData.mFadeOutDuration);
                    fadeOutAmount = MathHelper.Clamp(fadeOutAmount, 0f, 1f);
                }

                float amount = Math.Min(fadeInAmount, fadeOutAmount);
                this.mTextBlock.SetAlpha(amount);

                this.mTextBlock.Update(elapsedFrames);

                if (myTime >= this.mEventData.mDuration)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            // Only mVisible is checked, not the time window, so the block draws whenever it is
            // visible, even outside mT to mT + mDuration.
            if (mVisible)
            {
                this.mTextBlock.Draw(spriteBatch);
            }
        }
    }
}
