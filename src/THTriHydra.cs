/*
 * A stationary enemy that sleeps until the hero fires a tethered charge within hearing range, then
 * alternates between a cooldown and a three-muzzle volley. UpdateInternal runs a four-state
 * machine that follows the sprite's animations. AWAKEN waits for the Awaken clip to end, FIRE
 * shoots on frames flagged FIRE, and IDLE counts down the fire-rate timer. The weapon is fetched
 * by name from the weapon factory.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THTriHydra))]
	class THTriHydra : THNPC
	{
		enum THTriHydraState
		{
			SLEEP,
			AWAKEN,
			IDLE,
			FIRE,
		};

		/// <summary>
		/// Starts as SLEEP, the enum's zero value, because the constructor never sets it.
		/// </summary>
		THTriHydraState mState;

		THWeapon mWeapon;

		/// <summary>
		/// Frames of IDLE cooldown between volleys, and also the starting value of mROFCounter.
		/// </summary>
		const float FIRING_RATE = 24.0f;
		const int NUM_MUZZLES = 3;
		const float HEARING_RANGE = 256.0f;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THTriHydra", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THTriHydra(content, mapObject, npcData, position);
		}

		float mROFCounter = FIRING_RATE;

		public THTriHydra(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position)
			: base(content, npcData, position, null)
		{
			mSprite.PlayAnimation("Sleep", true);
			mSprite.SetPosition(position);
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			Vector2 cellPos = mPosition / 16.0f;

			if (mapObject.mFlipV)
			{
				mSprite.SetFlip(SpriteEffects.FlipVertically);
			}

			mSprite.SetAngle(THUtil.DegreesToRadians(mapObject.mRotation));
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("TriHydraGun");
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
			// Asks the factory again for a weapon of the current weapon's name, so room entry
			// installs whatever instance the factory now returns.
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
			{
				THCharacter target = GetTargetEnemy();
				Vector2 enemyVector = Vector2.Zero;
				Vector2 dirToEnemy = Vector2.Zero;
				// With no target this stays float.MaxValue, so neither range check can pass and
				// the hydra neither wakes nor attacks.
				float distToEnemy = float.MaxValue;

				if (target != null)
				{
					dirToEnemy = target.GetWorldHurtBounds().mCenter - mPosition;
					distToEnemy = dirToEnemy.Length();
				}

				switch (mState)
				{
					case THTriHydraState.SLEEP:
						{
							if (distToEnemy <= HEARING_RANGE)
							{
								THHero hero = target as THHero;

								if (hero != null && hero.IsFiring() && hero.GetMostRecentlyUsedItem() is THTetheredCharge)
								{
									mSprite.PlayAnimation("Awaken", true);

									PlayAdditionalSound("Roar", mPosition, 1.0f);

									mState = THTriHydraState.AWAKEN;
								}
							}
						}
						break;

					case THTriHydraState.IDLE:
						{
							mROFCounter -= elapsedFrames;

							if (mROFCounter < 0.0f)
							{
								// Clamping to zero means that once the cooldown has run out, the
								// range check is repeated on every update until a target comes
								// within 256 units.
								mROFCounter = 0.0f;

								if (distToEnemy <= HEARING_RANGE)
								{
									mSprite.PlayAnimation("Attack", true);

									mState = THTriHydraState.FIRE;
								}
							}
						}
						break;

					case THTriHydraState.AWAKEN:
						{
							if (mSprite.IsFinished())
							{
								mSprite.PlayAnimation("Attack", true);

								mState = THTriHydraState.FIRE;
							}
						}
						break;

					case THTriHydraState.FIRE:
						{
							// IsNewFrame keeps a FIRE-flagged frame from firing more than once
							// while it is shown. Each volley fires one shot per muzzle, Muzzle0 to
							// Muzzle2, at that attachment's angle.
							if (mSprite.IsNewFrame() && mSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
							{
								for (int i = 0; i < NUM_MUZZLES; ++i)
								{
									string muzzleName = "Muzzle" + i;
									float angle;
									Vector2 firingPos;
									mSprite.GetAttachmentPointAndAngle(muzzleName, out firingPos, out angle);
									mWeapon.Fire(this, muzzleName, mAllegiance, angle);
								}
							}

							if (mSprite.IsFinished())
							{
								mSprite.QueueAnimation("Idle", 0);

								mState = THTriHydraState.IDLE;
								
								mROFCounter = FIRING_RATE;
							}
						}
						break;
				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
