/*
 * Holds XML-serialisable sprite sheet settings: packing limits, file names, colour schemes of
 * replacement colours, and per-sprite animation and attachment properties.
 * THSpriteSheetData.CopySettings copies the packing fields, replaces the colour schemes with deep
 * copies, then passes on to THSpriteData.CopySettings, which merges only animations already
 * present and creates attachment entries on demand.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace WelveRex
{
	public class THReplaceColorData
	{
		public THReplaceColorData()
		{
		}

		public THReplaceColorData(bool enable, Color color1, Color color2)
		{
			this.mEnable = enable;
			this.mOrigColor = color1;
			this.mReplaceColor = color2;
		}

		public bool mEnable;

		public Color mOrigColor = Color.White;

		public Color mReplaceColor = Color.White;
	}

	public class THColorSchemeData
	{
		public THColorSchemeData()
		{
		}

		/// <summary>
		/// A named scheme starts with eight default replacement entries, each disabled with both
		/// colours white.
		/// </summary>
		public THColorSchemeData(string name) : this()
		{
			this.mName = name;
			for (int i = 0; i < 8; i++)
			{
				this.mReplaceColors.Add(new THReplaceColorData());
			}
		}

		/// <summary>
		/// Deep-copies the replacement list so edits to the copy do not touch the source scheme.
		/// </summary>
		public THColorSchemeData(THColorSchemeData other)
		{
			this.mName = other.mName;
			this.mHue = other.mHue;
			this.mSaturation = other.mSaturation;
			this.mValue = other.mValue;
			this.mReplaceColors.Clear();
			foreach (THReplaceColorData threplaceColorData in other.mReplaceColors)
			{
				this.mReplaceColors.Add(new THReplaceColorData(threplaceColorData.mEnable, threplaceColorData.mOrigColor, threplaceColorData.mReplaceColor));
			}
		}

		public float mHue;

		[XmlAttribute("mName")]
		public string mName = "Default";

		public float mSaturation;

		public float mValue;

		public const int NUM_REPLACE_COLORS = 8;

		[XmlElement("THReplaceColorData")]
		public List<THReplaceColorData> mReplaceColors = new List<THReplaceColorData>(8);
	}

	public class THAttachmentProperties
	{
		public THAttachmentProperties(string name)
		{
			this.mName = name;
		}

		public THAttachmentProperties()
		{
		}

		internal void CopySettings(THAttachmentProperties other)
		{
			this.mName = other.mName;
			this.mColor = other.mColor;
		}

		[XmlAttribute("mName")]
		public string mName;

		public Color mColor = Color.Magenta;
	}

	public class THSpriteData
	{
		public THSpriteData()
		{
			this.mAnimations = new List<THSpriteAnimationData>();
			this.mAttachmentProperties = new List<THAttachmentProperties>();
		}

		/// <summary>
		/// Animations are matched by CSV name; source animations with no match here are skipped
		/// rather than added.
		/// </summary>
		internal void CopySettings(THSpriteData other)
		{
			this.mTextureName = other.mTextureName;
			foreach (THSpriteAnimationData thspriteAnimationData in other.mAnimations)
			{
				THSpriteAnimationData thspriteAnimationData2 = this.FindAnimationByCSVName(thspriteAnimationData.mCSVName);
				if (thspriteAnimationData2 != null)
				{
					thspriteAnimationData2.CopySettings(thspriteAnimationData);
				}
			}
			foreach (THAttachmentProperties thattachmentProperties in other.mAttachmentProperties)
			{
				// Attachment properties missing here are created by GetAttachmentProperties before
				// the settings are copied.
				this.GetAttachmentProperties(thattachmentProperties.mName).CopySettings(thattachmentProperties);
			}
		}

		public THSpriteAnimationData FindAnimationByCSVName(string name)
		{
			foreach (THSpriteAnimationData thspriteAnimationData in this.mAnimations)
			{
				// Matching ignores case, e.g. "Walk" and "WALK" select the same animation.
				if (thspriteAnimationData.mCSVName.ToLowerInvariant().CompareTo(name.ToLowerInvariant()) == 0)
				{
					return thspriteAnimationData;
				}
			}
			return null;
		}

		/// <summary>
		/// Names are matched exactly; an unknown name adds a new entry with the default magenta
		/// colour and returns it, so this never returns null.
		/// </summary>
		public THAttachmentProperties GetAttachmentProperties(string name)
		{
			foreach (THAttachmentProperties thattachmentProperties in this.mAttachmentProperties)
			{
				if (thattachmentProperties.mName == name)
				{
					return thattachmentProperties;
				}
			}
			THAttachmentProperties thattachmentProperties2 = new THAttachmentProperties(name);
			this.mAttachmentProperties.Add(thattachmentProperties2);
			return thattachmentProperties2;
		}

		public Color GetAttachmentColor(string name)
		{
			return this.GetAttachmentProperties(name).mColor;
		}

		[XmlAttribute("mTextureName")]
		public string mTextureName;

		[XmlElement("THSpriteAnimationData")]
		public List<THSpriteAnimationData> mAnimations;

		[XmlElement("THAttachmentProperties")]
		public List<THAttachmentProperties> mAttachmentProperties;
	}

	public class THSpriteSheetData
	{
		public THSpriteSheetData()
		{
			this.mFileName = "";
			this.mTextureExt = "PNG";
			this.mColorSchemes = new List<THColorSchemeData>();
			this.mSpriteData = new THSpriteData();
		}

		public void CopySettings(THSpriteSheetData other)
		{
			this.mPow2 = other.mPow2;
			this.mShrinkWrap = other.mShrinkWrap;
			this.mSquare = other.mSquare;
			this.mPadding = other.mPadding;
			this.mMaxWidth = other.mMaxWidth;
			this.mMaxHeight = other.mMaxHeight;
			this.mFileName = other.mFileName;
			this.mTextureExt = other.mTextureExt;
			this.mColorSchemes.Clear();
			foreach (THColorSchemeData thcolorSchemeData in other.mColorSchemes)
			{
				this.mColorSchemes.Add(new THColorSchemeData(thcolorSchemeData));
			}
			this.mSpriteData.CopySettings(other.mSpriteData);
		}

		/// <summary>
		/// Unlike the attachment lookup, an unknown scheme name returns null and adds nothing.
		/// </summary>
		public THColorSchemeData GetColorScheme(string name)
		{
			foreach (THColorSchemeData thcolorSchemeData in this.mColorSchemes)
			{
				if (thcolorSchemeData.mName == name)
				{
					return thcolorSchemeData;
				}
			}
			return null;
		}

		public int mMaxHeight = 2048;

		public int mMaxWidth = 2048;

		public int mPadding = 2;

		public bool mPow2 = true;

		public bool mShrinkWrap;

		public bool mSquare;

		public string mFileName;

		public THSpriteData mSpriteData;

		[XmlElement("THColorSchemeData")]
		public List<THColorSchemeData> mColorSchemes;

		public string mTextureExt;
	}
}
