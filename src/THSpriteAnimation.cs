/*
 * Runtime wrapper around one THSpriteAnimationData. Construction initializes every frame, caches
 * the union of the animation's collision boxes and sums the frame delays into a total duration.
 * ElapsedFramesToKeyFrame then maps elapsed time onto a frame index using those same delays.
 */
using Microsoft.Xna.Framework;
using System;

namespace WelveRex
{
	/// <summary>
	/// Sprite animation defines a single animation from an animator.
	/// </summary>
	class THSpriteAnimation
	{
		public THSpriteAnimationData mAnimationData;
		THCollidable mLocalCollisionBounds;
		Vector2 mScale;

		float mDuration = 0;

		public THSpriteAnimation(THSpriteAnimationData animationData)
		{
			this.mAnimationData = animationData;
			this.mLocalCollisionBounds = THSpriteCollisionData.ComputeTotalCollisionBounds(animationData.mCollisionList.mList);

			foreach (THFrameData frameData in this.mAnimationData.mFramesList)
			{
				frameData.Initialize();
				// Duration is the sum of all frame delays; three frames of 6 give 18.
				this.mDuration += frameData.mDelay;
			}

			mScale = new Vector2(animationData.mScaleX, animationData.mScaleY);
		}

		internal void SetCollisionFlags(THSpriteCollisionFlags flags)
		{
			mLocalCollisionBounds.mCollisionFlags = flags;
		}

		public int GetKeyFrameCount()
		{
			return this.mAnimationData.mFramesList.Count;
		}

		public float GetDuration()
		{
			return this.mDuration;
		}

		internal String GetName()
		{
			return mAnimationData.mName;
		}

		internal Vector2 GetScale()
		{
			return mScale;
		}

		public THFrameData GetKeyFrame(int keyframe)
		{
			return this.mAnimationData.mFramesList[keyframe];
		}

		/// <summary>
		/// Walks the cumulative delays and returns the first frame whose end lies past the given
		/// time; with delays 6, 6, 6 a time of 7 gives frame 1. A time at or beyond the total, or
		/// an empty frame list, gives 0.
		/// </summary>
		public int ElapsedFramesToKeyFrame(float elapsedFrames)
		{
			float currentTime = 0.0f;
			for (int i = 0; i < this.mAnimationData.mFramesList.Count; ++i)
			{
				currentTime += this.mAnimationData.mFramesList[i].mDelay;
				if (elapsedFrames < currentTime)
				{
					return i;
				}
			}
			return 0;
		}

		public THCollidable GetLocalCollisionBounds()
		{
			return mLocalCollisionBounds;
		}
	}
}
