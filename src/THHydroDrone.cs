/*
 * Defines a flying enemy that stays inside the volumetric-sound region it was placed in and moves
 * to a point FIRE_Y above a target, then shoots at a 90° angle once aligned. Outside FIRE, each
 * frame picks a move target from the enemy position: either its own position (stay put) or the
 * hover point. In IDLE, any different target switches to WALK. WALK moves at a fixed speed through
 * tile collision and then clamps to the region. FIRE waits for a FIRE-flagged frame, shoots,
 * starts the weapon cooldown and returns to IDLE. While damage-stunned the drone only takes
 * knockback, still clamped. mWeapon is set in OnRoomEnter, before any shot uses it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	// THHydroDrone
	// Flying drone confined to its water volume that hovers above a target and fires downward
	[THFactory(typeof(THHydroDrone))]
	class THHydroDrone : THPowerCollectorDrone
	{
		private enum THHydroDroneState
		{
			IDLE,
			WALK,
			FIRE
		}

		/// <summary>
		/// World units per frame; WALK stops once the remaining distance fits in one step.
		/// </summary>
		private const float SPEED = 2.0f;
		/// <summary>
		/// Aggro box measured from the muzzle to the target's hurt-bounds center: |dx| &lt; 80 and
		/// 0 &lt; dy &lt; 120.
		/// </summary>
		private const float AGGRO_X = 80.0f;
		private const float AGGRO_Y = 120.0f;

		private THHydroDroneState mState = THHydroDroneState.IDLE;

		private RectangleF mMovementBounds;

		/// <summary>
		/// FIRE_X is the horizontal alignment needed to shoot; FIRE_Y is the height above the
		/// target the drone moves to.
		/// </summary>
		private const float FIRE_X = 8.0f;
		private const float FIRE_Y = 96.0f;

		/// <summary>
		/// Counts down only outside FIRE; a shot needs it at or below zero, and each shot resets it
		/// to the weapon's cooldown.
		/// </summary>
		private float mCoolDownTicks = 0.0f;

		protected THSprite mTurbineSprite;

		private THWeapon mWeapon;

		public THHydroDrone(
			ContentManager content,
			THNPCData npcData,
			Vector2 position,
			THMapObject mapObject)
			: base(content, npcData, position)
		{
			mSprite.PlayAnimation("Idle", true);

			mTurbineSprite = new THSprite(((THSprite)mSprite).GetSpriteData(), ((THSprite)mSprite).GetTexture());
			mTurbineSprite.PlayAnimation("Turbines", true);

			// The turbine sprite shares the body's sprite data and texture and is attached at the
			// body's "Turbines" attachment point.
			int groupIndex = mSprite.GetAttachmentIndex("Turbines");

			((THSprite)mSprite).AttachSprite(mTurbineSprite, groupIndex);

			mPosition = position;
			mSprite.SetPosition(position);
			mVelocity = Vector2.Zero;

			// Find movement bounds
			IList<THMapObject> volSounds = DalviLin.GetGameplay().GetCurrentRoom().GetVolumetricSoundObjects();
			// The first volumetric sound region containing the spawn point becomes the movement
			// area, shrunk by Inflate(-8, -8).
			foreach (THMapObject volSound in volSounds)
			{
				RectangleF bounds = volSound.GetBounds();
				if (bounds.Contains(position))
				{
					mMovementBounds = bounds;
					mMovementBounds.Inflate(-8.0f, -8.0f);

					break;
				}
			}
		}

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THHydroDrone", Create);
		}

		// Creates the item object according to the data in the map editor
		public static THNPC Create(
			ContentManager content,
			THMapObject mapObject,
			THNPCData npcData,
			Vector2 position,
			bool flipH,
			bool flipV)
		{
			return new THHydroDrone(content, npcData, position, mapObject);
		}

		// Called when the player enters the room that this character is in
		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);

			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("HydroDroneProj");
		}

		private void EnterIdle()
		{
			mVelocity = Vector2.Zero;
			mState = THHydroDroneState.IDLE;
		}

		private void EnterWalk()
		{
			mVelocity = Vector2.Zero;

			mState = THHydroDroneState.WALK;

			mSprite.PlayAnimation("Walk", false);
		}

		private void Fire()
		{
			mState = THHydroDroneState.FIRE;
			mSprite.PlayAnimation("Fire", true);
		}

		private void ClampToMovementBounds()
		{
			// Clamps each axis separately into the movement area.
			if (mPosition.X < mMovementBounds.X)
			{
				mPosition.X = mMovementBounds.X;
			}
			else if (mPosition.X > mMovementBounds.Right)
			{
				mPosition.X = mMovementBounds.Right;
			}

			if (mPosition.Y < mMovementBounds.Y)
			{
				mPosition.Y = mMovementBounds.Y;
			}
			else if (mPosition.Y > mMovementBounds.Bottom)
			{
				mPosition.Y = mMovementBounds.Bottom;
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{

			if (mIsAlive && !mPaused)
			{
				// While stunned, knockback moves the drone, but it is still pulled back into its
				// area.
				if (mDamageStunFrames > 0.0f)
				{
					// On top of base behavior
					UpdateFlyingKnockback(elapsedFrames, false, false);
					ClampToMovementBounds();
				}
				else
				{
					GeneratePower(elapsedFrames);

					// Defaulting to the current position means "no movement" unless a target is
					// chosen below.
					Vector2 moveTarget = mPosition;

					THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

					// Compute next position
					if (mState != THHydroDroneState.FIRE)
					{
						mCoolDownTicks -= elapsedFrames;

						THCharacter enemy = GetTargetEnemy();

						if (enemy != null)
						{
							Vector2 muzzlePosition = mSprite.GetAttachmentPoint("Muzzle0");

							THCollidable hurtBounds = enemy.GetWorldHurtBounds();
							Vector2 target = hurtBounds.GetCenter();

							// Calculate desired firing position
							Vector2 diff = target - muzzlePosition;
							// Check if player is in range
							if (Math.Abs(diff.X) < AGGRO_X && diff.Y > 0.0f && diff.Y < AGGRO_Y)
							{
								if (THAIComponent.HasLineOfSight(muzzlePosition, AGGRO_Y, tileMapGroup, enemy.GetWorldCollisionBounds()).HasValue)
								{
									if (Math.Abs(diff.X) < FIRE_X && mCoolDownTicks <= 0.0f)
									{
										Fire();
									}
									else
									{
										moveTarget = target + new Vector2(0.0f, -FIRE_Y);
									}
								}
							}
						}
					}


					switch (mState)
					{
						case THHydroDroneState.IDLE:
							// EnterWalk only switches state; the first step is taken next frame.
							if (moveTarget != mPosition)
							{
								EnterWalk();
							}
							break;
						case THHydroDroneState.WALK:
							Vector2 translation = moveTarget - mPosition;
							float dist = translation.Length();

							// Example: at speed 2 and one elapsed frame, a target within 2 units
							// ends the walk without a final step. Losing the target makes
							// moveTarget equal mPosition, which also stops here.
							if (dist <= SPEED * elapsedFrames)
							{
								mSprite.PlayAnimation("Idle", true);
								EnterIdle();
							}
							else
							{
								Vector2 dir = translation / dist;

								mVelocity = dir * SPEED;

								THCollisionResults results;

								THCollidable cBounds = GetLocalCollisionBounds();
								RectangleF rect = cBounds.CreateBoundingRect();

								// Collision directions are not used; only the new position is
								// kept, and then it is clamped.
								THRectanglePhysics.ComputeCollision(
									DalviLin.GetGameplay().GetCurrentTileMapGroup(),
									mPosition,
									rect,
									mVelocity,
									elapsedFrames,
									false,
									true,
									out results);

								mPosition = results.mNewPosition;

								ClampToMovementBounds();
							}
							break;
						case THHydroDroneState.FIRE:
							// Checks flags only when the key frame has just changed, so each FIRE
							// frame shoots once.
							if (mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex())
							{
								THFrameData frame = ((THSprite)mSprite).GetCurrentFrame();

								if ((frame.mFrameFlags & THFrameFlags.FIRE) != 0)
								{
									mWeapon.Fire(this, "Muzzle0", this.GetAllegiance(), MathHelper.ToRadians(90.0f));

									// Idle is queued for the sprite while EnterIdle switches the
									// state immediately.
									mSprite.QueueAnimation("Idle", 0);

									mCoolDownTicks = mWeapon.GetCoolDown();

									EnterIdle();
								}
							}
							break;
					}

				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
