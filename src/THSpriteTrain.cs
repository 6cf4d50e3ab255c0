/*
 * A sprite built from a fixed-size chain of link sprites that follows a root position. Each slot
 * must be filled through SetSprite, lowest index first, before Update, Draw or any of the setters
 * run, because those loops dereference every link. Update moves the head link to the root, updates
 * the links in index order and can then align their angles. It then rebuilds three multi-part
 * collision shapes with one child per link. Flip, alpha, time stretch, beat lock and collision
 * flags are passed on to each link's sprite as well as to the base sprite.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	internal class THSpriteTrain : THBaseSprite
	{
		/// <summary>
		/// Index 0 is the head that receives mPosition, and each later link is built with the link
		/// before it as its predecessor.
		/// </summary>
		private THSpriteTrainLink[] mLinks; 

		private THCollidable mWorldCollisionBounds; 

		private THCollidable mWorldHitBounds; 

		private THCollidable mWorldHurtBounds; 

		private bool mDirectionAligned; 

		public THSpriteTrain(Vector2 rootPos, int numLinks, bool directionAligned = false)
		{
			mPosition = rootPos;
			mLinks = new THSpriteTrainLink[numLinks];
			mDirectionAligned = directionAligned;
			// Each shape holds numLinks children, refilled by index in UpdateCollisionBounds.
			mWorldCollisionBounds = new THCollidable(THCollidableType.MULTI, numLinks);
			mWorldHitBounds = new THCollidable(THCollidableType.MULTI, numLinks);
			mWorldHurtBounds = new THCollidable(THCollidableType.MULTI, numLinks);
		}

		/// <summary>
		/// The new link takes mLinks[index - 1] as its predecessor, or null at index 0, so filling
		/// index 2 before index 1 hands it whatever slot 1 holds at that moment.
		/// </summary>
		internal THSpriteTrainLink SetSprite(THBaseSprite sprite, string animation, int index, int syncFrames)
		{
			THSpriteTrainLink lprev;
			lprev = ((index != 0) ? mLinks[index - 1] : null);
			THSpriteTrainLink result = new THSpriteTrainLink(sprite, lprev, mPosition, syncFrames);
			sprite.PlayAnimation(animation, true);
			mLinks[index] = result;
			return result;
		}

		public override void SetSpriteCollisionFlags(THSpriteCollisionFlags flags)
		{
			for (int i = 0; i < mLinks.Length; i++)
			{
				mLinks[i].mSprite.SetSpriteCollisionFlags(flags);
			}
			base.SetSpriteCollisionFlags(flags);
		}

		internal override void UpdateCollisionBounds()
		{
			for (int i = 0; i < mLinks.Length; i++)
			{
				mWorldCollisionBounds.SetChildCollision(i, mLinks[i].mSprite.GetWorldCollisionBounds());
				mWorldHitBounds.SetChildCollision(i, mLinks[i].mSprite.GetWorldHitBounds());
				mWorldHurtBounds.SetChildCollision(i, mLinks[i].mSprite.GetWorldHurtBounds());
			}
		}

		public override THCollidable GetWorldCollisionBounds()
		{
			return mWorldCollisionBounds;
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
		/// Returns a copy shifted by minus the root, so with the root at (100,50), a child at
		/// (110,50) becomes (10,0).
		/// </summary>
		public override THCollidable GetLocalCollisionBounds()
		{
			THCollidable tHCollidable = new THCollidable(THCollidableType.MULTI);
			tHCollidable.CopyFrom(mWorldCollisionBounds);
			tHCollidable.Translate(mPosition * -1f);
			return tHCollidable;
		}

		internal int GetLinkCount()
		{
			return mLinks.Length;
		}

		internal THBaseSprite GetSprite(int index)
		{
			return mLinks[index].mSprite;
		}

		internal THSpriteTrainLink GetLink(int index)
		{
			return mLinks[index];
		}

		public override void SetTimeStretch(float stretch)
		{
			base.SetTimeStretch(stretch);
			THSpriteTrainLink[] array = mLinks;
			for (int i = 0; i < array.Length; i++)
			{
				THSpriteTrainLink tHSpriteTrainLink = array[i];
				tHSpriteTrainLink.mSprite.SetTimeStretch(stretch);
			}
		}

		public override void SetFlip(SpriteEffects flip)
		{
			base.SetFlip(flip);
			THSpriteTrainLink[] array = mLinks;
			for (int i = 0; i < array.Length; i++)
			{
				THSpriteTrainLink tHSpriteTrainLink = array[i];
				tHSpriteTrainLink.mSprite.SetFlip(flip);
			}
		}

		internal override void SetAlpha(float alpha)
		{
			base.SetAlpha(alpha);
			THSpriteTrainLink[] array = mLinks;
			for (int i = 0; i < array.Length; i++)
			{
				THSpriteTrainLink tHSpriteTrainLink = array[i];
				tHSpriteTrainLink.mSprite.SetAlpha(alpha);
			}
		}

		public override void SetLockToBeat(bool onoff)
		{
			base.SetLockToBeat(onoff);
			THSpriteTrainLink[] array = mLinks;
			for (int i = 0; i < array.Length; i++)
			{
				THSpriteTrainLink tHSpriteTrainLink = array[i];
				tHSpriteTrainLink.mSprite.SetLockToBeat(onoff);
			}
		}

		public override RectangleF GetVisualBounds()
		{
			// Starts from link 0 and unions in every other link, so the train needs at least one
			// link.
			RectangleF visualBounds = mLinks[0].mSprite.GetVisualBounds();
			for (int i = 1; i < mLinks.Length; i++)
			{
				visualBounds = RectangleF.Union(mLinks[i].mSprite.GetVisualBounds(), visualBounds);
			}
			return visualBounds;
		}

		public override void Update(float elapsedFrames)
		{
			// Only the head link receives the root position from the train, and the links then
			// update in index order, head first.
			mLinks[0].SetPosition(mPosition);
			for (int i = 0; i < mLinks.Length; i++)
			{
				mLinks[i].Update(elapsedFrames);
			}
			// Angles are set in a second pass after every link has updated, so each one sees this
			// frame's positions.
			if (mDirectionAligned)
			{
				for (int j = 0; j < mLinks.Length; j++)
				{
					mLinks[j].UpdateAngle();
				}
			}
			// The collision children are refreshed only after the links have moved, which keeps
			// the bounds in step with this frame's positions.
			UpdateCollisionBounds();
			base.Update(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch)
		{
			// A hidden train skips its links but still calls the base Draw.
			if (mVisible)
			{
				THSpriteTrainLink[] array = mLinks;
				for (int i = 0; i < array.Length; i++)
				{
					THSpriteTrainLink tHSpriteTrainLink = array[i];
					tHSpriteTrainLink.Draw(spriteBatch);
				}
			}
			base.Draw(spriteBatch);
		}
	}
}
