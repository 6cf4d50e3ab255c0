/*
 * A falling-block NPC that covers a rectangle of solid tiles. It moves through three states. In
 * IDLE, damage either calls Fall or starts FALL_DELAY. FALL_DELAY counts mFallDelayTicks down and
 * then calls Fall. FALL applies capped gravity through tile physics and dies on a bottom
 * collision. The melee weapon is moved into mMeleeWeaponTemp at construction, so the base class
 * has none until Fall restores it. Fall or Die opens the covered tiles, and Die adds to a
 * save-wide counter that unlocks a trophy on crossing 500.
 */
namespace WelveRex
{
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Content;
	using Microsoft.Xna.Framework.Graphics;
	[THFactory(typeof(THStalactite))]
	internal class THStalactite : THNPC, ITHShakeable
	{
		#region Type Declarations

		enum THStalactiteState
		{
			FALL_DELAY,
			IDLE,
			FALL,
		}

		#endregion

		protected RectangleF mStartingBounds;

		/// <summary>
		/// Bounds in 16-pixel tiles, e.g. pixel bounds (32, 48, 16, 32) become (2, 3, 1, 2).
		/// </summary>
		protected Rectangle mTileBounds;

		private THWeapon mMeleeWeaponTemp;

		private THStalactiteState mSubState;

		/// <summary>
		/// Frames to wait before falling, parsed as an integer from "FallDelay"; zero when absent.
		/// </summary>
		private float mFallDelayTicks;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THStalactite", new THNPCCreationDelegate(THStalactite.Create));
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THStalactite(content, npcData, mapObject, position, flipH, flipV);
		}

		public THStalactite(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position, bool flipH, bool flipV)
			: base(content, npcData, position, null)
		{
			this.mStartingBounds = mapObject.GetBounds();
			this.mTileBounds = new Rectangle((int)this.mStartingBounds.X / 16, (int)this.mStartingBounds.Y / 16, (int)this.mStartingBounds.Width / 16, (int)this.mStartingBounds.Height / 16);
			this.mSprite.PlayAnimation(mapObject.GetProperty("IdleAnim"), true);
			// Position comes from the bounds' top-left corner, not from the position argument.
			this.mPosition = this.mStartingBounds.Location;
			this.mSprite.SetPosition(this.mPosition);
			string property = mapObject.GetProperty("FallDelay");
			if (property != null)
			{
				this.mFallDelayTicks = int.Parse(property);
			}
			this.mMeleeWeaponTemp = this.mMeleeWeapon;
			this.mMeleeWeapon = null;
		}

		public bool CanShakeLoose()
		{
			// Only an idle stalactite reports that it can be shaken loose.
			return this.mSubState == THStalactiteState.IDLE;
		}

		public void SetShakeOffset(Vector2 offset)
		{
			this.mSprite.SetVisualOffset(offset);
		}

		internal Rectangle GetTileBounds()
		{
			return this.mTileBounds;
		}

		internal void ClearCollision()
		{
			THTileMapGroup currentTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			// Loops cover columns X to Right-1 and rows Y to Bottom-1, making every covered tile
			// passable.
			for (int i = this.mTileBounds.Y; i < this.mTileBounds.Bottom; i++)
			{
				for (int j = this.mTileBounds.X; j < this.mTileBounds.Right; j++)
				{
					int tileIndex = currentTileMapGroup.GetTileIndex(j, i);
					currentTileMapGroup.SetPassable(tileIndex, true);
				}
			}
		}

		internal override THSoundEffect GetInvulnerableSound()
		{
			return null;
		}

		private void Fall()
		{
			// Restores the weapon, plays the hurt sound at the collision center, opens the tiles,
			// then enters FALL.
			this.mMeleeWeapon = this.mMeleeWeaponTemp;
			this.mHurtSound.Play(this.GetWorldCollisionBounds().mCenter);
			this.ClearCollision();
			this.mSubState = THStalactiteState.FALL;
		}

		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
			// A hit while idle only starts the fall and reports WOUNDED without reaching the base,
			// so no hit points are lost.
			if (this.mSubState == THStalactiteState.IDLE)
			{
				if (this.mFallDelayTicks <= 0f)
				{
					this.Fall();
				}
				else
				{
					this.mSubState = THStalactiteState.FALL_DELAY;
				}
				return THDamageResult.WOUNDED;
			}
			// After leaving IDLE, only hits with a weapon reach the base; a null weapon gives
			// NONE.
			if (weapon != null)
			{
				return base.TakeDamage(weapon, attacker, ref collisionResults);
			}
			return THDamageResult.NONE;
		}

		public override void Die()
		{
			// A stalactite that never fell, idle or still in its fall delay, has solid tiles, so
			// they are cleared here; Fall already cleared them in the other states.
			if (this.mSubState == THStalactiteState.IDLE || this.mSubState == THStalactiteState.FALL_DELAY)
			{
				ClearCollision();
			}
			base.Die();

			// The count is read before the increment, so the trophy fires only on the step from
			// 499 to 500, not on later kills.
			int bricksDestroyed = DalviLin.mGame.GetCurrentSave().mBricksDestroyed;
			DalviLin.mGame.GetCurrentSave().mBricksDestroyed++;
			if (DalviLin.mGame.GetCurrentSave().mBricksDestroyed >= 500 && bricksDestroyed < 500 && !DalviLin.mGame.GetTrophyManager().IsUnlocked(THTrophies.Demolitionist))
			{
				DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Demolitionist);
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			THStalactiteState thstalactiteState = this.mSubState;
			if (thstalactiteState != THStalactiteState.FALL_DELAY)
			{
				if (thstalactiteState == THStalactiteState.FALL)
				{
					// Gravity adds 0.75 per frame, capped at 5, e.g. from rest 7 frames give 5.25,
					// clamped to 5.
					this.mVelocity.Y = this.mVelocity.Y + 0.75f * elapsedFrames;
					if (this.mVelocity.Y > 5f)
					{
						this.mVelocity.Y = 5f;
					}
					THCollisionResults collision;
					THCollidable localCollisionBounds = this.GetLocalCollisionBounds();
					THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, localCollisionBounds.CreateBoundingRect(), this.mVelocity, elapsedFrames, false, out collision);
					this.mPosition = collision.mNewPosition;
					this.mVelocity = collision.mNewVelocity;
					// The mIsAlive check makes Die run only once when the stalactite lands.
					if ((collision.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None && this.mIsAlive)
					{
						this.Die();
					}
				}
			}
			else
			{
				this.mFallDelayTicks -= elapsedFrames;
				if (this.mFallDelayTicks <= 0f)
				{
					this.mFallDelayTicks = 0f;
					this.Fall();
				}
			}
			// Base update runs after this frame's state logic.
			base.UpdateInternal(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			base.Draw(spriteBatch, camera, effect);
		}
	}
}
