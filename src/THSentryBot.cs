/*
 * A hovering enemy with three variants, chosen by NPC name, that has two swivelling turrets and an
 * optional dangling tail. It stays idle until it sees an enemy within its aggro range or is hit by
 * an attacker. Either event records the enemy's position in mEnemyPosition and switches it to
 * ATTRACT. In ATTRACT it hovers above that last known position with a side-to-side sway, turns
 * both turrets toward it and fires them together on a timer. This class never sets mState back to
 * IDLE. Glitch and Die add variant-specific effects that go through the gameplay trace.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSentryBot))]
	class THSentryBot : THNPC
	{
		#region THSentryBotState enum
		/// <summary>
		/// IDLE has no case in UpdateInternal, so an idle bot does not move or fire.
		/// </summary>
		enum THSentryBotState
		{
			IDLE,
			ATTRACT,
		}
		#endregion
		#region THSentryBotType enum
		/// <summary>
		/// The names must match npcData.mName, because the constructor parses the name into this
		/// enum; Enum.Parse throws for a name that is not listed.
		/// </summary>
		enum THSentryBotType
		{
			SentryBot,
			SentryBot_Meta,
			Hoverbug
		}
		#endregion

		const float MAX_SPEED              = 2.0f;
		const float ACCELERATION           = 0.075f;
		const float BOUNCE_SPEED           = 3.0f;
		const float MIN_DISTANCE           = 80.0f;
		const int   NUM_TAIL_SEGS          = 6;
		const float TURRET_SPEED           = 5.0f;
		const float FIRING_RANGE           = 256.0f; //16 tiles
		const float FIRING_RATE            = 60.0f;
		const float STRAFE_RANGE           = 48.0f;
		const float STRAFE_RATE            = 120.0f;

		THWeapon          mWeapon;
		THSentryBotState  mState;

		THSpriteChain     mTail;
		THSprite          mLeftTurret;
		THSprite          mRightTurret;
		int               mLeftTurretIndex;
		int               mRightTurretIndex;

		/// <summary>
		/// This counts down only in ATTRACT, so the first shot comes one full firing interval after
		/// the bot becomes attracted.
		/// </summary>
		float             mROFCounter    = FIRING_RATE;
		/// <summary>
		/// The constructor overwrites this with the value that Create picks for the variant.
		/// </summary>
		float             mAggroRange    = FIRING_RANGE * 0.5f;
		float             mFiringRate    = FIRING_RATE;
		/// <summary>
		/// This accumulates for as long as the bot is attracted and sets the phase of the sway.
		/// </summary>
		float mStrafeTicks;

		Vector2           mEnemyPosition = Vector2.Zero;

		THSentryBotType mSentryBotType;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THSentryBot", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			if (npcData.mName == "Hoverbug")
			{
				// A Hoverbug gets an aggro range of 256 × 0.9375 = 240 and fires every 60 frames;
				// SentryBot_Meta gets 160 and fires every 15 frames; any other name gets 128 and
				// fires every 60 frames.
				return new THSentryBot(content, npcData, position, "Idle", "HoverbugProj", "Turret", FIRING_RANGE * 0.9375f, FIRING_RATE);
			}
			else if (npcData.mName == "SentryBot_Meta")
			{
				return new THSentryBot(content, npcData, position, "SentryBotIdle", "SentryBot_MetaProj", "SentryBotTurret", FIRING_RANGE * 0.625f, FIRING_RATE / 4);
			}
			return new THSentryBot(content, npcData, position, "SentryBotIdle", "SentryBotProj", "SentryBotTurret", FIRING_RANGE * 0.5f, FIRING_RATE);
        }

		public THSentryBot(ContentManager content, THNPCData npcData, Vector2 position, string idleAnim, string projName, string turretAnim, float aggroRange, float firingRate) : base(content, npcData, position, null)
		{
			// Any name that reaches this point but is not an enum member makes Enum.Parse throw.
			mSentryBotType = (THSentryBotType)Enum.Parse(typeof(THSentryBotType), npcData.mName, true);
			mSprite.PlayAnimation(idleAnim, true);

			mPosition                 = position;
			mSprite.SetPosition(position);

			mState                    = THSentryBotState.IDLE;
			mWeapon                   = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(projName);
			mAggroRange               = aggroRange;
			mFiringRate               = firingRate;

			int tailIndex = mSprite.GetAttachmentIndex("Tail0");
			// The tail is built only when the sprite has a Tail0 attachment point.
			if (tailIndex != -1)
			{
				Vector2 tailPos           = mSprite.GetAttachmentPoint(tailIndex);
				mTail                     = new THSpriteChain(tailPos, THSpriteChainType.UNIDIRECTIONAL, NUM_TAIL_SEGS);
				mTail.SetGravity(1.5f);
				mTail.SetInertialMultiplier(0.0f);

				for (int i = 0; i< NUM_TAIL_SEGS; i++)
				{
					THSprite tailSeg     = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
					tailSeg.PlayAnimation("SentryBotTailSeg", true);
					float segOffset      = tailSeg.GetVisualBounds().Height;

					// The first segment is offset by only half its height, so it sits closer to
					// the attachment point; a segment 8 high is offset by 4.
					if (i == 0)
					{
						segOffset        *= 0.5f;
					}

					mTail.SetSprite(tailSeg, new Vector2(0, segOffset), i);
				}

				// Straightening along UnitY lays the chain out in a straight line before it is
				// attached.
				mTail.Straighten(Vector2.UnitY, 1f);
				this.mSprite.AttachSprite(mTail, tailIndex);
			}

			mLeftTurretIndex = mSprite.GetAttachmentIndex("Muzzle1");
			mRightTurretIndex = mSprite.GetAttachmentIndex("Muzzle2");
			mLeftTurret      = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
			mLeftTurret.PlayAnimation(turretAnim, true);
			// The turrets start at 135 and 45 degrees, and UpdateTurrets then eases them toward
			// targets clamped to between 30 and 150 degrees.
			mLeftTurret.SetAngle(THUtil.DegreesToRadians(135));
			mRightTurret = new THSprite(mSprite.GetSpriteData(), mSprite.GetTexture());
			mRightTurret.PlayAnimation(turretAnim, true);
			mRightTurret.SetAngle(THUtil.DegreesToRadians(45));
			mSprite.AttachSprite(mLeftTurret, mLeftTurretIndex);
			mSprite.AttachSprite(mRightTurret, mRightTurretIndex);
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
			// The weapon is fetched again by name from the factory on each room entry.
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
		}

		public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
		{
			if (attacker != null)
			{
				// Being hit makes the bot attracted to the attacker's position even when that
				// attacker is out of range or out of sight; damage with a null attacker does not
				// change its state.
				mEnemyPosition = attacker.GetWorldCollisionBounds().GetCenter();
				mState = THSentryBotState.ATTRACT;
			}
			return base.TakeDamage(weapon, attacker, ref collisionResults);
		}
			

		public override void Glitch(THGlitchType glitchType)
		{
			base.Glitch(glitchType);

			if (mSentryBotType == THSentryBotType.SentryBot)
            {
				this.mSprite.PlayAnimation("Missingno", true);
				this.mTail.SetVisible(false);
				this.mLeftTurret.SetVisible(false);
				this.mRightTurret.SetVisible(false);
				DalviLin.GetGameplay().GetTrace().DoMissingNoGlitch();
			}
			else if (mSentryBotType == THSentryBotType.SentryBot_Meta)
            {
				DalviLin.GetGameplay().GetTrace().AddGlitchedFollower(this);
			}
		}

		public override void Die()
		{
			base.Die();

			if (mSentryBotType == THSentryBotType.SentryBot_Meta)
			{
				if (this.IsGlitched(THGlitchType.ADDRESS))
				{
					DalviLin.GetGameplay().GetTrace().RemoveGlitchedFollower(this);
				}
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused)
			{
				if (mKnockback)
				{
					this.UpdateFlyingKnockback(elapsedFrames, false, false);
				}
				else
				{
					DalviLinObject targetEnemy = null;
					targetEnemy = GetTargetEnemy();

					Vector2 vecDistance = Vector2.Zero;
					if (targetEnemy != null)
					{
						vecDistance = targetEnemy.GetWorldCollisionBounds().GetCenter() - mPosition;
						if (vecDistance.Length() <= mAggroRange)
						{
							// A non-null result from HasLineOfSight counts as a sighting; only
							// then is the position refreshed, so the bot keeps chasing the last
							// position it saw.
							if (THAIComponent.HasLineOfSight(GetWorldCollisionBounds().mCenter, mAggroRange, 
								DalviLin.GetGameplay().GetCurrentTileMapGroup(), targetEnemy.GetWorldCollisionBounds()) != null)
							{
								mEnemyPosition = targetEnemy.GetWorldCollisionBounds().GetCenter();
								mState = THSentryBotState.ATTRACT;
							}
						}
					}

					// Movement, aiming and the firing range check all use the stored position, not
					// the enemy's live position.
					vecDistance = mEnemyPosition - mPosition;
					switch (mState)
					{
						case THSentryBotState.ATTRACT:
						{
							mStrafeTicks += elapsedFrames;
							Vector2 v = -vecDistance;
							v.Normalize();
							float v2 = THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(v));
							v2 = MathHelper.Clamp(v2, 225, 315);
							v = THUtil.GetVectorFromAngle(THUtil.DegreesToRadians(v2));

							v *= MIN_DISTANCE;
							
							// The hover point is MIN_DISTANCE above the enemy, shifted sideways by
							// the sway.
							Vector2 target = mEnemyPosition;
							target.Y -= MIN_DISTANCE;

							// Here progress = sin(π × (ticks mod 120) / 120) runs 0 → 1 → 0, so
							// the X offset swings from -48 to +48 and back every 120 frames. At 60
							// ticks it is +48; at 30 ticks it is -48 + 96 × 0.707 ≈ +19.9.
							float strafeProgress = mStrafeTicks % STRAFE_RATE;
							strafeProgress /= STRAFE_RATE;
							strafeProgress *= (float)Math.PI;

							strafeProgress = (float)Math.Sin(strafeProgress);

							target.X += MathHelper.Lerp(-STRAFE_RANGE, STRAFE_RANGE, strafeProgress);
							
							Vector2 towardTarget = target - mPosition;
							if (towardTarget != Vector2.Zero)
							{
								Vector2 accelV = towardTarget;
								accelV.Normalize();
								// Each frame adds 0.075 × elapsed toward the target, and the
								// resulting velocity is rescaled so its speed never exceeds
								// MAX_SPEED.
								Vector2 acceleration = accelV * ACCELERATION * elapsedFrames;
								mVelocity += acceleration;

								float currentSpeed = Math.Min(MAX_SPEED, mVelocity.Length());
								// This guard keeps a zero-length velocity from being normalized.
								if (currentSpeed != 0)
								{
									Vector2 normVel = Vector2.Normalize(mVelocity);
									this.mVelocity = normVel * currentSpeed;
								}
							}
							else
							{
								// The bot stops dead once it is exactly at the target point.
								mVelocity = Vector2.Zero;
							}

							THCollisionResults collisionResults;
							// The tile collision check decides the final position and velocity, so
							// walls block the hover movement.
							THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
								GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames,
								false, true, out collisionResults);

							mPosition = collisionResults.mNewPosition;
							mVelocity = collisionResults.mNewVelocity;

							mSprite.SetPosition(mPosition);

							// Under a SEIZE hack the turrets stop turning but keep firing at their
							// current angles.
							if (!HasStatusHack(THHackEffectType.SEIZE))
							{
								UpdateTurrets(mEnemyPosition, elapsedFrames);
							}
							
							mROFCounter -= elapsedFrames;
							if (mROFCounter < 0.0f)
							{
								// When out of range, the counter holds at zero, so the bot fires
								// as soon as the stored position comes back within mAggroRange.
								mROFCounter = 0.0f;

								//fire
								if (vecDistance.Length() <= mAggroRange)
								{
									mWeapon.Fire(this, mLeftTurret, "Muzzle0", mAllegiance, mLeftTurret.GetAngle());
									mWeapon.Fire(this, mRightTurret, "Muzzle0", mAllegiance, mRightTurret.GetAngle());

									mROFCounter = mFiringRate;
								}
							}
						}
						break;
					}
				}
			}

			base.UpdateInternal(elapsedFrames);
		}

		/// <summary>
		/// Each turret turns toward the enemy by TURRET_SPEED degrees per elapsed frame and snaps
		/// to its clamped target once within 5.5 degrees. Because one frame's step of 5 is smaller
		/// than that tolerance, a turret cannot jump back and forth across its target. For example,
		/// at 45 degrees with a target of 100, one frame moves it to 50.
		/// </summary>
		internal void UpdateTurrets(Vector2 enemyPosition, float elapsedFrames)
		{
			Vector2 leftMuzzlePos = mSprite.GetAttachmentPoint(mLeftTurretIndex);
			Vector2 rightMuzzlePos = mSprite.GetAttachmentPoint(mRightTurretIndex);
			Vector2 leftTowardTarget = Vector2.Normalize(enemyPosition - leftMuzzlePos);
			Vector2 rightTowardTarget = Vector2.Normalize(enemyPosition - rightMuzzlePos);

			float leftTargetAngle = THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(leftTowardTarget));
			float rightTargetAngle = THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(rightTowardTarget));
			// Clamping both targets to between 30 and 150 degrees keeps the turrets within that
			// arc wherever the enemy is.
			leftTargetAngle = MathHelper.Clamp(leftTargetAngle, 30f, 150f);
			rightTargetAngle = MathHelper.Clamp(rightTargetAngle, 30f, 150f);

			float leftAngle = THUtil.RadiansToDegrees(mLeftTurret.GetAngle());
			float rightAngle = THUtil.RadiansToDegrees(mRightTurret.GetAngle());


			// The left and right turrets run the same logic, each from its own muzzle attachment
			// point.
			if (!THUtil.IsEqualFloat(leftAngle, leftTargetAngle, 5.5f))
			{
				if (leftAngle < leftTargetAngle)
				{
					leftAngle += elapsedFrames * TURRET_SPEED;
				}
				else
				{
					leftAngle -= elapsedFrames * TURRET_SPEED;
				}
			}
			else
			{
				leftAngle = leftTargetAngle;
			}
			mLeftTurret.SetAngle(THUtil.DegreesToRadians(leftAngle));

			if (!THUtil.IsEqualFloat(rightAngle, rightTargetAngle, 5.5f))
			{
				if (rightAngle < rightTargetAngle)
				{
					rightAngle += elapsedFrames * TURRET_SPEED;
				}
				else
				{
					rightAngle -= elapsedFrames * TURRET_SPEED;
				}
			}
			else
			{
				rightAngle = rightTargetAngle;			
			}
			mRightTurret.SetAngle(THUtil.DegreesToRadians(rightAngle));
		}
	}
}
