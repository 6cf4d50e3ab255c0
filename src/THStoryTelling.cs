/*
 * Defines XML-serialized cutscene data: a page of text with its timing, a timed sound event, and a
 * dialogue event that carries window layout, fades, music, sprites, sounds and pages. Copy
 * constructors give a new object the main settings of an existing one. DefaultValue attributes and
 * ShouldSerialize methods keep default values out of the written XML.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace WelveRex
{
	public class THCutscenePage
	{
		public THCutscenePage()
		{
		}
		
		/// <summary>
		/// Copies the alignment and timing only; mTextKey is not copied. A null source leaves the
		/// field defaults in place.
		/// </summary>
		public THCutscenePage(THCutscenePage other)
		{
			if( other != null )
			{
				mAlign = other.mAlign;
				mFramesPerCharacter = other.mFramesPerCharacter;
				mCharsPerSoundBlip = other.mCharsPerSoundBlip;
				mDuration = other.mDuration;
			}
		}
		
		/// <summary>
		/// The element's text content is read into the page's text key.
		/// </summary>
		[XmlText]
		public string mTextKey;
		
		[XmlAttribute("mAlign")]
		public THTextAlignment mAlign;
		
		[XmlAttribute("mFramesPerCharacter")]
		public float mFramesPerCharacter = 1;
		
		[XmlAttribute("mCharsPerSoundBlip")]
		public int mCharsPerSoundBlip = 4;
		
		[XmlAttribute("mDuration")]
        public float mDuration;
	}
	
	public class THSoundEventData
	{
		/// <summary>
		/// Each value is read from the attribute of the same name. Volume keeps its initial value
		/// of full when the attribute is absent.
		/// </summary>
		[XmlAttribute("mT")]
		public float mT;
		
		[XmlAttribute("mName")]
		public string mName;
		
		[XmlAttribute("mPitch")]
		public float mPitch;
		
		[XmlAttribute("mVolume")]
		public float mVolume = 1.0f;
	}
	
	public class THCutsceneDialogueEventData : THCutsceneEventData
	{
		public THCutsceneDialogueEventData()
		{
		}
		
		/// <summary>
		/// After the base copy, this copies the listed settings, duplicating each string with
		/// string.Copy when it is not null. The tail sizes, camera translation and the sprite,
		/// sound and page lists are not copied and keep their initial values.
		/// </summary>
		public THCutsceneDialogueEventData(THCutsceneDialogueEventData other) : base(other)
		{
			if( other != null )
			{
				mStyle = other.mStyle;
				mX = other.mX;
				mY = other.mY;
				mWidth = other.mWidth;
				mHeight = other.mHeight;
				mSkipBreather = other.mSkipBreather;
				if( other.mParallaxSet != null )
				{
					mParallaxSet = string.Copy(other.mParallaxSet);
				}
				if( other.mMusicTrack != null )
				{
					mMusicTrack = string.Copy(other.mMusicTrack);
				}
				mLoopMusic = other.mLoopMusic;
				mDoTeletype = other.mDoTeletype;
				mPlayTeletypeSound = other.mPlayTeletypeSound;
				mDoFadeIn = other.mDoFadeIn;
				mDoFadeOut = other.mDoFadeOut;
				mAlphaIn = other.mAlphaIn;
				mAlphaOut = other.mAlphaOut;
				mFadeInColor = other.mFadeInColor;
				mFadeOutColor = other.mFadeOutColor;
				mFadeInDuration = other.mFadeInDuration;
				mFadeOutDuration = other.mFadeOutDuration;
				if( other.mSoundEffect != null )
				{
					mSoundEffect = string.Copy(other.mSoundEffect);
				}
				mShowWindow = other.mShowWindow;
				mHeroFacingDir = other.mHeroFacingDir;
				mScissorRect = other.mScissorRect;
			}
		}
		
		[XmlAttribute("mStyle")]
		public THCutsceneDialogueStyle mStyle;
		
		[XmlAttribute("mSkipBreather")]
		public bool mSkipBreather;
		
		public string mParallaxSet;
		
		public string mMusicTrack;
		
		/// <summary>
		/// XmlSerializer leaves out any member whose value equals its DefaultValue when writing.
		/// </summary>
		[System.ComponentModel.DefaultValue(false)]
		public bool mDoFadeIn;
		
		[System.ComponentModel.DefaultValue(false)]
		public bool mDoFadeOut;
		
		[System.ComponentModel.DefaultValue(false)]
		public bool mAlphaIn;
		
		[System.ComponentModel.DefaultValue(false)]
		public bool mAlphaOut;
		
		/// <summary>
		/// XmlSerializer calls ShouldSerialize plus the member name to decide whether to write that
		/// member, so each fade colour is written only when it is not black.
		/// </summary>
		public bool ShouldSerializemFadeInColor()
		{
			return mFadeInColor != Microsoft.Xna.Framework.Color.Black;
		}
		
		public bool ShouldSerializemFadeOutColor()
		{
			return mFadeOutColor != Microsoft.Xna.Framework.Color.Black;
		}
		
		[XmlAttribute("mX")]
        public float mX = 48.0f;
		
		[XmlAttribute("mY")]
        public float mY = 48.0f;
		
		[XmlAttribute("mWidth")]
        public float mWidth = 240 * THConstants.INV_PIXEL_AMOUNT;
		
		[XmlAttribute("mHeight")]
        public float mHeight = 80 * THConstants.INV_PIXEL_AMOUNT;
		
		/// <summary>
		/// The DefaultValue must match the initializer; otherwise a value equal to the DefaultValue
		/// would be left out on write and then read back as the initializer's value.
		/// </summary>
		[System.ComponentModel.DefaultValue(10*THConstants.INV_PIXEL_AMOUNT)]
		public float mTailLength = 10 * THConstants.INV_PIXEL_AMOUNT;
		
		[System.ComponentModel.DefaultValue(3*THConstants.INV_PIXEL_AMOUNT)]
		public float mTailRadius = 3 * THConstants.INV_PIXEL_AMOUNT;
		
		[System.ComponentModel.DefaultValue(true)]
		public bool mLoopMusic = true;
		
		[System.ComponentModel.DefaultValue(true)]
		public bool mDoTeletype = true;
		
		[System.ComponentModel.DefaultValue(true)]
		public bool mPlayTeletypeSound = true;
		
		public Microsoft.Xna.Framework.Color mFadeInColor = Microsoft.Xna.Framework.Color.Black;
		public Microsoft.Xna.Framework.Color mFadeOutColor = Microsoft.Xna.Framework.Color.Black;
		
		[System.ComponentModel.DefaultValue(THConstants.FPS / 2.0f)]
		public float mFadeInDuration = THConstants.FPS / 2.0f;

		[System.ComponentModel.DefaultValue(THConstants.FPS / 2.0f)]
		public float mFadeOutDuration = THConstants.FPS / 2.0f;
		
		public string mSoundEffect;
		
		[System.ComponentModel.DefaultValue(true)]
		public bool mShowWindow = true;
		
		[System.ComponentModel.DefaultValue(THFacingDirs.None)]
		public THFacingDirs mHeroFacingDir;
		
		public THVector2Channel mCameraTranslation;
		
		/// <summary>
		/// Repeated CutsceneSprite, THSoundEvent and THCutscenePage elements fill these lists
		/// directly, without wrapper elements.
		/// </summary>
		[XmlElement("CutsceneSprite")]
		public System.Collections.Generic.List<THCutsceneSpriteData> mSprites;
		
		[XmlElement("THSoundEvent")]
		public System.Collections.Generic.List<THSoundEventData> mSoundEvents;
		
		[XmlElement("THCutscenePage")]
		public System.Collections.Generic.List<THCutscenePage> mPages;
		
		/// <summary>
		/// The scissor rectangle is written only when it differs from
		/// THGraphics.DEFAULT_BOUNDS_VECTOR4.
		/// </summary>
		public Microsoft.Xna.Framework.Vector4 mScissorRect = THGraphics.DEFAULT_BOUNDS_VECTOR4;
		
		public bool ShouldSerializemScissorRect()
		{
			return mScissorRect != THGraphics.DEFAULT_BOUNDS_VECTOR4;
		}
	}
}
