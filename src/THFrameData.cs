/*
 * Holds one animation frame's XML-serialized layout (size, origin, texture rectangle, crop, delay,
 * flags) together with its attachment points and hitbox and hurtbox lists. After deserialization,
 * Initialize must run once before the lookup and bounds queries. It builds a name-to-attachment
 * dictionary and caches the combined hitbox and hurtbox bounds, marking a side disabled when its
 * list is null or empty. CopySettings deep-copies an editable subset from another frame, and
 * GetSourceRect turns the UV fields into a texture rectangle.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;


namespace WelveRex
{
	/// <summary>
	/// A single frame of data for an animation.
	/// </summary>
	public class THFrameData
	{
		[XmlAttribute("mWidth")]
		public int mWidth;
		[XmlAttribute("mHeight")]
		public int mHeight;
		[XmlAttribute("mOriginX")]
		public int mOriginX;
		[XmlAttribute("mOriginY")]
		public int mOriginY;
		[XmlAttribute("mU")]
		public int mU;
		[XmlAttribute("mV")]
		public int mV;
		[XmlAttribute("mUVWidth")]
		public int mUVWidth;
		[XmlAttribute("mUVHeight")]
		public int mUVHeight;
		[XmlAttribute("mCropX")]
		public int mCropX;
		[XmlAttribute("mCropY")]
		public int mCropY;
		[XmlAttribute("mDelay")]
		public float mDelay = 6.0f;
		[XmlAttribute("mSourceImageName")]
		public string mSourceImageName;
		[XmlAttribute("mFrameFlags")]
		public THFrameFlags mFrameFlags;
		[XmlElement("THAttachmentPointData")]
		public List<THAttachmentPointData> mAttachmentPoints;
		[XmlElement("mHitbox")]
		public List<THSpriteCollisionData> mHitboxList;
		[XmlElement("mHurtbox")]
		public List<THSpriteCollisionData> mHurtboxList;

		/// <summary>
		/// Guards Initialize so the dictionary and cached bounds are built only once; later edits
		/// to the lists are not reflected in them.
		/// </summary>
		bool mInitialized = false;
		THCollidable mLocalHitboxBounds;
		THCollidable mLocalHurtboxBounds;
		Dictionary<string, THAttachmentPointData> mAttachmentDictionary;


		public THFrameData()
		{
			this.mAttachmentPoints = new List<THAttachmentPointData>();
		}

		internal void Initialize()
		{
			if (!mInitialized)
			{
				// The dictionary stays null when there are no attachment points, so GetAttachment
				// then returns null for every name.
				if (null != this.mAttachmentPoints && this.mAttachmentPoints.Count > 0)
				{
					this.mAttachmentDictionary = new Dictionary<string, THAttachmentPointData>();
					for (int i = 0; i < this.mAttachmentPoints.Count; ++i)
					{
						THAttachmentPointData data = this.mAttachmentPoints[i];
						// Assigning through the indexer means a repeated name keeps the last point
						// with that name instead of throwing.
						this.mAttachmentDictionary[data.mName] = data;
					}
				}
				if (null != mHitboxList && mHitboxList.Count > 0)
				{
					mLocalHitboxBounds = THSpriteCollisionData.ComputeTotalCollisionBounds(mHitboxList);
				}
				else
				{
					// With no hitboxes the cached bounds are flagged DISABLED, which is exactly
					// what HasHitbox tests.
					mLocalHitboxBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
				}

				if (null != mHurtboxList && mHurtboxList.Count > 0)
				{
					mLocalHurtboxBounds = THSpriteCollisionData.ComputeTotalCollisionBounds(mHurtboxList);
				}
				else
				{
					mLocalHurtboxBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
				}

				mInitialized = true;
			}
		}

		internal THCollidable GetLocalHitboxBounds()
		{
			return mLocalHitboxBounds;
		}

		internal bool HasHitbox()
		{
			return (mLocalHitboxBounds.mCollisionFlags != THSpriteCollisionFlags.DISABLED);
		}

		internal THCollidable GetLocalHurtboxBounds()
		{
			return mLocalHurtboxBounds;
		}

		internal bool HasHurtBox()
		{
			return (mLocalHurtboxBounds.mCollisionFlags != THSpriteCollisionFlags.DISABLED);
		}

		/// <summary>
		/// Copies the origin, the flags and deep copies of the attachment points and collision
		/// boxes. Size, UV, crop, delay and source image name stay as they are, and the initialized
		/// flag is left unchanged.
		/// </summary>
		internal void CopySettings(THFrameData other)
		{
			mOriginX = other.mOriginX;
			mOriginY = other.mOriginY;
			mFrameFlags = other.mFrameFlags;

			mAttachmentPoints.Clear();
			foreach (THAttachmentPointData otherAttachData in other.mAttachmentPoints)
			{
				THAttachmentPointData newAttachData = new THAttachmentPointData();
				newAttachData.CopySettings(otherAttachData);
				mAttachmentPoints.Add(newAttachData);
			}

			// The dictionary is rebuilt over this frame's new copies, not the other frame's
			// objects. It is built only when the other frame had one, meaning it had been
			// initialized with at least one attachment point.
			if (other.mAttachmentDictionary != null)
			{
				mAttachmentDictionary = new Dictionary<string, THAttachmentPointData>();
				foreach (THAttachmentPointData attachData in this.mAttachmentPoints)
				{
					mAttachmentDictionary[attachData.mName] = attachData;
				}
			}

			// A null list on the other frame leaves this list null as well, not empty.
			mHitboxList = null;
			if (other.mHitboxList != null)
			{
				mHitboxList = new List<THSpriteCollisionData>();
				foreach (THSpriteCollisionData otherHitboxData in other.mHitboxList)
				{
					THSpriteCollisionData newHitboxData = new THSpriteCollisionData();
					newHitboxData.CopySettings(otherHitboxData);
					mHitboxList.Add(newHitboxData);
				}
			}

			mHurtboxList = null;
			if (other.mHurtboxList != null)
			{
				mHurtboxList = new List<THSpriteCollisionData>();
				foreach (THSpriteCollisionData otherHitboxData in other.mHurtboxList)
				{
					THSpriteCollisionData newHitboxData = new THSpriteCollisionData();
					newHitboxData.CopySettings(otherHitboxData);
					mHurtboxList.Add(newHitboxData);
				}
			}
		}

		/// <summary>
		/// Relies on the dictionary built by Initialize; returns null for unknown names or for
		/// frames without attachments.
		/// </summary>
		internal THAttachmentPointData GetAttachment(string name)
		{
			if (mAttachmentDictionary != null && mAttachmentDictionary.ContainsKey(name))
				return mAttachmentDictionary[name];
			return null;
		}

		/// <summary>
		/// Scans the raw list linearly, so it works before Initialize, and returns the first point
		/// whose name matches.
		/// </summary>
		internal THAttachmentPointData GetPackerAttachment(string name)
		{
			for (int i = 0; i < mAttachmentPoints.Count; ++i)
			{
				if (mAttachmentPoints[i].mName == name)
				{
					return mAttachmentPoints[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Rectangle inside the sprite sheet; crop offsets and origin are not applied here.
		/// </summary>
		public Rectangle GetSourceRect()
		{
			return new Rectangle(mU, mV, mUVWidth, mUVHeight);
		}


	}
}
