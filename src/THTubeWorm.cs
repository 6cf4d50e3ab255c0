/*
 * A stationary enemy that, once its 60-frame cooldown has run out, attacks when the hero is in
 * range. It either steams from nine particle spawners or fires its weapon from nine muzzles. The
 * map object's Particle property chooses the mode in the constructor: with it, spawners are
 * allocated and the range drops to 192. A two-state machine switches between IDLE cooldown and
 * FIRE, driven by the Attack animation's FIRE-flagged frames. Die, Glitch and OnRoomDeactivate
 * hand the spawners back to the particle manager.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	[THFactory(typeof(THTubeWorm))]
	class THTubeWorm : THNPC
	{
		enum TubeWormState
		{
			IDLE,
			FIRE,
		}

		TubeWormState mState;
		/// <summary>
		/// Null when no Particle property was given or after Glitch; every spawner path checks for
		/// this.
		/// </summary>
		List<THParticleSpawner> mSpawners;
		THWeapon mWeapon;
		THSoundEffect mSteamSound;

		const float BASE_FIRING_RANGE = 256;
		const float META_FIRING_RANGE = 192;
		const float FIRING_RATE = 60.0f;
		const int NUM_SPAWNERS = 9;

		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("THTubeWorm", Create);
		}

		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THTubeWorm(content, npcData, position, mapObject);
		}

		float mROFCounter = FIRING_RATE;
		float mFiringRange = BASE_FIRING_RANGE;

		public THTubeWorm(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
			: base(content, npcData, position, null)
		{
			mSprite.PlayAnimation("Idle", true);
			mSprite.SetPosition(position);

			string steamEffect = mapObject.GetProperty("Particle");
			string weapon = mapObject.GetProperty("Weapon");

			if (steamEffect != null)
			{
				mSpawners = new List<THParticleSpawner>();
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

				for (int i = 0; i < NUM_SPAWNERS; ++i)
				{
					THParticleSpawner spawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData(steamEffect), DalviLin.mGame.GetSpriteEffect());
					mSpawners.Add(spawner);
					spawner.SetEmissionScale(0.0f);
				}

				mSteamSound = GetAdditionalSound("Steam");

				// Steam mode uses the shorter META range.
				mFiringRange = META_FIRING_RANGE;
			}

			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(weapon);
		}

		public override void OnRoomEnter(THRoom room)
		{
			base.OnRoomEnter(room);
			mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeapon.mWeaponData.mName);
		}

		public override void Die()
		{
			if (mSpawners != null)
			{
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

				for (int i = 0; i < mSpawners.Count; ++i)
				{
					particleManager.RemoveSpawner(mSpawners[i]);
				}
			}

			base.Die();
		}

		public override void Glitch(THGlitchType glitchType)
		{
			if (mSpawners != null)
			{
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

				for (int i = 0; i < mSpawners.Count; ++i)
				{
					particleManager.RemoveSpawner(mSpawners[i]);
				}
			}

			// Unlike Die and OnRoomDeactivate, Glitch also drops the list. A glitched worm keeps
			// its reduced range but fires its weapon through the muzzles instead of steaming.
			mSpawners = null;

			base.Glitch(glitchType);
		}

		public override void OnRoomDeactivate()
		{
			base.OnRoomDeactivate();

			if (mSpawners != null)
			{
				THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

				for (int i = 0; i < mSpawners.Count; ++i)
				{
					particleManager.RemoveSpawner(mSpawners[i]);
				}
			}
		}

		protected override void UpdateInternal(float elapsedFrames)
		{
			if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
			{
				switch (mState)
				{
					case TubeWormState.IDLE:
						{
							mROFCounter -= elapsedFrames;

							if (mROFCounter < 0.0f)
							{
								mROFCounter = 0.0f;

								// Range is measured to the hero directly, not to a chosen target.
								float distToEnemy = (DalviLin.GetGameplay().GetHero().GetPosition() - mPosition).Length();

								if (distToEnemy <= mFiringRange)
								{
									mSprite.PlayAnimation("Attack", true);
						
									mState = TubeWormState.FIRE;
								}
							}
						}
						break;

					case TubeWormState.FIRE:
						{
							// In steam mode the spawners are re-aimed on every update while the
							// frame is flagged FIRE, following attachment points 0 to 8. The steam
							// sound plays once per new frame.
							if (mSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
							{
								if (mSpawners != null)
								{
									if (mSprite.IsNewFrame())
									{
										mSteamSound.Play(mPosition);
									}

									for (int i = 0; i < NUM_SPAWNERS; ++i)
									{
										string muzzleName = "Muzzle" + i;

										Vector2 pos = mSprite.GetAttachmentPoint(i);
										float angle = mSprite.GetAttachmentAngle(i);

										mSpawners[i].SetPosition(pos);
										mSpawners[i].SetEmissionScale(1.0f);
										mSpawners[i].SetRotation(angle);
									}
								}
								else
								{
									if (mSprite.IsNewFrame())
									{
										for (int i = 0; i < NUM_SPAWNERS; ++i)
										{
											string muzzleName = "Muzzle" + i;

											// The shot angle is the direction from the worm's own
											// position out to attachment i, so each muzzle fires
											// outward from the centre.
											Vector2 dir = mSprite.GetAttachmentPoint(i) - mPosition;
											dir.Normalize();

											float angle = THUtil.GetAngleFromVector(dir);
											
											mWeapon.Fire(this, muzzleName, mAllegiance, angle);
										}
									}
								}
							}

							if (mSprite.IsFinished())
							{
								mSprite.PlayAnimation("Idle", true);
						
								mState = TubeWormState.IDLE;
								mROFCounter = FIRING_RATE;

								// Setting emission to zero stops the steam but keeps the spawners
								// allocated.
								if (mSpawners != null)
								{
									for (int i = 0; i < mSpawners.Count; ++i)
									{
										mSpawners[i].SetEmissionScale(0.0f);
									}
								}
							}
						}
						break;
				}
			}

			// Spawner particles deal damage on every update, even outside FIRE, with the worm's
			// weapon given as the source.
			if (mSpawners != null)
			{
				for (int i = 0; i < NUM_SPAWNERS; ++i)
				{
					mSpawners[i].GetBuffer().ComputeDamage(this, THAllegiance.FOE, mWeapon, 0.85f);
				}
			}

			base.UpdateInternal(elapsedFrames);
		}
	}
}
