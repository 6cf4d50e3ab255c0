/*
 * Sprite made of a fixed array of linked child sprites, simulated as a rope hanging from the
 * chain's position. Links are added with SetSprite, each placed at an offset from the previous
 * one, and the length of that offset becomes its maximum distance. Update advances the simulation
 * in fixed one-frame steps. In unidirectional mode links follow from the root only; in
 * bidirectional mode they are held between the root and an end position given by SetEndPos.
 * Afterwards Update rebuilds the combined collision bounds from the children, and most settings
 * are forwarded to every link sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	class THSpriteChain : THBaseSprite
	{
		/// <summary>
		/// Number of relaxation passes per bidirectional step; more passes bring link spacing
		/// closer to the distance limits.
		/// </summary>
		const float NUM_CONSTRAINT_ITERATIONS = 5.0f;
		const float FRAMES_PER_UPDATE = 1.0f;

		THSpriteChainLink[] mLinks;
		THSpriteChainType mChainType;
		THCollidable mWorldCollisionBounds;
		THCollidable mWorldHitBounds;
		THCollidable mWorldHurtBounds;
		Vector2 mEndPosition;

		float mGravity = 0.75f;
		float mIntertialMultiplier = 1.0f;
		float mInertialSmoothFrames = 1.0f;

		/// <summary>
		/// Starts at one full step, so the first Update always runs at least one simulation step.
		/// </summary>
		float mElapsedFrames = FRAMES_PER_UPDATE;

		
		public THSpriteChain(Vector2 rootPos, THSpriteChainType chainType, int numLinks)
		{
			this.mPosition = rootPos;
			this.mLinks = new THSpriteChainLink[numLinks];
			this.mChainType = chainType;
			this.mWorldCollisionBounds = new THCollidable(THCollidableType.MULTI, numLinks);
			this.mWorldHitBounds = new THCollidable(THCollidableType.MULTI, numLinks);
			this.mWorldHurtBounds = new THCollidable(THCollidableType.MULTI, numLinks);
		}

		internal void SetEndPos(Vector2 endPos)
		{
			mEndPosition = endPos;
		}

		/// <summary>
		/// Every slot must be filled before Update or any other link loop runs, since those loops
		/// index the whole array. Link 0 is placed relative to the chain root and later links
		/// relative to the previous link's sprite, so lower indices must be set first.
		/// </summary>
		public THSpriteChainLink SetSprite(THBaseSprite sprite, Vector2 linkOffset, int index)
		{
			// The length of the offset becomes this link's maximum distance from its parent.
			THSpriteChainLink newLink = new THSpriteChainLink(this, sprite, linkOffset.Length());

			if (index == 0)
			{
				Vector2 linkRootPos = this.mPosition + linkOffset;
				sprite.SetPosition(linkRootPos);
			}
			else
			{
				int prevIndex = index - 1;
				Vector2 linkRootPos = this.mLinks[prevIndex].mSprite.GetPosition() + linkOffset;
				sprite.SetPosition(linkRootPos);
			}
			mLinks[index] = newLink;

			return newLink;
		}

		public override void SetSpriteCollisionFlags(THSpriteCollisionFlags flags)
		{
			for (int i = 0; i < mLinks.Length; ++i)
			{
				mLinks[i].mSprite.SetSpriteCollisionFlags(flags);
			}

			base.SetSpriteCollisionFlags(flags);
		}

		/// <summary>
		/// Each link's world, hit and hurt bounds go into the matching child slot of the three
		/// combined MULTI collidables.
		/// </summary>
		internal override void UpdateCollisionBounds()
		{
			for (int i = 0; i< mLinks.Length; ++i)
			{
				mWorldCollisionBounds.SetChildCollision(i, mLinks[i].mSprite.GetWorldCollisionBounds());
				mWorldHitBounds.SetChildCollision(i, mLinks[i].mSprite.GetWorldHitBounds());
				mWorldHurtBounds.SetChildCollision(i, mLinks[i].mSprite.GetWorldHurtBounds());
			}
		}

		public override THCollidable GetWorldCollisionBounds()
		{
			return this.mWorldCollisionBounds;
		}

		public override THCollidable GetWorldHitBounds()
		{
			return mWorldHitBounds;
		}

		public override THCollidable GetWorldHurtBounds()
		{
			return mWorldHurtBounds;
		}

		internal override bool HasHitBounds()
		{
			return true;
		}

		/// <summary>
		/// Returns a new copy of the world bounds shifted by minus the root position, so the stored
		/// world bounds stay unmodified.
		/// </summary>
		public override THCollidable GetLocalCollisionBounds()
		{
			THCollidable localCollisionBounds = new THCollidable(THCollidableType.MULTI);
			localCollisionBounds.CopyFrom(mWorldCollisionBounds);
			localCollisionBounds.Translate(this.mPosition * -1);
			return localCollisionBounds;
		}

		/// <summary>
		/// Lays the links along straightenVec from the root, each at its maximum distance scaled by
		/// lengthLerp. With the unit vector (1,0), distances of 10 and a lerp of 0.5, links land 5
		/// and 10 units along x.
		/// </summary>
		internal void Straighten(Vector2 straightenVec, float lengthLerp = 1.0f)
		{
			Vector2 currentOffset = this.mPosition;
			for (int i = 0; i < mLinks.Length; ++i)
			{
				currentOffset += straightenVec * mLinks[i].mMaxDistance * lengthLerp;
				mLinks[i].SetPosition(currentOffset);
			}
			this.UpdateCollisionBounds();
		}

		internal void SetGravity(float gravity)
		{
			this.mGravity = gravity;
		}

		internal float GetGravity()
		{
    		return this.mGravity;
		}

		internal void SetInertialMultiplier(float val)
		{
			this.mIntertialMultiplier = val;
		}

		public float GetIntertialMultiplier()
		{
			return this.mIntertialMultiplier;
		}

		internal void SetInertialSmoothFrames(float frames)
		{
			this.mInertialSmoothFrames = frames;
		}

		internal float GetInertialSmoothFrames()
		{
			return this.mInertialSmoothFrames;
		}

		internal int GetLinkCount()
		{
			return mLinks.Length;
		}

		internal THBaseSprite GetSprite(int index)
		{
			return this.mLinks[index].mSprite;
		}

		internal THSpriteChainLink GetLink(int index)
		{
			return mLinks[index];
		}

		public override void SetTimeStretch(float stretch)
		{
			base.SetTimeStretch(stretch);
			foreach (THSpriteChainLink link in mLinks)
			{
				link.mSprite.SetTimeStretch(stretch);
			}
		}

		public override void SetFlip(SpriteEffects flip)
		{
			base.SetFlip(flip);
			foreach (THSpriteChainLink link in mLinks)
			{
				link.mSprite.SetFlip(flip);
			}
		}

		internal override void SetAlpha(float alpha)
		{
			base.SetAlpha(alpha);
			foreach (THSpriteChainLink link in mLinks)
			{
				link.mSprite.SetAlpha(alpha);
			}
		}

		public override void SetLockToBeat(bool onoff)
		{
			base.SetLockToBeat(onoff);
			foreach (THSpriteChainLink link in mLinks)
			{
				link.mSprite.SetLockToBeat(onoff);
			}
		}

		/// <summary>
		/// Union of every link's visual bounds, starting from link 0, so at least one link is
		/// needed.
		/// </summary>
		public override RectangleF GetVisualBounds()
		{
			RectangleF bounds = mLinks[0].mSprite.GetVisualBounds();
			for (int i = 1; i < mLinks.Length; ++i)
			{
				bounds = RectangleF.Union(mLinks[i].mSprite.GetVisualBounds(), bounds);
			}
			return bounds;
		}

		void UpdateUnidirectional(Vector2 newRootPos, float elapsedFrames)
		{
			THSpriteChainLink parentLink = mLinks[0];
			parentLink.UpdateUnidirectional(newRootPos, elapsedFrames);

			for (int i = 1; i < mLinks.Length; ++i)
			{
				THSpriteChainLink link = mLinks[i];
				link.UpdateUnidirectional(parentLink.mSprite.GetPosition(), elapsedFrames);
				parentLink = link;
			}
		}

		/// <summary>
		/// Moves every link by its inertia and gravity, then repeatedly pulls positions back within
		/// their distance limits, and finally derives velocities from how far each link moved
		/// overall.
		/// </summary>
		void UpdateBidirectional(Vector2 newRootPos, Vector2 endPos, float elapsedFrames)
		{
			for (int b = 0; b < mLinks.Length; ++b)
			{
				mLinks[b].ApplyVelocityBidirectional(elapsedFrames);
			}

			for (int iter = 0; iter < NUM_CONSTRAINT_ITERATIONS; ++iter)
			{
				// root link
				THSpriteChainLink link = mLinks[0];
				THSpriteChainLink parent;
				THSpriteChainLink child = mLinks[1];
				// The root link is held between the root position and the next link, and the last
				// link between its neighbour and the end position.
				link.ConstrainBidirectional(newRootPos, child.mSprite.GetPosition());

				// end link
				link = mLinks[mLinks.Length-1];
				parent = mLinks[mLinks.Length - 2];
				link.ConstrainBidirectional(parent.mSprite.GetPosition(), endPos);

				// Inner links are relaxed from both ends toward the middle. With 6 links halfIndex
				// is 2, so link 1 is done in the forward loop and links 4, 3 and 2 in the backward
				// loop.
				int halfIndex = System.Math.Max((mLinks.Length / 2) - 1, 1);
				// and now split those into the middle.
				for (int a = 1; a < halfIndex; ++a)
				{
					link = mLinks[a];
					parent = mLinks[a - 1];
					child = mLinks[a + 1];
					link.ConstrainBidirectional(parent.mSprite.GetPosition(), child.mSprite.GetPosition());
					parent = link;
				}

				for (int a = mLinks.Length-2; a >= halfIndex; --a)
				{
					link = mLinks[a];
					parent = mLinks[a - 1];
					child = mLinks[a + 1];
					link.ConstrainBidirectional(parent.mSprite.GetPosition(), child.mSprite.GetPosition());
				}
			}

			
			for (int i = 0; i < mLinks.Length; ++i)
			{
				mLinks[i].ComputeVelocityBidirectional(elapsedFrames);
			}
		}

		public override void Update(float elapsedFrames)
		{
			if (mLinks.Length > 0)
			{
				// Fixed-step accumulator: a carried 1.0 plus 2.5 runs three steps and keeps 0.5
				// for the next call.
				mElapsedFrames += elapsedFrames;

				while (this.mElapsedFrames >= FRAMES_PER_UPDATE)
				{
					this.mElapsedFrames -= FRAMES_PER_UPDATE;
					
					switch (this.mChainType)
					{
						case THSpriteChainType.UNIDIRECTIONAL:
							{
								UpdateUnidirectional(this.mPosition, FRAMES_PER_UPDATE);
								break;
							}
						case THSpriteChainType.BIDIRECTIONAL:
							{
								UpdateBidirectional(this.mPosition, this.mEndPosition, FRAMES_PER_UPDATE);
								break;
							}
					}
				}

				foreach (THSpriteChainLink link in mLinks)
				{
					// Each link's sprite is advanced by the full elapsedFrames once per call,
					// however many simulation steps ran.
					link.mSprite.Update(elapsedFrames);
				}
			}

			// Collision bounds are rebuilt after the links move, so collision queries this frame
			// see their new positions.
			UpdateCollisionBounds();
			base.Update(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch)
		{
			if (mVisible)
			{
				foreach (THSpriteChainLink link in mLinks)
				{
					link.mSprite.Draw(spriteBatch);
				}
			}
			base.Draw(spriteBatch);
		}
	}
}
