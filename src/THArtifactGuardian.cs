/*
 * Defines a hovering enemy that waits until it sees its target, then chases a point beside that
 * target and shoots when it is level with it. Create builds it only when the current save reports
 * the Amashilama; otherwise it returns null. UpdateInternal runs a GUARD → AGGRO ⇄ FIRE state
 * machine. Each frame's sight test refreshes mEnemyPosition, and movement, turning and firing all
 * aim at that stored point, so after losing sight the guardian keeps heading for where the target
 * was last seen. The projectile itself is launched by a FIRE-flagged animation frame, not by the
 * state change. A light sprite follows mPosition and is drawn in the lighting pass.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	// THArtifactGuardian
	// Hovering guardian that closes in on a sighted target and fires at it.
	// Only appears if the player has the Amashilama; otherwise nothing is created.
	[THFactory(typeof(THArtifactGuardian))]
	class THArtifactGuardian : THNPC
	{
		/// <summary>
		/// Velocity grows by ACCELERATION per elapsed frame and its length is capped at MAX_SPEED,
		/// so flying straight from rest it reaches full speed after 25 frames (1.25 / 0.05).
		/// </summary>
		private const float MAX_SPEED = 1.25f;
		private const float ACCELERATION = 0.05f;
		private const float TRACE_HEAD_HEIGHT = 33.0f;
		/// <summary>
		/// Largest vertical gap between the muzzle and the last seen enemy position at which a shot
		/// may start.
		/// </summary>
		private const float FIRING_RANGE = 12.0f;
		private const float VISION_RANGE = 192.0f;
		/// <summary>
		/// The chase point is moved this far horizontally off the enemy, toward the guardian's
		/// side, so it closes in beside the target rather than onto it.
		/// </summary>
		private const float MIN_X_DISTANCE = 64.0f;

		private enum THArtifactGuardianState
		{
			GUARD,
			AGGRO,
			FIRE
		};

		private const int FIRE_FRAME = 3;
		/// <summary>
		/// Frames the shot cooldown restarts at after each Fire animation; it counts down only in
		/// AGGRO, so the first shot comes more than 20 frames after aggro begins.
		/// </summary>
		private const float FIRING_RATE = 20.0f;
		private float mROFCounter = FIRING_RATE;

		private THArtifactGuardianState mState = THArtifactGuardianState.GUARD;

		private float mElapsedFrames = 0.0f;

		private THWeapon mWeapon;

		/// <summary>
		/// True while the Turn animation plays; facing flips only when it finishes, and firing is
		/// blocked meanwhile.
		/// </summary>
		private bool mTurning = false;

		private const float LIGHT_INTENSITY = 1.0f;
		private static Color LIGHT_COLOR = new Color(200, 225, 255);
		private static Color LIGHT_GLOW_COLOR = new Color(200, 225, 255);
		private const float LIGHT_GLOW_INTENSITY = 0.5f;
		private const float LIGHT_RADIUS_INTENSITY = 0.5f;
		private const float LIGHT_RADIUS_SCALE = 0.25f;

		private THSprite mLightRadiusSprite = null;

		/// <summary>
		/// Last point where the target was seen, written only when the sight test passes; leaving
		/// GUARD needs a sighting, so AGGRO always starts with a real value.
		/// </summary>
		private Vector2 mEnemyPosition = Vector2.Zero;

		public THArtifactGuardian(
			ContentManager content,
			THNPCData npcData,
			Vector2 position,
			bool flipH)
			: base(content, npcData, position, null)
		{
			mSprite.PlayAnimation("Idle", true);

			mPosition = position;
			mSprite.SetPosition(position);
			mVelocity = Vector2.Zero;
			if (flipH)
				this.mFacing = THFacingDirs.Left;
			else
				mFacing = THFacingDirs.Right;

			mSprite.SetFacing(this.mFacing);

			mLightRadiusSprite = new THSprite(content, "Content/Art/Sprites/Packed/Lights.xml");

			mLightRadiusSprite.SetScale(new Vector2(LIGHT_RADIUS_SCALE, LIGHT_RADIUS_SCALE));
			mLightRadiusSprite.SetTint(LIGHT_COLOR * LIGHT_RADIUS_INTENSITY);
			mLightRadiusSprite.PlayAnimation("LightRadius", true);

			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ArtifactGuardianProj");
		}

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THArtifactGuardian", Create);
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
			if (DalviLin.mGame.GetCurrentSave().GetHasAmashilama())
			{
				return new THArtifactGuardian(content, npcData, position, flipH);
			}
			return null;
		}

		// Called when the player enters the room that this character is in
		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);

			// Fetched again on every room entry, replacing the weapon taken in the constructor.
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ArtifactGuardianProj");
		}

		// Update this agent
		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused)
			{
				// Knockback replaces all AI for the frame, so state, cooldown and turning are
				// frozen until it ends.
				if (mKnockback)
				{
					UpdateFlyingKnockback(elapsedFrames, false, false);
				}
				else
				{
					THCharacter enemy = GetTargetEnemy();

					Vector2 closestDist = Vector2.Zero;
					bool enemyInViewFrustum = false;
					if (enemy != null)
					{
						closestDist = enemy.GetWorldHurtBounds().mCenter - mPosition;

						float len = closestDist.Length();

						Vector2 eyePos = mSprite.GetAttachmentPoint("EyePos");
						// Sighting needs three things: the target within VISION_RANGE, on the side
						// being faced (equal X counts as right), and a clear line from EyePos. A
						// target 100 units to the left is not seen while facing right, even with a
						// clear line.
						if (len <= VISION_RANGE)
						{
							if ((closestDist.X < 0.0f && mFacing == THFacingDirs.Left) || (closestDist.X >= 0.0f && mFacing == THFacingDirs.Right))
							{
								if (THAIComponent.HasLineOfSight(eyePos, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), enemy.GetWorldCollisionBounds()).HasValue)
								{
									enemyInViewFrustum = true;
									mEnemyPosition = enemy.GetWorldCollisionBounds().GetCenter();
								}
							}
						}
					}

					// From here on only the stored position matters, whether or not the target was
					// seen this frame.
					closestDist = mEnemyPosition - mPosition;
					float aggroDist = closestDist.Length();

					switch (mState)
					{
						case THArtifactGuardianState.GUARD:
							if (enemyInViewFrustum)
							{
								mState = THArtifactGuardianState.AGGRO;
							}
							break;
						case THArtifactGuardianState.AGGRO:
							{
								mElapsedFrames += elapsedFrames;

								// General Movement
								Vector2 muzzlePos = mSprite.GetAttachmentPoint("Muzzle0");
								Vector2 ePos = mEnemyPosition;

								// Example: enemy at X=300 and muzzle at X=400 gives a chase point
								// at X=364, so the guardian stops 64 units away on its own side.
								if (ePos.X < muzzlePos.X)
									ePos.X += MIN_X_DISTANCE;
								else
									ePos.X -= MIN_X_DISTANCE;

								Vector2 desiredDir = ePos - muzzlePos;

								// A zero vector cannot be normalized, so acceleration is skipped
								// when the muzzle is already on the chase point.
								if (desiredDir != Vector2.Zero)
								{
									// Normalized Direction vector
									Vector2 dV = desiredDir;
									dV.Normalize();

									// Calculate Accel Vector
									Vector2 acl = dV * ACCELERATION * elapsedFrames;

									// Add acceleration
									mVelocity += acl;

									// Clamp Velocity
									float actualMaxSpeed = MathHelper.Min(MAX_SPEED, mVelocity.Length());
									// Rescales the velocity to min(MAX_SPEED, its length); the
									// zero check avoids normalizing a zero vector. Example: (1.2,
									// 0.4) has length ≈1.265 and becomes length 1.25 in the same
									// direction.
									if (actualMaxSpeed != 0.0f)
									{
										Vector2 normalized = Vector2.Normalize(mVelocity);

										// Apply Velocity
										mVelocity = normalized * actualMaxSpeed;
									}
								}

								if (elapsedFrames > 0.0f)
								{
									THCollisionResults results;
									bool collided = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
										mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, true, out results);
									mPosition = results.mNewPosition;

									if (collided)
									{
										// A wall hit turns the whole speed into vertical motion
										// with the old Y sign, and a Y sign of 0 leaves it
										// stopped. Example: (1, 0.5) becomes (0, ≈1.118). When
										// both axes hit, only this horizontal rule applies.
										if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
										{
											float magnitude = mVelocity.Length();
											mVelocity.X = 0.0f;
											mVelocity.Y = Math.Sign(mVelocity.Y) * magnitude;
										}

										else if ((results.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
										{
											float magnitude = mVelocity.Length();
											mVelocity.Y = 0.0f;
											mVelocity.X = Math.Sign(mVelocity.X) * magnitude;
										}
									}
								}

								// Direction change
								if (!mTurning)
								{
									// Starts a turn when the last seen point is behind the body
									// position.
									if ((mEnemyPosition.X < mPosition.X && mFacing == THFacingDirs.Right) ||
										((mEnemyPosition.X >= mPosition.X) && mFacing == THFacingDirs.Left))
									{
										mSprite.PlayAnimation("Turn", true);
										mTurning = true;
									}
								}
								else
								{
									if (mSprite.IsFinished())
									{
										if (mFacing == THFacingDirs.Left)
											SetFacing(THFacingDirs.Right);
										else
											SetFacing(THFacingDirs.Left);

										mSprite.PlayAnimation("Idle", true);

										mTurning = false;
									}
								}

								// Firing
								mROFCounter -= elapsedFrames;
								// Once expired, the counter is held at 0 and the shot conditions
								// are retested every frame until a shot starts.
								if (mROFCounter < 0.0f)
								{
									mROFCounter = 0.0f;

									float yDiff = Math.Abs(mEnemyPosition.Y - muzzlePos.Y);

									// A shot needs the target seen this frame, no turn in
									// progress, the vertical gap within FIRING_RANGE, and the
									// target on the side being faced.
									if (enemyInViewFrustum && !mTurning && (yDiff <= FIRING_RANGE) &&
										(((mEnemyPosition.X < mPosition.X) && mFacing == THFacingDirs.Left) ||
										((mEnemyPosition.X >= mPosition.X) && mFacing == THFacingDirs.Right)))
									{
										mSprite.PlayAnimation("Fire", true);
										mState = THArtifactGuardianState.FIRE;
									}
								}
							}
							break;
						case THArtifactGuardianState.FIRE:
							// No movement happens in FIRE; when the animation ends, chasing
							// resumes and the cooldown restarts.
							if (mSprite.IsFinished())
							{
								mSprite.PlayAnimation("Idle", true);
								mState = THArtifactGuardianState.AGGRO;
								mROFCounter = FIRING_RATE;
							}
							break;
					}

				}

				// Flip
				if (mFacing == THFacingDirs.Left)
					mSprite.SetFlip(SpriteEffects.FlipHorizontally);
				else
					mSprite.SetFlip(SpriteEffects.None);
			}

			// Runs outside the alive and paused check. A projectile is spawned on each newly
			// entered frame whose flags equal FIRE, at 0° when facing right and 180° when facing
			// left.
			THFrameData frame = ((THSprite)mSprite).GetCurrentFrame();

			if (mSprite.IsNewFrame())
			{
				if (frame.mFrameFlags == THFrameFlags.FIRE)
					if (mFacing == THFacingDirs.Right)
						mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(0.0f));
					else if (mFacing == THFacingDirs.Left)
						mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(180.0f));
			}


			base.UpdateInternal(elapsedFrames);


			// Placed after the base update so the light matches this frame's position.
			mLightRadiusSprite.SetPosition(mPosition);
		}

		public override void DrawLighting(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			mLightRadiusSprite.Draw(spriteBatch);
		}

	}
}
