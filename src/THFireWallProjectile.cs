/*
 * Fire wall shot that flies under the weapon's gravity with its speed capped, and bursts when it
 * hits tiles or a character. On burst it stops, hides its sprite, plays the fire wall sound and
 * places a particle spawner taken from the shared particle manager. It then hands that spawner's
 * buffer to the owning THFireWall, which computes the damage. For BURN_FRAMES afterwards the
 * emission follows a sine ramp; then the projectile dies and the spawner goes back to the manager.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
	class THFireWallProjectile : THProjectile
	{
		/// <summary>
		/// Allocated on the first burst and reused by later bursts of the same instance. It is set
		/// back to null when a burn ends.
		/// </summary>
		THParticleSpawner mCentralSpawner;
		public const float BURN_FRAMES = 10.0f;

		bool mBurst;
		float mFrameCount;

		public THFireWallProjectile(THWeapon weapon)
			: base(weapon)
		{
		}

		public override void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
		{
			base.Fire(character, allegiance, position, angle);
			// Resets the per-shot state so a refired instance starts in flight rather than
			// burning.
			mBurst = false;
			mFrameCount = 0;
		}

		public override void OnRoomExit()
		{ 
			base.OnRoomExit();

			if (mCentralSpawner != null)
			{
 				DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mCentralSpawner);
			}			
		}

		public override void Update(float elapsedFrames)
		{
			base.Update(elapsedFrames);

			if (mIsAlive)
			{
				if (!mBurst)
				{
					// ignore collisions for the first several frames after a respawn.  this prevents collision code
					// with this projectile from accidentally activating a super jump
					bool ignoreCollision = !mRenderedOnce;	

					THCollisionResults collisionResults = new THCollisionResults(mPosition, mVelocity, elapsedFrames);
					// On a hit the shot stops at the collision point and bursts. Otherwise it
					// takes the free-flight position returned in collisionResults and gains
					// gravity.
					if (THPhysics.ComputeMovingPointCollision(mPosition, mVelocity, elapsedFrames, DalviLin.GetGameplay().GetCurrentTileMapGroup(), ignoreCollision, true, true, mWeapon.GetDamageTypeMask(), out collisionResults))
					{
						mVelocity = Vector2.Zero;
						mBurst = true;
						mPosition = collisionResults.mCollisionPos;
					}
					else
					{
						mPosition = collisionResults.mNewPosition;
						float gravity = mWeapon.GetGravity() * elapsedFrames;
						mVelocity.Y += gravity;
						float velocityMag = mVelocity.Length();
						// Caps speed while keeping direction. With a cap of 8 and a velocity of
						// (6, 8), the length is 10, so the direction (0.6, 0.8) is rescaled to
						// (4.8, 6.4).
						if (velocityMag != 0.0f && velocityMag > mWeapon.mWeaponData.mMaxProjectileSpeed)
						{
 							Vector2 dir = mVelocity / velocityMag;
				  			velocityMag = mWeapon.mWeaponData.mMaxProjectileSpeed;
							mVelocity = dir * velocityMag;
						}					
					}

					THCollisionResults ignoredResults = new THCollisionResults();

  					// A character hit also bursts the shot, even on a frame where no tile was
  					// struck.
  					if (mWeapon.ComputeCharacterCollisionAndDamage(mCharacter, mAllegiance, mSprite.GetWorldHitBounds(), ref ignoredResults) != THDamageResult.NONE)
					{
						mBurst = true;
					}

					if (mBurst)
					{
						DalviLin.mGame.mAudio.mFireWallSound.Play();
						mSprite.SetVisible(false);
						mFrameCount = THFireWallProjectile.BURN_FRAMES;

						//
						// create burning ember effect
						//
  						THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
						
						if (mCentralSpawner == null)
						{
						   mCentralSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData("FireWall"), DalviLin.mGame.GetSpriteEffect());
						}											


						((THFireWall)mWeapon).SetParticleBuffer(mCentralSpawner.GetBuffer());
						mCentralSpawner.SetPosition(mPosition);
						mCentralSpawner.SetRotation(-MathHelper.PiOver2);
						// Emission starts at zero on the burst frame and is raised by the ramp on
						// later frames.
						mCentralSpawner.SetEmissionScale(0.0f);
						mCentralSpawner.SetAdditionalMaxAge(mWeapon.GetParticleAdditionalLifeSpan());
						mCentralSpawner.SetAdditionalScale(mWeapon.GetParticleAdditionalScale());						
					}
				}
				else
				{
					 mFrameCount -= elapsedFrames;
					 if (mFrameCount <= 0.0f)
					 {
						 // end emission
						 Die();
						 DalviLin.GetGameplay().GetEffectsManager().GetParticleManager().RemoveSpawner(mCentralSpawner);
						 mCentralSpawner = null;
					 }
					 else
					 {
						 // ramp in and out
						 float weight = mFrameCount / THFireWallProjectile.BURN_FRAMES;
						 // mFrameCount counts down from 10, so sin(pi * mFrameCount / 10) is 0 at
						 // burst, 1 with 5 frames left and 0 again at the end. With 7.5 frames
						 // left it is sin(0.75 pi), about 0.71.
						 weight *= (float)Math.PI;
						 float sinResult = (float)Math.Sin(weight);
						 mCentralSpawner.SetEmissionScale(sinResult);
					 }
				}
			}
		}
	}
}
