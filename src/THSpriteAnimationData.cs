/*
 * Serializable description of one animation: looping, scale, render type, collision boxes, hit and
 * hurt usage, and its frames. CopySettings carries settings from another animation onto the
 * existing frames without changing the frame count or the names.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;


namespace WelveRex
{
	/// <summary>
	/// Sprite animation defines a single animation from an animator.
	/// </summary>
	public class THSpriteAnimationData
	{
		public string mCSVName;
		[XmlAttribute("mName")]
		public string mName;
		[XmlAttribute("mIsLooping")]
		public bool mIsLooping;
		[XmlAttribute("mScaleX")]
		[DefaultValueAttribute(1.0f)]
		public float mScaleX = 1.0f;
		[XmlAttribute("mScaleY")]
		[DefaultValueAttribute(1.0f)]
		public float mScaleY = 1.0f;
		[XmlElement("mCollisionList")]
		public THSpriteCollisionList mCollisionList;
		[XmlAttribute("mRenderType")]
		public THRenderType mRenderType = THRenderType.Alpha;
		[XmlElement("THFrameData")]
		public List<THFrameData> mFramesList;
		[XmlElement("mUseHurtbox")]
		public bool mUseHurtbox;
		[XmlElement("mUseHitbox")]
		public bool mUseHitbox;

		public THSpriteAnimationData()
		{
			this.mCollisionList = new THSpriteCollisionList();
			this.mFramesList = new List<THFrameData>();
		}

		internal void CopySettings(THSpriteAnimationData other)
		{
			mIsLooping = other.mIsLooping;
			mScaleX = other.mScaleX;
			mScaleY = other.mScaleY;
			mRenderType = other.mRenderType;
			mUseHitbox = other.mUseHitbox;
			mUseHurtbox = other.mUseHurtbox;

			// Collision boxes are replaced by fresh copies, so the two animations share no
			// collision objects.
			this.mCollisionList.mList.Clear();
			foreach (THSpriteCollisionData otherCollisionData in other.mCollisionList.mList)
			{
				THSpriteCollisionData newCollisionData = new THSpriteCollisionData();
				newCollisionData.CopySettings(otherCollisionData);
				mCollisionList.mList.Add(newCollisionData);
			}

			// Frames are paired by index only up to the shorter list; extra frames on either side
			// are left as they are.
			int frameCount = System.Math.Min(mFramesList.Count, other.mFramesList.Count);
			for (int i = 0; i < frameCount; ++i)
			{
				THFrameData newFrameData = this.mFramesList[i];
				THFrameData otherFrameData = other.mFramesList[i];
				newFrameData.CopySettings(otherFrameData);
			}
		}
	}
}
