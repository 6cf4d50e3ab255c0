/*
 * Runs a grappling hook weapon that shoots a tip out along the aim direction while the action is
 * held, pulls it back, and can latch onto a solid tile. Update drives a three-state machine. In
 * FIRE the length grows by 7 per frame up to 84 and is ray-cast against tiles; a hit on a tile
 * whose lower neighbour is passable, with the aim's Y not positive, switches to LATCH and calls
 * the character's GrappleLatch, and any other hit pulls back. LATCH and SWING keep the beam aimed
 * from the character to the stored latch point. State leaves LATCH only through EnterSwing, Detach
 * or RevertToBaseState.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	/// <summary>
	/// Registered through the weapon factory under the key "Grapple" by AddToFactory, which hands
	/// out the Create delegate.
	/// </summary>
	[THFactory(typeof(THGrapple))]
	internal class THGrapple : THWeapon
	{
		#region Type Declarations

		enum THGrappleSubState
		{
			FIRE,
			SWING,
			LATCH,
		}

		#endregion

		public static void AddToFactory()
		{
			THWeaponFactory.AddDelegate("Grapple", new THWeaponCreationDelegate(THGrapple.Create));
		}

		public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
		{
			return new THGrapple(content, weaponData, spriteData, texture);
		}

		/// <summary>
		/// The laser only draws the cable: impact, collision, damage and scrolling are all turned
		/// off, and it stays hidden until the length goes above zero.
		/// </summary>
		public THGrapple(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
		{
			Texture2D texture2D = content.Load<Texture2D>("Art/Textures/Effects/" + base.GetLaserTexture());
			this.mLaser = new THLaser(this, content, texture2D, weaponData.mWidth, spriteData, texture, base.GetImpactName());
			this.mLaser.SetVisible(false);
			this.mLaser.ShowImpact(false);
			this.mLaser.EnableCollision(false);
			this.mLaser.ToggleDamage(false);
			this.mLaser.SetScrollRate(0f);
			this.mLaser.SetRenderType(THRenderType.Alpha);
			this.mTipSprite = new THSprite(this.mSpriteData, this.mSpriteTexture);
			this.mTipSprite.PlayAnimation("GrappleOpen", true);
			this.mTipSprite.SetVisible(false);
			this.mLatchSound = DalviLin.mGame.mAudio.CreateSoundEffect("GrappleLatch", 1);
			this.mRicochetSound = DalviLin.mGame.mAudio.CreateSoundEffect("GrappleRicochet", 2);
			this.mDetachSound = DalviLin.mGame.mAudio.CreateSoundEffect("GrappleDetach", 1);
		}

		public override void Shutdown()
		{
			this.mLaser.Shutdown();
			base.Shutdown();
		}

		public THSoundEffect GetDetachSound()
		{
			return this.mDetachSound;
		}

		/// <summary>
		/// Left empty because Update polls the action input itself to start a shot.
		/// </summary>
		public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
		{
		}

		/// <summary>
		/// Keeps updates running while the cable is still out, even when the weapon is not
		/// equipped.
		/// </summary>
		public override bool RequiresUpdate()
		{
			return base.IsEquipped() || this.mCurrentLength > 0f;
		}

		public override void Unequip()
		{
			this.Detach();
			this.mLaser.SetVisible(false);
			this.mTipSprite.SetVisible(false);
			this.mCurrentLength = 0f;
			this.mIsFiring = false;
			base.Unequip();
		}

		public bool IsActive()
		{
			return this.mIsFiring;
		}

		/// <summary>
		/// Unequipping is blocked while a shot is in flight or the hook is latched or swinging.
		/// </summary>
		public override bool CanUnequip()
		{
			return !this.mIsFiring && this.mState != THGrappleSubState.LATCH && this.mState != THGrappleSubState.SWING && base.CanUnequip();
		}

		/// <summary>
		/// Only the tip in flight during FIRE can pick up items, and the item always goes to the
		/// hero.
		/// </summary>
		public override void TryToAcquireConsumable(THConsumableItem consumable)
		{
			if (!this.mIsFiring || this.mState != THGrappleSubState.FIRE)
			{
				return;
			}
			RectangleF r = consumable.GetWorldCollisionBounds().CreateBoundingRect();
			RectangleF r2 = this.mTipSprite.GetWorldHitBounds().CreateBoundingRect();
			if (r.Intersects(r2))
			{
				consumable.OnAcquire(DalviLin.GetGameplay().GetHero());
			}
		}

		/// <summary>
		/// Keeps mIsFiring and the length, so the next FIRE update pulls the cable back at 7 per
		/// frame rather than removing it at once.
		/// </summary>
		internal void Detach()
		{
			this.mState = THGrappleSubState.FIRE;
			this.mExpanding = false;
		}

		/// <summary>
		/// Unlike Detach, this drops the cable at once and hides it.
		/// </summary>
		internal void RevertToBaseState()
		{
			this.mState = THGrappleSubState.FIRE;
			this.mExpanding = false;
			this.mCurrentLength = 0f;
			this.mIsFiring = false;
			this.mLaser.SetVisible(false);
			this.mTipSprite.SetVisible(false);
		}

		internal void EnterSwing()
		{
			this.mState = THGrappleSubState.SWING;
		}

		public Vector2 GetLatchPosition()
		{
			return this.mLatchPosition;
		}

		public int GetLatchTile()
		{
			return this.mLatchTile;
		}

		public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
		{
			base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);
			THTrace THTrace = character as THTrace;
			switch (this.mState)
			{
			case THGrappleSubState.FIRE:
			{
				// A new shot can only start when none is in flight. mExpanding is set even if the
				// action is not pressed, but that case returns false right after.
				if (this.mEquipped && canFire && !this.mIsFiring)
				{
					this.mIsFiring = THTrace.mInput.ActionDepressed(base.GetAction());
					this.mExpanding = true;
					if (this.mIsFiring)
					{
						this.mTipSprite.PlayAnimation("GrappleOpen", true);
						this.mFireSoundEffect.Play();
					}
				}
				if (!this.mIsFiring)
				{
					return false;
				}
				// This is checked before the step, so at 7 per frame the length reaches 84 after
				// 12 frames and the close starts on the frame after.
				if (this.mExpanding && this.mCurrentLength >= THGrapple.MAX_GRAPPLE_LATCH_LENGTH)
				{
					this.mExpanding = false;
					this.mTipSprite.PlayAnimation("GrappleClose", true);
				}
				if (this.mExpanding)
				{
					this.mCurrentLength += elapsedFrames * 7f;
				}
				else
				{
					this.mCurrentLength -= elapsedFrames * 7f;
				}
				this.mCurrentLength = MathHelper.Clamp(this.mCurrentLength, 0f, THGrapple.MAX_GRAPPLE_LATCH_LENGTH);
				if ((double)this.mCurrentLength > 0.0)
				{
					// Without auto-aim the smoothed muzzle pose is used, so the beam follows the
					// eased aim.
					if (!THTrace.AutoGrappleAim())
					{
						angle = smoothedAngle;
						position = smoothedPosition;
					}
					Vector2 vectorFromAngle = THUtil.GetVectorFromAngle(angle);
					THRay ray = new THRay(position, vectorFromAngle, this.mCurrentLength);
					THTileMapGroup currentTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
					THCollisionResults collisionResults = default(THCollisionResults);
					bool flag = false;
					// Cleared every frame; -1 means no tile was hit.
					this.mLatchTile = -1;
					if (this.mExpanding)
					{
						// If the muzzle already sits inside a tile, the hit is at distance zero.
						if (THPhysics.ComputePointCollision(position, currentTileMapGroup, true, true, base.GetDamageTypeMask(), out collisionResults))
						{
							this.mLatchTile = collisionResults.mTileIndex;
							flag = true;
							this.mCurrentLength = 0f;
						}
						else
						{
							collisionResults.SetDeepestIntersectionPoint(ray.mLength);
							if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, currentTileMapGroup, false, true, true, base.GetDamageTypeMask(), ref collisionResults, false, true))
							{
								this.mLatchTile = collisionResults.mTileIndex;
								flag = true;
								// The cable is cut to the hit distance so the tip rests at the
								// surface.
								this.mCurrentLength = collisionResults.mIntersectionPoint;
							}
						}
					}
					this.mTipSprite.SetAngle(angle);
					this.UpdateLaser(elapsedFrames, position, angle, character);
					THCollidable worldHitBounds = this.mTipSprite.GetWorldHitBounds();
					base.ComputeAOECharacterCollisionAndDamage(character, character.GetAllegiance(), worldHitBounds);
					base.SkewerTilesInBounds(worldHitBounds);
					// A passable tile cannot hold the hook. flag stays set, so the tip still
					// closes and pulls back, but it plays no latch or ricochet.
					if (this.mLatchTile != -1 && currentTileMapGroup.GetPassable(this.mLatchTile))
					{
						this.mLatchTile = -1;
					}
					if (flag)
					{
						this.mLatchPosition = position + vectorFromAngle * this.mCurrentLength;
						bool flag2 = false;
						if (this.mLatchTile != -1)
						{
							// The hook holds only when the tile directly below the hit is passable
							// and the aim's Y is not positive; any other tile hit ricochets.
							Point tileCoords = currentTileMapGroup.GetTileCoords(this.mLatchTile);
							int tileIndex = currentTileMapGroup.GetTileIndex(tileCoords.X, tileCoords.Y + 1);
							if (currentTileMapGroup.GetPassable(tileIndex) && vectorFromAngle.Y <= 0f)
							{
								RectangleF bounds = currentTileMapGroup.GetBounds(this.mLatchTile);
								flag2 = true;
								// The latch point moves to one unit above the tile's bottom edge
								// and is cut to whole units. The length is then worked out again,
								// so LATCH starts from the true distance.
								this.mLatchPosition.Y = bounds.Bottom - 1f;
								this.mLatchPosition.Y = (int)this.mLatchPosition.Y;
								this.mLatchPosition.X = (int)this.mLatchPosition.X;
								this.mCurrentLength = (this.mLatchPosition - position).Length();
								this.mState = THGrappleSubState.LATCH;
								THTrace.GrappleLatch();
								this.mLatchSound.Play();
							}
							if (!flag2)
							{
								this.mRicochetSound.Play();
								DalviLin.GetGameplay().GetEffectsManager().StartExplosion("GrappleRicochet", this.mLatchPosition, null, null, THAllegiance.NONE);
							}
						}
						this.mTipSprite.PlayAnimation("GrappleClose", true);
						this.mExpanding = false;
					}
					else
					{
						// Pitch falls linearly with length: at 42 of 84 it is -0.25, and at full
						// length it is -0.5.
						float interp = this.mCurrentLength / THGrapple.MAX_GRAPPLE_LATCH_LENGTH;
						this.mPitch = MathHelper.Lerp(0f, -0.5f, interp);
						this.mFireSoundEffect.SetPitch(this.mPitch);
					}
				}
				else
				{
					// Pulling back reached zero, so the shot ends and the trigger can fire again.
					this.mIsFiring = false;
				}
				break;
			}
			// The length follows the character's movement as the distance to the fixed latch
			// point, and the beam is aimed back along that line.
			case THGrappleSubState.LATCH:
			{
				Vector2 vector = this.mLatchPosition - position;
				this.mCurrentLength = vector.Length();
				vector.Normalize();
				float angleFromVector = THUtil.GetAngleFromVector(vector);
				this.mTipSprite.SetAngle(angleFromVector);
				this.UpdateLaser(elapsedFrames, position, angleFromVector, character);
				break;
			}
			// Does the same as LATCH; the states differ only in how other members treat them.
			case THGrappleSubState.SWING:
			{
				Vector2 vector2 = this.mLatchPosition - position;
				this.mCurrentLength = vector2.Length();
				vector2.Normalize();
				float angleFromVector2 = THUtil.GetAngleFromVector(vector2);
				this.mTipSprite.SetAngle(angleFromVector2);
				this.UpdateLaser(elapsedFrames, position, angleFromVector2, character);
				break;
			}
			}
			// Visibility comes only from the length, whatever the state.
			if ((double)this.mCurrentLength > 0.0)
			{
				this.mLaser.SetVisible(true);
				this.mTipSprite.SetVisible(true);
			}
			else
			{
				this.mLaser.SetVisible(false);
				this.mTipSprite.SetVisible(false);
			}
			return this.mIsFiring;
		}

		/// <summary>
		/// The beam runs from a point 8 units short of the full length back to the muzzle, and the
		/// tip is placed 1 unit before that point. For a length of 50 the beam ends at 42 and the
		/// tip sits at 41. Lengths of 8 or less clamp to 0.01, which keeps the tip at the muzzle.
		/// </summary>
		internal void UpdateLaser(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
		{
			Matrix.CreateRotationZ(muzzleAngle);
			float num = this.mCurrentLength - 8f;
			if (num <= 0f)
			{
				num = 0.01f;
			}
			Vector2 vectorFromAngle = THUtil.GetVectorFromAngle(muzzleAngle);
			this.mLaser.SetStartPos(muzzlePos + vectorFromAngle * num);
			this.mLaser.SetEndPos(muzzlePos);
			this.mLaser.Update(elapsedFrames, character);
			this.mTipSprite.Update(elapsedFrames);
			this.mTipSprite.SetPosition(muzzlePos + vectorFromAngle * (num - 1f));
		}

		/// <summary>
		/// The laser draws through its own path. The tip is then drawn in a separate batch using
		/// the sprite effect's DefaultTechnique with point sampling.
		/// </summary>
		public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
		{
			this.mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
			DalviLin.mGame.GetSpriteEffect().CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["DefaultTechnique"];
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetSpriteEffect(), null);
			this.mTipSprite.Draw(spriteBatch);
			spriteBatch.End();
		}

		public override void DrawFG(SpriteBatch spriteBatch, THCamera camera)
		{
		}

		private THSprite mTipSprite;

		private THLaser mLaser;

		private THGrappleSubState mState;

		private THSoundEffect mLatchSound;

		private THSoundEffect mRicochetSound;

		private THSoundEffect mDetachSound;

		private const float PUSHBACK_MULTIPLIER = 0.25f;

		private const float TIP_MIDPOINT = 8f;

		private const float LENGTH_PER_FRAME = 7f;

		private const float NUM_FRAMES = 12f;

		public const float MIN_GRAPPLE_SWING_LENGTH = 12f;

		public const float MAX_GRAPPLE_LATCH_LENGTH = 84f;

		public const float MAX_GRAPPLE_SWING_LENGTH = 66f;

		private float mPitch;

		/// <summary>
		/// Distance from the muzzle to the tip along the cable; zero means fully retracted and
		/// hidden.
		/// </summary>
		private float mCurrentLength;

		/// <summary>
		/// World point the hook holds in LATCH and SWING; it is set only when a tile hit happens.
		/// </summary>
		private Vector2 mLatchPosition;

		private int mLatchTile;

		/// <summary>
		/// True while the tip is moving outward in FIRE; false while it pulls back.
		/// </summary>
		private bool mExpanding;
	}
}
