/*
 * Continuous flame weapon with no projectiles; firing input is read directly in Update each frame.
 * A gas level in [0, 1] ramps up while the action is held and down otherwise. That level drives
 * the emission scale of a particle spawner allocated at construction, and the volume of a looped
 * sound that is resumed and paused with it. Each update also places the spawner at the smoothed
 * position and angle with a damped copy of the carrier's velocity, and computes damage from the
 * spawner's particle buffer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;

namespace WelveRex
{
	class THFlameThrower : THWeapon
	{
		THSoundEffect mFlameThrowerSound;
		THParticleSpawner mCentralSpawner;
		bool mSoundPlaying = false;
		/// <summary>
		/// The gas level rises 0.15 per frame, reaching full from empty in about 6.7 frames. It
		/// falls 0.05 per frame, taking 20 frames to empty.
		/// </summary>
		const float ACCELERATION = 0.15f;
		const float DECELERATION = 0.05f;
		float mGasLerp = 0.0f;

		public THFlameThrower(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
		{
			mFlameThrowerSound = DalviLin.mGame.mAudio.mFlameThrower1Sound;
			mFlameThrowerSound.SetLooped(true);
			mFlameThrowerSound.Pause();

			//
			// create burning ember effect
			//
  			THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
			mCentralSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("FlameThrower"), DalviLin.mGame.GetSpriteEffect());
		}

		public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
		{
			// do nothing when firing
		}

		public override bool RequiresUpdate()
		{
			// Keeps updating after unequipping until the gas level reaches zero, so the flame and
			// sound wind down.
			return (IsEquipped() || mGasLerp > 0);
		}

		public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
		{
			base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

			THIndra indra = character as THIndra;

  			mIsFiring = false;
			if (mEquipped & canFire)
			{
    			mIsFiring = indra.mInput.ActionDown(mAction);
			}

			if (mIsFiring)
			{
				// ramp up gas emitted
				mGasLerp += elapsedFrames * ACCELERATION;
			}
			else
			{
				// ramp down gas emission
				mGasLerp -= elapsedFrames * DECELERATION;
			}
			// clamp result to [0,1]
 			mGasLerp = MathHelper.Clamp(mGasLerp, 0.0f, 1.0f);

			// velocity is a Vector2 value parameter, so these scalings change only the local copy
			// fed to the spawner. Particles inherit 20% of the carrier's motion, or 75% of its
			// downward motion when the angle is exactly PiOver2.
			velocity.X *= 0.2f;
			
			if (velocity.Y > 0.0f && angle == MathHelper.PiOver2)
			{
				velocity.Y *= 0.75f;
			}
			else
			{
				velocity.Y *= 0.2f;
			}

			mCentralSpawner.SetPosition(smoothedPosition);
			mCentralSpawner.SetVelocity(velocity);
  			mCentralSpawner.SetRotation(smoothedAngle);
			mCentralSpawner.SetEmissionScale(mGasLerp);
			mCentralSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
			mCentralSpawner.SetAdditionalScale(GetParticleAdditionalScale());

			// mSoundPlaying keeps Pause and Resume from being issued every frame. While gas flows,
			// the volume equals the gas level.
			if (mGasLerp == 0.0f && mSoundPlaying)
  			{
   				mFlameThrowerSound.Pause();
				mSoundPlaying = false;
			}
			else if (mGasLerp > 0.0f)
			{
				if (!mSoundPlaying)
				{
					mFlameThrowerSound.Resume();
					mSoundPlaying = true;
				}

				float volume = MathHelper.Lerp(0.0f, 1.0f, mGasLerp);
				mFlameThrowerSound.SetVolume(volume);
			}
		
			//
			// compute flame damage
			//
			mCentralSpawner.GetBuffer().ComputeDamage(character, this, 1.0f);

			// Returns whether the action was held this frame, not whether particles remain.
			return mIsFiring;
		}
	}
}
