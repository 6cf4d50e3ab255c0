using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	// Used for train (and potentially other) construction, where each link is constrained to be [frameLength] away from the link displayed behind
	// hence allowing a frames during turns where the train doesn't quite line up with the track.
	// for instance, a train might have 8 engine pieces that run for 120 frames.  
	// until that 120 frame expires, the 8 engine pieces won't be aligned quite right, but they also won't actually collide with themselves, 
	// instead being followed from a distance.
	class THSpriteTrainLink
	{
		THSpriteTrainLink mParent;
		THSpriteTrainLink mChild;
		float mSyncFrames;
		Vector2[] mSegmentPositions;
		int mCurrentIndex;

		public THBaseSprite mSprite;

		public THSpriteTrainLink(THBaseSprite sprite, THSpriteTrainLink parent, Vector2 position, int syncFrames)
		{
			this.mSprite = sprite;
			this.mParent = parent;
			if (parent != null)
			{
				parent.SetChild(this);
			}
			// Seeds the accumulator with syncFrames, so the first Update drains that many
			// one-frame steps at once.
			this.mSyncFrames = syncFrames;
			sprite.SetPosition(position);
			// One history slot per sync frame, so a child trails its parent by about syncFrames
			// updates. syncFrames must be positive; zero makes the modulo throw.
			mSegmentPositions = new Vector2[syncFrames];
		}


		internal void SetPosition(Vector2 position)
		{
			this.mSprite.SetPosition(position);
		}

		internal Vector2 GetPosition()
		{
			return mSprite.GetPosition();
		}

		internal THSpriteTrainLink GetParent()
		{
			return mParent;
		}

		internal void SetChild(THSpriteTrainLink child)
		{
			this.mChild = child;
		}

		internal void SetParent(THSpriteTrainLink parent)
		{
			this.mParent = parent;
		}


		internal THBaseSprite GetSprite()
		{
			return this.mSprite;
		}

		internal void SyncToParent()
		{
			// The parent's history stays at zero vectors until it has filled its ring, so a new
			// child can snap to the origin at first.
			Vector2 followerPos = mParent.GetFollowerPos();
			mSprite.SetPosition(followerPos);
			mSegmentPositions[mCurrentIndex] = followerPos;
			mCurrentIndex = (mCurrentIndex + 1) % mSegmentPositions.Length;
		}

		internal Vector2 GetFollowerPos()
		{
			// mCurrentIndex is the next slot to write, so the slot after it is the oldest kept
			// position, about one ring length old.
			int index = (mCurrentIndex + 1) % mSegmentPositions.Length;
			return mSegmentPositions[index];
		}

		/// <summary>
		/// Faces the link from its child, or from itself when it has no child, toward its parent. A
		/// root with no child would dereference a null child here.
		/// </summary>
		internal void UpdateAngle()
		{
			Vector2 desiredDir;
			Vector2 currentDir;

			if (mParent != null)
			{
				desiredDir = mParent.GetPosition();
				if (mChild != null)
				{
					currentDir = mChild.GetPosition();
				}
				else
				{
					currentDir = GetPosition();
				}
			}
			else
			{
				desiredDir = this.GetPosition();
				currentDir = mChild.GetPosition();
			}

			Vector2 normal = desiredDir - currentDir;
			if (normal != Vector2.Zero){
				float angle = THUtil.GetAngleFromVector(Vector2.Normalize(normal));
				mSprite.SetAngle(angle);
			}
		}

		internal void Update(float elapsedFrames)
		{
			if (mParent != null)
			{
				this.mSyncFrames += elapsedFrames;

				// Each whole frame writes one history entry, so history timing follows frames and
				// not distance travelled.
				while (this.mSyncFrames >= 1.0f)
				{
					this.mSyncFrames -= 1.0f;
					SyncToParent();
				}
			}
			else
			{
				this.mSyncFrames += elapsedFrames;

				while (this.mSyncFrames >= 1.0f)
				{
					this.mSyncFrames -= 1.0f;
					Vector2 pos = mSprite.GetPosition();
					mSegmentPositions[mCurrentIndex] = pos;
					mCurrentIndex = (mCurrentIndex + 1) % mSegmentPositions.Length;
				}
			}
			mSprite.Update(elapsedFrames);
		}

		internal void Draw(SpriteBatch spriteBatch)
		{
			this.mSprite.Draw(spriteBatch);
		}

	}
}
