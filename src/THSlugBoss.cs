/*
 * Runs the slug boss fight. Each update it sets camera zoom from the hero's distance to the head,
 * speeds the animation as damage grows, and drives passive attacks from the belly guns, shoulder
 * cannon and top guns, whose counters run faster as adrenaline rises. A small state machine moves
 * between idle, a scripted firing volley and a paused wound recoil. TakeDamage feeds it by
 * counting damage toward a forced volley and by pushing the recoil frame forward. The gun parts
 * are child objects found by name in the multisprite.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
	[THFactory(typeof(THSlugBoss))]
	class THSlugBoss : THBoss
	{		
		public float mElapsedFrames;

		private const float MIN_ZOOM_RANGE		= 64f;	// Distance from which the camera will start zooming out
		private const float MAX_ZOOM_RANGE		= 512f; // Distance at which the camera will stop zooming out
		/// <summary>
		/// UpdateInternal divides by this to turn distance past MIN_ZOOM_RANGE into a 0 to 1
		/// fraction, so it has to stay in step with the two ranges.
		/// </summary>
		private const float ZOOM_DELTA			= 448f; // MAX_ZOOM_RANGE - MIN_ZOOM_RANGE

		/// <summary>
		/// Belly gun interval in scaled frames, lerped from MAX down to MIN as damage rises; the
		/// top gun pair below works the same way for volleys.
		/// </summary>
		private const float MAX_BELLY_ROF = 80f;
		private const float MIN_BELLY_ROF = 40f;
		private const float MAX_TOPGUN_ROF		= 800f;
		private const float MIN_TOPGUN_ROF		= 480f;
		
		/// <summary>
		/// Animation speed goes from MIN at no damage to MAX at full damage, and the sprite's time
		/// stretch is set to its inverse.
		/// </summary>
		private const float MAX_ANIMATION_SPEED	= 1.5f;
		private const float MIN_ANIMATION_SPEED	= 1.0f;

		private const float IDLE_FRAMES			= 400f;

		private const float RELOAD_FRAMES		= 60f;	// The time it takes for the RoF of Slug's guns to adjust

		private const float MAX_ADRENALINE_FACTOR = 3f;	// The maximum universal multiplier for slug's timers

		private const float RECOIL_COMPRESS_DURATION	= 4f;	// The number of frames Slug's recoil animation will be compressed
		private const float RECOIL_COMPRESS_PER_HIT		= 1.5f;	// The number of frames of recoil that will be compressed per hit
		private const float RECOIL_COMPRESS_PER_FRAME	= 0.375f; // The number of frames of recoil compressed per update
		private const float RECOIL_RETURN_PER_FRAME		= 0.1f;	// The number of frames of recoil that will return per frame
		
		private float mCurrentDamage			= 0f;	// The amount Slug has taken while not firing
		private float mDamageRecoil				= 0f; // The number of frames of recoil to be played
		private float mRecoilCompressFrames		= 0f; // The number of frames to continue recoil compression
		/// <summary>
		/// Once mCurrentDamage reaches this, TakeDamage resets it and forces a firing volley
		/// instead of a recoil.
		/// </summary>
		private const float DAMAGE_BEFORE_FIRING = 500f; // Hit points of damage Slug can take without firing

		private const float ANIMATION_BLEND_FRAMES	= 15f;	// The number of frames over which animations will blend

		private const float LASER_AGGRO_Y		= 128f;	// Hero must be within this number of  pixels above Slug for him to fire his laser
		private const float LASER_AGGRO_X		= 384f;	// Hero must be within this number of  pixels of Slug's right side for him to fire his laser

		/// <summary>
		/// Counts adrenaline-scaled frames toward the next belly shot and is reset to zero on
		/// entering idle.
		/// </summary>
		private float mBellyROFCounter;
		/// <summary>
		/// Its low bit picks which of the two belly guns fires next, so shots alternate 0, 1, 0, 1.
		/// </summary>
		private int mMuzzleAlternator = 0;

		private THWeapon mAuxWeapon;
		private THWeapon mMainWeapon;

		//
		//===============================
		// Animation State Enum

		private enum THSlugBossState
		{
			IDLE				= 0,
			FIRING,
			WOUND,
		}		

		//
		//===============================
		//

		private THSlugBossState mState = THSlugBossState.IDLE;

		// A multisprite layer that will be animated as necessary
		THMultiSprite mMultiSprite;
		/// <summary>
		/// The head layer's own sprite, which plays the sphincter animations independently of the
		/// body animation.
		/// </summary>
		THSprite mHeadSprite;
		/// <summary>
		/// Flags switch between standable only and standable plus targettable, so the head is
		/// targettable only from the start of a volley until its first shot.
		/// </summary>
		THMSCollisionData mHeadCollision;

		List<DalviLinObject> mBellyGuns;
		DalviLinObject mShoulderCannon;
		/// <summary>
		/// Starts at MAX_TOPGUN_ROF, which is never below the interval, so the first update that
		/// meets the volley condition starts a volley at once.
		/// </summary>
		private float mTopGunROFCounter = MAX_TOPGUN_ROF;
		List<DalviLinObject> mTopGuns;
		DalviLinObject mCenterGun;

		/// <summary>
		/// One timed shot of a volley: the gun and the sequence time at which it fires. The center
		/// gun fits because THSlugCenterGun derives from THSlugTopGun, and its own Fire override is
		/// the one that runs.
		/// </summary>
		private struct THSlugFireSequenceEntry
		{
			public THSlugTopGun mGun;
			public float		mFrame;

			public THSlugFireSequenceEntry(DalviLinObject gun, float frame)
			{
				mGun	= gun as THSlugTopGun;
				mFrame	= frame;
			}
		}

		List<THSlugFireSequenceEntry> mFireSequence;
		/// <summary>
		/// Volley clock and the index of the next entry to fire; SwitchToFiringState resets both.
		/// </summary>
		private float mSequenceTimer = 0f;
		private int mSequenceIndex = 0;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("SlugBoss", Create);
		}

		public static THNPC Create(
			ContentManager content,
			THMapObject mapObject,
			THNPCData npcData,
			Vector2 position,
			bool flipH,
			bool flipV)
		{
			// Once the save marks the boss completed, the factory receives null, so the boss is
			// not spawned again.
			if (!DalviLin.mGame.GetCurrentSave().IsCompleted("SlugBoss"))
			{
				return new THSlugBoss(content, npcData, position);
			}
			return null;
		}

		public THSlugBoss(ContentManager content,
			THNPCData			npcData,
			Vector2				position)
			: base(content, npcData, position)
		{
			// The NPC's sprite must be a multisprite; otherwise this cast throws.
			mMultiSprite = (THMultiSprite)mSprite;
			mMultiSprite.SetPosition(position);

			mMultiSprite.EnableScaleRandomization(true);

			mFacing = THFacingDirs.Left;

			mAuxWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SoldierBossBullet1");
			mMainWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SoldierBossDisruptor");

			mHeadCollision = mMultiSprite.GetCollision("COL_VulnerableHead");
			mHeadSprite = mMultiSprite.GetProxyLayer("SlugHead").mSprite;

			mBellyGuns = new List<DalviLinObject>();
			mMultiSprite.GetObjectsByName("SlugBellyGun", mBellyGuns);
			mShoulderCannon = mMultiSprite.GetObjectByName("SlugShoulderCannon");

			mTopGuns = new List<DalviLinObject>();
			mMultiSprite.GetObjectsByName("SlugTopGun", mTopGuns);
			mCenterGun = mMultiSprite.GetObjectByName("SlugCenterGun");

			// Top guns fire in the order 0, 3, 1, 4, 2 twice, six sequence frames apart from 96 to
			// 150, and the center gun then fires at 176. UpdateInternal only checks the next
			// entry, so the list has to stay in ascending frame order, and at least five top guns
			// must exist.
			mFireSequence = new List<THSlugFireSequenceEntry>();
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[0], 96f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[3], 96f + 6f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[1], 96f + 12f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[4], 96f + 18f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[2], 96f + 24f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[0], 96f + 30f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[3], 96f + 36f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[1], 96f + 42f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[4], 96f + 48f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mTopGuns[2], 96f + 54f));
			mFireSequence.Add(new THSlugFireSequenceEntry(mCenterGun, 272f - 96f));

			SwitchToIdleState();
		}

		internal void SwitchToIdleState()
		{
			mState = THSlugBossState.IDLE;
			mBellyROFCounter = 0f;

			// Play the Transform animation in its default state
			mMultiSprite.PlayAnimation("SlugBossIdle", true, ANIMATION_BLEND_FRAMES);
			mHeadSprite.SetReverse(false);
			mHeadSprite.PlayAnimation("SlugHead", true);
			mMultiSprite.SetLooping(true);
			mHeadCollision.mCollisionFlags = 1; // CF_STANDONABLE
			
			// Needs at least eleven leg sprites named SlugLegIdle, or the indexing below throws;
			// the first eleven get frame counts rising from 4 to 28, so no two neighbouring groups
			// match.
			List<THSprite> legSprites = new List<THSprite>();
			mMultiSprite.GetSpritesByName("SlugLegIdle", legSprites);
			for (int i = 0; i < legSprites.Count; i++)
			{
				legSprites[i].PlayAnimation("SlugLegIdle", true);
			}

			legSprites[0].SetFrameCount(4);
			legSprites[1].SetFrameCount(4);
			legSprites[2].SetFrameCount(8);
			legSprites[3].SetFrameCount(8);
			legSprites[4].SetFrameCount(12);
			legSprites[5].SetFrameCount(12);
			legSprites[6].SetFrameCount(16);
			legSprites[7].SetFrameCount(20);
			legSprites[8].SetFrameCount(20);
			legSprites[9].SetFrameCount(24);
			legSprites[10].SetFrameCount(28);
 		}

		internal void SwitchToFiringState()
		{
			// Entering a volley always plays the roar and resets the sequence, so a call made
			// while already firing starts the volley over.
			GetAdditionalSound("Roar2").Play();

			mState = THSlugBossState.FIRING;
			mSequenceTimer = 0f;
			mSequenceIndex = 0;

			mSprite.SetPaused(false);

			mMultiSprite.PlayAnimation("SlugBossFireTopCannon", true, ANIMATION_BLEND_FRAMES);
			mHeadSprite.PlayAnimation("SlugSphincterClose", true);
			// The animation is non-looping, so IsFinished turns true at its end, which
			// UpdateInternal uses to return to idle.
			mMultiSprite.SetLooping(false);
			mHeadCollision.mCollisionFlags = (1 | 2); // CF_STANDONABLE | CF_TARGETTABLE
		}

		public override THDamageResult TakeDamage(THWeapon weapon,
			THCharacter attacker,
			ref THCollisionResults collisionResults)
		{
			// The base class applies the damage first. Only a WOUNDED result outside a volley
			// counts toward the forced volley or moves the recoil.
			THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

			if (result == THDamageResult.WOUNDED && mState != THSlugBossState.FIRING)
			{
				mCurrentDamage += weapon.GetDamage();

				// Example: five hits of 100 reach 500, so the tally resets and a volley starts
				// instead of a recoil.
				if (mCurrentDamage >= DAMAGE_BEFORE_FIRING)
				{
					mCurrentDamage = 0f;
					SwitchToFiringState();
					return result;
				}

				// Only the first hit of a recoil starts the wound animation. Later hits during
				// WOUND just re-arm the compression below, so the recoil frame keeps moving
				// forward.
				if (mState != THSlugBossState.WOUND
					&& mState != THSlugBossState.FIRING)
				{
					mState = THSlugBossState.WOUND;

					mMultiSprite.SetPaused(false);
					mMultiSprite.PlayAnimation("SlugBossWound", false);
					mMultiSprite.SetLooping(false);

					mHeadSprite.SetReverse(false);
					mHeadSprite.PlayAnimation("SlugHead", true);
					mHeadCollision.mCollisionFlags = 1; // CF_STANDONABLE

					mDamageRecoil = 0f;
					// The animation is paused so that GoToFrame scrubs it by hand instead of
					// letting it play.
					mMultiSprite.SetPaused(true);
				}

				// Each hit restarts the compression window, during which UpdateInternal pushes
				// mDamageRecoil further into the wound animation.
				mRecoilCompressFrames = (float)RECOIL_COMPRESS_DURATION;
				mMultiSprite.GoToFrame(mDamageRecoil);
			}

			return result;
		}

		public override void BeginDeath()
		{
			mIsDying = true;

			mDeathTicks = mNPCData.mDeathDuration;
			mDeathExplosionTicks = 0f;

			mMultiSprite.SetPauseTransformAnimation(true);

			// Zooms from the current screen scale to 2.0 over RELOAD_FRAMES, which is 60 frames.
			THZoomState zoomState = new THZoomState(DalviLin.GetGameplay().mCamera.GetScreenScale(), 2.0f, RELOAD_FRAMES);

			DalviLin.mGame.AddUIState(zoomState);

			if (mPauseMusicOnDeath)
			{
				DalviLin.mGame.mAudio.SetMusicVolume(0f);
			}

			// Records a save key point under the NPC data name.
			DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);
		}

		public override void Die()
		{
			// Each attached part object is killed before the body's own Die runs.
			foreach (THMSHierarchyLayer objectLayer in mMultiSprite.GetObjectLayers())
			{
				objectLayer.mObject.Die();
			}

			base.Die();

			DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(mNPCData.mName);
		}

		// =====================================================================
		private float ComputeAdrenaline()
		{
			// Example: a damage amount of 0.25 gives 1.5. Two dead belly guns add 1.0 for 2.5, and
			// a dead shoulder cannon would reach 3.0, the cap applied below.
			float damageAmount = GetDamageAmount();
			float adrenaline = MathHelper.Lerp(1f, MAX_ADRENALINE_FACTOR, damageAmount);

			if (!mBellyGuns[0].IsAlive()) { adrenaline += 0.5f; }
			if (!mBellyGuns[1].IsAlive()) { adrenaline += 0.5f; }
			if (!mShoulderCannon.IsAlive()) { adrenaline += 0.5f; }
			if (!mCenterGun.IsAlive()) { adrenaline += 0.25f; }

			foreach (DalviLinObject gun in mTopGuns)
			{
				if (!gun.IsAlive()) { adrenaline += 0.1f; }
			}

			adrenaline = Math.Min(MAX_ADRENALINE_FACTOR, adrenaline);

			return adrenaline;
		}

		// =====================================================================
		private void DoPassiveAttacks(float elapsedFrames)
		{
			// Counts how many of the two belly guns and the shoulder cannon are destroyed; volleys
			// begin once two are gone or damage passes one half.
			int deadWeapons =	(mBellyGuns[0].IsAlive() ? 0 : 1) +
								(mBellyGuns[1].IsAlive() ? 0 : 1) +
								(mShoulderCannon.IsAlive() ? 0 : 1);

			if (deadWeapons >= 2 || GetDamageAmount() > 0.5f)
			{
				// The interval shrinks with damage: at 0.75 it is 800 - 0.75 * 320 = 560 scaled
				// frames. The counter only advances while the condition holds.
				float rof = MathHelper.Lerp(MAX_TOPGUN_ROF, MIN_TOPGUN_ROF, GetDamageAmount());
				mTopGunROFCounter += elapsedFrames;

				if (mTopGunROFCounter >= rof)
				{
					mTopGunROFCounter = 0f;
					SwitchToFiringState();
				}
			}

			// Automatics
			float rofBelly = MathHelper.Lerp(MAX_BELLY_ROF, MIN_BELLY_ROF, GetDamageAmount());
			mBellyROFCounter += elapsedFrames;

			// This is a while rather than an if, so a large scaled step fires more than one shot
			// and carries the remainder. Example: a counter of 70 plus a step of 100, with an
			// interval of 80, fires twice and leaves 10.
			while (mBellyROFCounter >= rofBelly)
			{
				mBellyROFCounter -= rofBelly;

				(mBellyGuns[mMuzzleAlternator & 1] as THSlugBellyGun).Fire();
				// The turn advances even when the chosen gun is dead and ignores Fire, so that
				// shot is lost and the alternation continues.
				mMuzzleAlternator++;					
			}

			// Shoulder Cannon- Must be more damaged than usual to be used
			float adrenaline = ComputeAdrenaline();

			THSlugShoulderCannon shoulderCannon = (mShoulderCannon as THSlugShoulderCannon);
			// Set on every update so the cannon's targeting, cooldown and return timers use the
			// same factor as the boss.
			shoulderCannon.SetAdrenalineFactor(adrenaline);
			
			// Offset of the boss from the hero; a positive Y means the boss's Y exceeds the
			// hero's.
			Vector2 heroPosition = mPosition;
			heroPosition -= DalviLin.GetGameplay().GetHero().GetPosition();

			// A fire request goes out when the Y offset exceeds LASER_AGGRO_Y or the X offset is
			// under LASER_AGGRO_X. The cannon ignores requests while it is targeting, attacking or
			// cooling down.
			if (heroPosition.Y > LASER_AGGRO_Y
			|| heroPosition.X < LASER_AGGRO_X)
			{
				shoulderCannon.Fire();
			}
		}
		// =====================================================================

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mIsDying)
			{
				// Dynamic zoom applies only while the current room reports being fully in the
				// room.
				if (DalviLin.GetGameplay().GetCurrentRoom().GetFullyInRoom())
				{
					// Take camera zoom state into account
					const float FOCUS_ON_HEAD_OFFSET_Y = -13f;
					const float FOCUS_ON_HEAD_OFFSET_X = -6f;

					// The offsets are scaled by 16, which puts the focus point at (-96, -208) from
					// the boss position.
					Vector2 head = new Vector2(FOCUS_ON_HEAD_OFFSET_X, FOCUS_ON_HEAD_OFFSET_Y) * 16f;

					head += mPosition;

					Vector2 vector = DalviLin.GetGameplay().GetHero().GetPosition() - head;
					// Example: a hero 288 pixels from the focus point gives (288 - 64) / 448 =
					// 0.5, and SmoothStep then yields a scale of 1.625. Under 64 pixels the scale
					// stays at 1.25, and past 512 it stays at 2.0.
					float distance = vector.Length() - MIN_ZOOM_RANGE;

					distance /= ZOOM_DELTA;
					distance = MathHelper.Clamp(distance, 0f, 1f);

					float screenScale = MathHelper.SmoothStep(1.25f, 2.0f, distance);

					DalviLin.GetGameplay().mCamera.SetScreenScale(screenScale, 30);
				}

				float damageAmount = GetDamageAmount();

				// Idle animation speed is based on how wounded he is
				float animationSpeed = MathHelper.Lerp(MIN_ANIMATION_SPEED, MAX_ANIMATION_SPEED, damageAmount);
				// At full damage the speed is 1.5, giving a stretch of about 0.67.
				mSprite.SetTimeStretch(1.0f / animationSpeed);
				
				// =====================================================================
				// PASSIVE ATTACKS
				float adrenaline = ComputeAdrenaline();
				// Scaling the step by adrenaline makes the top gun and belly gun counters run up
				// to three times faster.
				DoPassiveAttacks(elapsedFrames * adrenaline);

				// =====================================================================

				// Do other actions such as animation based on what he's doing
				switch (mState)
				{
					case THSlugBossState.IDLE:
					{
					}
					break;

					case THSlugBossState.FIRING:
					{
						// Volley time advances by animationSpeed, the same factor the sprite's
						// time stretch is set from.
						mSequenceTimer += elapsedFrames * animationSpeed;

						// At most one entry fires per update, even when the timer has passed
						// several entry frames.
						if (mSequenceIndex < mFireSequence.Count
							&& mSequenceTimer >= mFireSequence[mSequenceIndex].mFrame)
						{
							mFireSequence[mSequenceIndex].mGun.Fire();

							// The first shot plays the sphincter-close animation in reverse to
							// reopen the head and removes the targettable flag.
							if (mSequenceIndex == 0)
							{
								mHeadSprite.SetReverse(true);
								mHeadSprite.PlayAnimation("SlugSphincterClose", true);
								mHeadSprite.QueueAnimation("SlugHead", 0);
								mHeadCollision.mCollisionFlags = 1; // CF_STANDONABLE
							}

							mSequenceIndex++;
						}

						if (mSprite.IsFinished())
						{
							SwitchToIdleState();
						}
					}
					break;

					case THSlugBossState.WOUND:
					{
						// Compression continues while the counter is still non-negative, adding
						// 0.375 recoil frames per elapsed frame. It is capped 0.01 below the
						// animation's duration.
						if (mRecoilCompressFrames >= 0f)
						{
							mDamageRecoil += elapsedFrames * RECOIL_COMPRESS_PER_FRAME;

							if (mDamageRecoil >= mSprite.GetDuration())
							{
								mDamageRecoil = mSprite.GetDuration() - 0.01f;
							}

							mRecoilCompressFrames -= (float)elapsedFrames;
						}
						else
						{
							// After compression the recoil falls by 0.1 per frame, so 1.5 recoil
							// frames take 15 frames to unwind.
							mDamageRecoil -= elapsedFrames * RECOIL_RETURN_PER_FRAME;
						}

						// Back at frame zero the boss returns to idle, without the blend frames
						// used in SwitchToIdleState.
						if (mDamageRecoil <= 0f)
						{
							mDamageRecoil = 0f;
							mState = THSlugBossState.IDLE;
							mMultiSprite.PlayAnimation("SlugBossIdle", true);
							mMultiSprite.SetPaused(false);
						}
						else
						{
							mMultiSprite.GoToFrame(mDamageRecoil);
						}
					}
					break;
				}
			}
			else
			{
				IsDying();
			}

			base.UpdateInternal(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
		{
			if (mIsAlive)
			{
				float beatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();

				// Dividing by 255 turns byte-scale color components into the 0 to 1 range.
				Vector4 pulseColor = mNPCData.mPulseColor / 255f;
				// A sine shifted by a quarter turn equals 1 at beat 0. Scaling by 1.5 and clamping
				// flattens the peaks, and the result is then mapped to 0 to 1. Example: a raw 0.8
				// becomes 1.0, and a raw 0 becomes 0.5.
				float sinTime = (float)Math.Sin(beatCount * MathHelper.Pi * mNPCData.mPulseRate + (MathHelper.Pi * 0.5f));

				sinTime *= 1.5f;
				sinTime = MathHelper.Clamp(sinTime, -1f, 1f);

				sinTime += 1.0f;
				sinTime *= 0.5f;

				pulseColor *= sinTime;

				// Rises from 0 at full health to 1 at zero hit points.
				float pulseSpeed = 1f - ((float)mHitPoints / (float)mMaxHitPoints);
				pulseSpeed = MathHelper.Clamp(pulseSpeed, 0f, 1f);

				if (mDamageFlashFrames > 0f)
				{
					effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
				}
				else
				{
					effect.CurrentTechnique = effect.Techniques["ScaleTechnique"];
				}

				// Example: 20 flash frames give 0.75.
				float displayTime = (mDamageFlashFrames * 0.75f) / 20f;
				THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(displayTime, pulseSpeed, 0f, 0f));

				THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);

				mMultiSprite.Draw(spriteBatch);
			}
		}
	}
}
