/*
 * Drives a patrolling ground enemy that crawls back and forth between two ledge or wall limits
 * found once at spawn, pausing at each end before turning round. Each unpaused, non-knockback
 * update first refreshes the aggro timer and shot cooldown, then looks for the target enemy, and
 * finally runs one step of a state machine. Once the target is seen, the crawler speeds up, faces
 * it, and either stays low or rises to stand, depending on which muzzle height lines up with the
 * target. From there it fires three-shot volleys with the weapon fetched in OnRoomEnter. It
 * returns to patrolling once the aggro timer runs out.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using RectangleF = System.Drawing.RectangleF;

namespace WelveRex
{
	[THFactory(typeof(THSiltCrawler))]
	class THSiltCrawler : THNPC
	{
		/// <summary>
		/// CRAWL and IDLE form the patrol; TOUPRIGHT and TOCRAWL wait for their transition
		/// animation, the two AGGRO states wait for cooldown and a sighting, and the two ATTACK
		/// states fire a volley.
		/// </summary>
		private enum THSiltCrawlerState
		{
			CRAWL,
			IDLE,

			TOUPRIGHT,
			AGGROUPRIGHT,
			ATTACKUPRIGHT,
			TOCRAWL,
			AGGROCRAWL,
			ATTACKCRAWL
		}

		THSiltCrawlerState mState;
		THWeapon mWeapon;
		const int SHOTS_PER_VOLLEY = 3;
		/// <summary>
		/// Counts down once per shot and is reset to SHOTS_PER_VOLLEY each time a volley starts.
		/// </summary>
		int mShotsRemaining = SHOTS_PER_VOLLEY;
		const float FRAMES_PER_SHOT = 30;
		/// <summary>
		/// Set to 0 when a volley starts so the first shot fires on the next attack update; later
		/// shots are spaced FRAMES_PER_SHOT apart.
		/// </summary>
		float mFramesToNextShot;
		const float VISION_RANGE = 128.0f;
		const float ATTACK_RANGE_Y = 80.0f;
		const float WALK_SPEED = 1.0f;
		const float IDLE_FRAMES = 64.0f;
		const float AGGRO_SPEED_MULTIPLIER = 1.5f;
		const float AGGO_FRAMES = 120;
		const float PROJECTILE_RADIUS = 4.0f;
		const float CRAWL_MUZZLE_Y = -4.0f;
		const float STAND_MUZZLE_Y = -20.0f;

		/// <summary>
		/// Is 1.5 while aggro after a sighting, scaling both the walk speed and the idle timer; it
		/// goes back to 1 when mAggroTicks runs out.
		/// </summary>
		float mSpeedMultiplier = 1.0f;
		float mIdleFrames;
		float mCooldownFrames;

		/// <summary>
		/// Counts down from AGGO_FRAMES, and both a line-of-sight sighting and TakeDamage set it
		/// back to the full 120.
		/// </summary>
		float mAggroTicks;
		bool mIsAggro;

		/// <summary>
		/// X positions, not edge coordinates, filled by ComputePatrolBounds and used to end each
		/// crawl and to clamp knockback.
		/// </summary>
		float mLeftBound;
		float mRightBound;

		public THSiltCrawler(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null)
		{
			mSprite.PlayAnimation("Crawl", true);
			mFacing = THFacingDirs.Left;
			mVelocity.X = -WALK_SPEED;

			mSprite.SetPosition(position);
			ComputePatrolBounds();
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);

			// mWeapon is assigned only here, and the attack states call Fire and GetCoolDown on
			// it, so the room must be entered before any volley.
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("WalkerDroneProj");
		}

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THSiltCrawler", Create);
		}

		/// <summary>
		/// The map object and flip flags are ignored; the crawler always starts facing left.
		/// </summary>
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
			Vector2 position, bool flipH, bool flipV)
		{
			return new THSiltCrawler(content, npcData, position);
		}
		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
			// Being hit makes the crawler guard every direction for 120 frames, but the speed
			// boost only comes from a line-of-sight sighting in UpdateInternal.
			mIsAggro = true;
			mAggroTicks = AGGO_FRAMES;
			return base.TakeDamage(weapon, attacker, ref collisionResults);
		}
		private void EnterAggroUpright()
		{
			mSprite.PlayAnimation("ToUpright", true);
			mState = THSiltCrawlerState.TOUPRIGHT;
		}
		private void EnterAggroCrawl()
		{
			mSprite.PlayAnimation("Idle", false);
			mState = THSiltCrawlerState.AGGROCRAWL;
		}
		/// <summary>
		/// Steps 16 units at a time from the right edge of the collision rect until a point just
		/// above the floor line is solid, or a point just below is passable, a platform, or a
		/// filled line. It then does the same from the left edge. The bound is mPosition.X shifted
		/// by the same steps, so stopping after two right steps gives mRightBound = mPosition.X +
		/// 32.
		/// </summary>
		private void ComputePatrolBounds()
		{
			mSprite.SetPosition(mPosition);

			bool foundBounds = false;
			RectangleF testPointRect = GetWorldCollisionBounds().CreateBoundingRect();
			Vector2 testPoint = mPosition;

			while (!foundBounds)
			{
				if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
					testPointRect.Right, mPosition.Y - 1) ||
					DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
						testPointRect.Right, mPosition.Y + 1) ||
						DalviLin.GetGameplay().GetCurrentTileMapGroup().GetCollisionShape(
							testPointRect.Right, mPosition.Y + 1) == THTileCollisionShape.LINE_FILLED)
				{
					foundBounds = true;
				}
				else
				{
					testPointRect.X += 16;
					testPoint.X += 16;
				}
			}

			mRightBound = testPoint.X;

			foundBounds = false;
			testPointRect = GetWorldCollisionBounds().CreateBoundingRect();
			testPoint = mPosition;

			while (!foundBounds)
			{
				if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
					testPointRect.Left, mPosition.Y - 1) ||
					DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
						testPointRect.Left, mPosition.Y + 1) ||
						DalviLin.GetGameplay().GetCurrentTileMapGroup().GetCollisionShape(
							testPointRect.Left, mPosition.Y + 1) == THTileCollisionShape.LINE_FILLED)
				{
					foundBounds = true;
				}
				else
				{
					testPointRect.X -= 16;
					testPoint.X -= 16;
				}
			}

			mLeftBound = testPoint.X;
		}

		/// <summary>
		/// Staying low wins whenever the crawl muzzle (Y - 4) falls within the target's vertical
		/// extent padded by PROJECTILE_RADIUS. For example, with the target spanning 90 to 110 and
		/// Y = 120, the crawl muzzle at 116 is outside 86..114, but the standing muzzle at 100 is
		/// inside, so the crawler stands.
		/// </summary>
		private bool ShouldStandUp(THCollidable enemyBounds)
		{
			// Are we shooting the target if we crawl
			float crawlMuzzle = mPosition.Y + CRAWL_MUZZLE_Y;
			if (crawlMuzzle < enemyBounds.GetBottom() + PROJECTILE_RADIUS &&
				crawlMuzzle > enemyBounds.GetTop() - PROJECTILE_RADIUS)
			{
				return false;
			}
			else
			{
				// We are not shooting the target if we crawl, are we if we get up
				float standMuzzle = mPosition.Y + STAND_MUZZLE_Y;
				if (standMuzzle < enemyBounds.GetBottom() + PROJECTILE_RADIUS &&
				standMuzzle > enemyBounds.GetTop() - PROJECTILE_RADIUS)
				{
					return true;
				}
				else
				{
					// We are not targeting this thing with the gun at all, don't get up
					return false;
				}
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused)
			{
				if (mKnockback)
				{
					UpdateWalkingKnockback(elapsedFrames, false);
					// Knockback may push the crawler anywhere, so X is clamped to keep it between
					// its patrol bounds.
					mPosition.X = MathHelper.Clamp(mPosition.X, mLeftBound, mRightBound);
				}
				else
				{
					if (mFacing == THFacingDirs.Right)
					{
						// Velocity is rebuilt from facing every frame, but only the CRAWL state
						// adds it to the position.
						mVelocity.X = WALK_SPEED * mSpeedMultiplier;
					}
					else
					{
						mVelocity.X = -WALK_SPEED * mSpeedMultiplier;
					}

					mAggroTicks -= elapsedFrames;
					// When aggro expires, the speed boost and the animation time stretch are
					// undone together.
					if (mAggroTicks <= 0)
					{
						mAggroTicks = 0;
						mIsAggro = false;
						mSpeedMultiplier = 1;
						mSprite.SetTimeStretch(1);
					}

					mCooldownFrames -= elapsedFrames;
					if (mCooldownFrames <= 0)
					{
						mCooldownFrames = 0;
					}

					THCharacter targetEnemy = GetTargetEnemy();
					Vector2 difference = Vector2.UnitX;
					THCollidable bounds = new THCollidable();
					bool seesEnemy = false;
					Vector2 muzzleOrigin = mSprite.GetAttachmentPoint("Muzzle0");
					if (targetEnemy != null && targetEnemy.IsAlive())
					{
						bounds = targetEnemy.GetWorldHurtBounds();
						difference = bounds.GetCenter() - GetWorldCollisionBounds().GetCenter();
						float distance = difference.Length();

						// Distance is measured between the two bodies' centres; a target beyond
						// 128 units is never seen.
						if (distance <= VISION_RANGE)
						{
							// Outside aggro, a target counts only when it is on the side the
							// crawler faces; during aggro it counts on either side.
							bool guardFacing = false;
							if (mIsAggro)
							{
								guardFacing = true;
							}
							else if (mFacing == THFacingDirs.Right && difference.X >= 0)
							{
								guardFacing = true;
							}
							else if (mFacing == THFacingDirs.Left && difference.X < 0)
							{
								guardFacing = true;
							}

							if (guardFacing)
							{
								// The ray is cast from the Muzzle0 attachment point, and a null
								// result means terrain blocks the target.
								float? t = THAIComponent.HasLineOfSight(muzzleOrigin, distance, DalviLin.GetGameplay().GetCurrentTileMapGroup(), bounds);
								if (t != null)
								{
									seesEnemy = true;
									mSpeedMultiplier = AGGRO_SPEED_MULTIPLIER;
									// The stretch of 1/1.5 makes the animation run in step with
									// the 1.5 times faster movement.
									mSprite.SetTimeStretch(1.0f / AGGRO_SPEED_MULTIPLIER);
									mIsAggro = true;
									mAggroTicks = AGGO_FRAMES;
									if (difference.X >= 0)
									{
										mFacing = THFacingDirs.Right;
									}
									else if (difference.X < 0)
									{
										mFacing = THFacingDirs.Left;
									}
								}
							}
						}
					}

					// Update State
					switch (mState)
					{
						// Both patrol states react to a sighting the same way: they choose upright
						// or low aggro by muzzle alignment.
						case THSiltCrawlerState.CRAWL:
							mPosition += mVelocity * elapsedFrames;
							if (seesEnemy)
							{

								if (ShouldStandUp(bounds))
								{
									EnterAggroUpright();
								}
								else
								{
									EnterAggroCrawl();
								}
							}
							else
							{
								GetWorldCollisionBounds().CreateBoundingRect();
								if (mFacing == THFacingDirs.Right)
								{
									if (mPosition.X >= mRightBound)
									{
										mPosition.X = mRightBound;
										// The X position is snapped to the bound, so overshoot
										// from a large elapsedFrames does not carry into the next
										// crawl.
										mState = THSiltCrawlerState.IDLE;

										mSprite.PlayAnimation("Idle", true);
									}
								}
								else if (mFacing == THFacingDirs.Left)
								{
									if (mPosition.X <= mLeftBound)
									{
										mPosition.X = mLeftBound;
										mState = THSiltCrawlerState.IDLE;

										mSprite.PlayAnimation("Idle", true);
									}
								}
							}
							break;
						case THSiltCrawlerState.IDLE:
							if (seesEnemy)
							{

								if (ShouldStandUp(bounds))
								{
									EnterAggroUpright();
								}
								else
								{
									EnterAggroCrawl();
								}
							}
							else
							{
								mIdleFrames += elapsedFrames;
								// The wait scales with the speed multiplier: at 1 it takes 64
								// frames, and at 1.5 it takes about 43.
								if (mIdleFrames * mSpeedMultiplier >= IDLE_FRAMES)
								{
									mIdleFrames = 0;
									mState = THSiltCrawlerState.CRAWL;
									if (mFacing == THFacingDirs.Right)
									{
										mFacing = THFacingDirs.Left;
									}
									else
									{
										mFacing = THFacingDirs.Right;
									}
									mSprite.PlayAnimation("Crawl", true);
								}
							}
							break;
						case THSiltCrawlerState.TOUPRIGHT:
							if (mSprite.IsFinished())
							{
								mState = THSiltCrawlerState.AGGROUPRIGHT;
								mSprite.PlayAnimation("IdleUpright", true);
							}
							break;
						case THSiltCrawlerState.AGGROCRAWL:
							// Once aggro ends the crawler heads back to the patrol through
							// TOCRAWL, even though it is already low.
							if (mAggroTicks > 0)
							{
								// When the target moves out of line with the crawl muzzle but
								// lines up with the standing one, the crawler rises instead of
								// firing.
								if (mCooldownFrames <= 0 & seesEnemy)
								{
									if (!ShouldStandUp(bounds))
									{
										mShotsRemaining = SHOTS_PER_VOLLEY;
										mFramesToNextShot = 0;
										mState = THSiltCrawlerState.ATTACKCRAWL;
									}
									else
									{
										EnterAggroUpright();
									}
								}
							}
							else
							{
								mState = THSiltCrawlerState.TOCRAWL;
								mSprite.PlayAnimation("ToCrawl", true);
							}
							break;
						case THSiltCrawlerState.AGGROUPRIGHT:
							if (mAggroTicks > 0)
							{
								if (mCooldownFrames <= 0 & seesEnemy)
								{
									if (ShouldStandUp(bounds))
									{
										mShotsRemaining = SHOTS_PER_VOLLEY;
										mFramesToNextShot = 0;
										mState = THSiltCrawlerState.ATTACKUPRIGHT;
									}
									else
									{
										mState = THSiltCrawlerState.TOCRAWL;
										mSprite.PlayAnimation("ToCrawl", true);
									}
								}
							}
							else
							{
								mState = THSiltCrawlerState.TOCRAWL;
								mSprite.PlayAnimation("ToCrawl", true);
							}
							break;
						case THSiltCrawlerState.TOCRAWL:
							if (mSprite.IsFinished())
							{
								mState = THSiltCrawlerState.CRAWL;
								mSprite.PlayAnimation("Crawl", true);
							}
							break;
						case THSiltCrawlerState.ATTACKUPRIGHT:
						case THSiltCrawlerState.ATTACKCRAWL:
							if (mShotsRemaining > 0)
							{
								mFramesToNextShot -= elapsedFrames;
								if (mFramesToNextShot <= 0)
								{
									// Fire!
									if (mState == THSiltCrawlerState.ATTACKUPRIGHT)
									{
										mSprite.PlayAnimation("FireUpright", true);
									}
									else
									{
										mSprite.PlayAnimation("Fire", true);
									}
									// The aim is chosen by the hero's X rather than the target
									// enemy's: 0 degrees to the right and 180 to the left.
									if (DalviLin.GetGameplay().GetHero().GetPosition().X >= mPosition.X)
									{

										mWeapon.Fire(this, "Muzzle0", GetAllegiance(), MathHelper.ToRadians(0));
									}
									else
									{
										mWeapon.Fire(this, "Muzzle0", GetAllegiance(), MathHelper.ToRadians(180));
									}

									// Adding to the counter keeps the leftover frames, so shots
									// stay 30 frames apart on average even with uneven frame
									// steps.
									mFramesToNextShot += FRAMES_PER_SHOT;
									mShotsRemaining--;
								}
							}
							else
							{
								// Cooldown starts only after the last fire animation has finished,
								// and its length comes from the weapon.
								if (mSprite.IsFinished())
								{
									mCooldownFrames = mWeapon.GetCoolDown();
									if (mState == THSiltCrawlerState.ATTACKUPRIGHT)
									{
										mSprite.PlayAnimation("IdleUpright", true);
										mState = THSiltCrawlerState.AGGROUPRIGHT;
									}
									else
									{
										mSprite.PlayAnimation("Idle", true);
										mState = THSiltCrawlerState.AGGROCRAWL;
									}
								}
							}
							break;
					}

					// The art faces left, so a right-facing crawler is drawn flipped horizontally.
					if (mFacing == THFacingDirs.Left)
					{
						mSprite.SetFlip(SpriteEffects.None);
					}
					else
					{
						mSprite.SetFlip(SpriteEffects.FlipHorizontally);
					}
				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
