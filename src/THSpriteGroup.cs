/*
 * Composite sprite holding a list of child sprites that are updated, drawn and configured
 * together. Collision flags, time stretch, flip and beat locking are forwarded to each child.
 * Update refreshes a combined MULTI collidable, with one slot per child, after the children have
 * updated.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace WelveRex
{
	class THSpriteGroup : THBaseSprite
	{

		List<THBaseSprite> mSprites;
		THCollidable mWorldCollisionBounds;

		/// <summary>
		/// numSprites sets the list's initial capacity and the number of child slots created in the
		/// combined collidable.
		/// </summary>
		public THSpriteGroup(Vector2 rootPos, int numSprites)
		{
			this.mPosition = rootPos;
			this.mSprites = new List<THBaseSprite>(numSprites);
			this.mWorldCollisionBounds = new THCollidable(THCollidableType.MULTI, numSprites);
		}

		internal void AddSprite(THBaseSprite sprite)
		{
			mSprites.Add(sprite);
		}

		internal List<THBaseSprite> GetSprites()
		{
			return this.mSprites;
		}

		public override void SetSpriteCollisionFlags(THSpriteCollisionFlags flags)
		{
			for (int i = 0; i < mSprites.Count; ++i)
			{
				mSprites[i].SetSpriteCollisionFlags(flags);
			}

			base.SetSpriteCollisionFlags(flags);
		}

		internal override void UpdateCollisionBounds()
		{
			for (int i = 0; i < mSprites.Count; ++i)
			{
				// Slot i holds child i's current world bounds, so the order in which sprites were
				// added decides which slot each one fills.
				mWorldCollisionBounds.SetChildCollision(i, mSprites[i].GetWorldCollisionBounds());
			}
		}

		public override THCollidable GetWorldCollisionBounds()
		{
			return this.mWorldCollisionBounds;
		}

		/// <summary>
		/// Returns a fresh copy of the world bounds shifted by minus the group position, leaving
		/// the stored bounds unchanged.
		/// </summary>
		public override THCollidable GetLocalCollisionBounds()
		{
			THCollidable localCollisionBounds = new THCollidable(THCollidableType.MULTI);
			localCollisionBounds.CopyFrom(mWorldCollisionBounds);
			localCollisionBounds.Translate(this.mPosition * -1 );
			return localCollisionBounds;
		}

		internal int GetNumSprites()
		{
			return this.mSprites.Count;
		}

		internal THBaseSprite GetSprite(int index)
		{
			return this.mSprites[index];
		}

		public override void SetTimeStretch(float stretch)
		{
			base.SetTimeStretch(stretch);
			foreach (THBaseSprite sprite in mSprites)
			{
				sprite.SetTimeStretch(stretch);
			}
		}

		public override void SetFlip(SpriteEffects flip)
		{
			base.SetFlip(flip);
			foreach (THBaseSprite sprite in mSprites)
			{
				sprite.SetFlip(flip);
			}
		}

		public override void SetLockToBeat(bool onoff)
		{
			base.SetLockToBeat(onoff);
			foreach (THBaseSprite sprite in mSprites)
			{
				sprite.SetLockToBeat(onoff);
			}
		}

		/// <summary>
		/// Union of all the children's visual bounds, starting from the first, so at least one
		/// sprite must be present.
		/// </summary>
		public override RectangleF GetVisualBounds()
		{
			RectangleF bounds = mSprites[0].GetVisualBounds();
			for (int i = 1; i < mSprites.Count; ++i)
			{
				bounds = RectangleF.Union(mSprites[i].GetVisualBounds(), bounds);
			}
			return bounds;
		}

		public override void Update(float elapsedFrames)
		{
			if (mSprites.Count > 0)
			{
				for (int i = 0; i < this.mSprites.Count; ++i)
				{
					this.mSprites[i].Update(elapsedFrames);
				}
			}
			// Runs after the child updates, so the combined bounds reflect the children's new
			// positions.
			this.UpdateCollisionBounds();
			base.Update(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch)
		{
			if (mVisible)
			{
				foreach (THBaseSprite sprite in mSprites)
				{
					sprite.Draw(spriteBatch);
				}
			}
			base.Draw(spriteBatch);
		}
	}
}
