/*
 * Gives a region of the level its effects on characters, built once from a THSurfaceEffectData
 * record. That record supplies movement modifiers (drag is the reciprocal of viscosity, plus a
 * time scale), optional sounds, a shared footstep particle spawner, named explosions and damage.
 * Start takes an entry position and velocity, End takes an exit pair, and UpdateMovement and
 * Update run per frame. Start and PlayRustle reset the rustle and damage frame counters that
 * UpdateMovement and Update then advance. mRunningExplosion carries the effect from
 * PlayRunningExplosion until Update sees it finish or End detaches it.
 */
using log4net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

using WelveRex;
namespace WelveRex				
{
    /// <summary>
    /// Represents a section of the level where graphical and behavioral side effects occur.
    /// </summary>
    public class THSurfaceEffect
    {
        /////////////////////
        // DATA MEMBERS
        /////////////////////
		private THSurfaceEffectData mSurfaceEffectData = null;

        /// <summary>
        /// Length of the entry or exit velocity must exceed this to splash. For example, (2, 2) has
        /// length about 2.83 and splashes, while (1, 2) has length about 2.24 and does not.
        /// </summary>
        private const float SPLASH_SPEED_THRESHOLD = 2.5f;

		//sound effects
		private THSoundEffect mFootstepSound = null, mLandingSound = null, mRustleSound = null, mDamageSound = null, mSplashSound = null;
		/// <summary>
		/// Explosion names are handed to the effects manager as they are; a null name skips that
		/// explosion.
		/// </summary>
		private string mSplashExplosionName = null, mJumpingExplosionName = null, mLandingExplosionName = null, mRunningExplosionName = null;
		private bool mAttachRunningExplosion = false;
		/// <summary>
		/// Holds only the most recent running explosion; each PlayRunningExplosion call replaces
		/// the reference.
		/// </summary>
		private THSpriteExplosion mRunningExplosion = null;
		private THParticleSpawner mFootstepParticleSpawner = null;
		/// <summary>
		/// These stay zero unless the data names a footstep spawner, because they are read only
		/// inside that branch of the constructor.
		/// </summary>
		private int mNumFootstepParticles = 0, mNumLandingParticles = 0;
		
		//terrain
		private float mViscosity = 1.0f;
		private Vector2 mDrag = Vector2.One;
		private float mTimeScale = 1.0f;

		/// <summary>
		/// Frames between rustles while moving, and frames counted since the last rustle.
		/// </summary>
		private float mRustlePeriod = 30.0f, mRusleFrames = 0.0f;

		//damage
		private float mDamagePeriod = 5.0f, mDamageFrames = 0.0f;
		
		/// <summary>
		/// Zero or less turns off all damage handling in Update.
		/// </summary>
		private int mDamage = 0;
		private bool mDestructsOnTouch = false;
		private bool mCanDrown = false;
		
        /////////////////////
        // MEMBER FUNCTIONS
        /////////////////////
		internal THSurfaceEffect(ContentManager content, THSurfaceEffectData data, THEffectsManager effectsManager)
		{
			mSurfaceEffectData = data;
			mViscosity = data.mViscosity;
			// For example, viscosity 2 gives drag (0.5, 0.5); a viscosity of zero gives infinite
			// components under float division.
			mDrag = new Vector2(1.0f/mViscosity, 1.0f/mViscosity);
			mTimeScale = data.mTimeScale;
			mDamage = data.mDamage;
			// A period of zero makes Update call TakeDamage on every call instead of leeching on a
			// timer.
			mDamagePeriod = data.mDamagePeriod;
			
			//sound effects
			if (!string.IsNullOrEmpty(data.mFootstepSound))
				mFootstepSound = DalviLin.mGame.mAudio.CreateSoundEffect(data.mFootstepSound, DalviLin.PRIORITY._4TEMP);
			
			if (!string.IsNullOrEmpty(data.mLandingSound))
				mLandingSound = DalviLin.mGame.mAudio.CreateSoundEffect(data.mLandingSound, DalviLin.PRIORITY._4TEMP);
			
			if (!string.IsNullOrEmpty(data.mRustleSound))
				mRustleSound = DalviLin.mGame.mAudio.CreateSoundEffect(data.mRustleSound, DalviLin.PRIORITY._3FLUFF);
			
			mRustlePeriod = data.mRustlePeriod;
			
			if (!string.IsNullOrEmpty(data.mDamageSound))
				mDamageSound = DalviLin.mGame.mAudio.CreateSoundEffect(data.mDamageSound, DalviLin.PRIORITY._3FLUFF);
			
			if (!string.IsNullOrEmpty(data.mSplashSound))
				mSplashSound = DalviLin.mGame.mAudio.CreateSoundEffect(data.mSplashSound, DalviLin.PRIORITY._3FLUFF);
			
			// One spawner is allocated per surface and reused by every jump, landing and running
			// burst.
			if (!string.IsNullOrEmpty(data.mFootstepParticleSpawner))
			{
				THParticleManager particleManager = effectsManager.GetParticleManager();
				mFootstepParticleSpawner= particleManager.AllocateSpawner(content, 
																particleManager.GetSpawnerData(data.mFootstepParticleSpawner), 
																DalviLin.mGame.GetSpriteEffect());
				// With emission scale zero, particles come from the explicit Spawn calls in the
				// PlayJumpingExplosion, PlayLandingExplosion and PlayRunningExplosion methods.
				mFootstepParticleSpawner.SetEmissionScale(0.0f);
				mNumFootstepParticles = data.mNumFootstepParticles;
				mNumLandingParticles = data.mNumLandingParticles;
			}
			
			//explosion names
			mSplashExplosionName = data.mSplashExplosion;
			mRunningExplosionName = data.mRunningExplosion;
			mJumpingExplosionName = data.mJumpingExplosion;
			mLandingExplosionName = data.mLandingExplosion;
			mAttachRunningExplosion = data.mAttachRunningExplosion;
			
			mDestructsOnTouch = data.mDestructsOnTouch;
			mCanDrown = data.mCanDrown;
		}

		internal THParticleSpawner GetFootstepParticleSpawner()
		{
			return mFootstepParticleSpawner;
		}
	
		public float GetViscosity()
		{
			return mViscosity;
		}
		
		internal int GetDamage()
		{
			return mDamage;
		}
		
		internal float GetDamagePeriod()
		{
			return mDamagePeriod;
		}
		
		/// <summary>
		/// Read from the data record on each call rather than copied in the constructor.
		/// </summary>
		internal bool GetClipToField() { return mSurfaceEffectData.mClipToField; }
		
		//sound effects
		internal THSoundEffect PlayFootstep(Vector2 position)
		{
			if (mFootstepSound != null)
				mFootstepSound.Play(position);
			
			// Returns null when no footstep sound is configured.
			return mFootstepSound;
		}
		
		internal void PlayLanding(Vector2 position)
		{
			if (mLandingSound != null)
				mLandingSound.Play(position);
		}
		internal void PlayRustle(Vector2 position)
		{
			if (mRustleSound != null)
				mRustleSound.Play(position, (float)DalviLin.mGame.GetDateTimeRandom().NextDouble() * 0.5f - 0.5f);
			
			// Resets even without a sound, so a rustle from Start also restarts UpdateMovement's
			// count.
			mRusleFrames = 0;
		}
		
		internal void PlaySplash(Vector2 position)
		{
			if (mSplashSound != null)
				mSplashSound.Play(position);
		}
		
		public Vector2 GetDrag()
		{
			return mDrag;
		}
		public float GetTimeScale()
		{
			return mTimeScale;
		}
		
		//explosions
		internal void PlayJumpingExplosion(THCharacter character)
		{
			if (mJumpingExplosionName != null)
				DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mJumpingExplosionName, character.GetPosition(), null, null, THAllegiance.NONE);
			if (mFootstepParticleSpawner != null)
			{
				// The spawner is shared, so it is moved to the character and given its velocity
				// before every burst.
				mFootstepParticleSpawner.SetPosition(character.GetPosition());
				mFootstepParticleSpawner.SetVelocity(character.GetVelocity());
				mFootstepParticleSpawner.Spawn(mNumFootstepParticles);
			}
		}
		internal void PlayLandingExplosion(THCharacter character)
		{
			PlayLanding(character.GetPosition());
			
			if (mLandingExplosionName != null)
				DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mLandingExplosionName, character.GetPosition(), null, null, THAllegiance.NONE);
			if (mFootstepParticleSpawner != null)
			{
				mFootstepParticleSpawner.SetPosition(character.GetPosition());
				mFootstepParticleSpawner.SetVelocity(character.GetVelocity());
				// Landings use their own particle count; jumps and running use the footstep count.
				mFootstepParticleSpawner.Spawn(mNumLandingParticles);
			}
		}
		
		internal void PlayRunningExplosion(THCharacter character)
		{
			if (mRunningExplosionName != null)
			{
				// An attached explosion gets the character's sprite and a zero position; a
				// detached one starts at the character's world position.
				if (mAttachRunningExplosion)
					mRunningExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mRunningExplosionName, Vector2.Zero, null, null, character.GetSprite(), null, THAllegiance.NONE);
				else
					mRunningExplosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mRunningExplosionName, character.GetPosition(), null, null, THAllegiance.NONE);
				// Copies the character's facing so the effect mirrors with it.
				if (mRunningExplosion!=null)
					mRunningExplosion.GetSprite().SetFlip(character.GetSprite().GetFlip());
			}
			if (mFootstepParticleSpawner != null)
			{
				mFootstepParticleSpawner.SetPosition(character.GetPosition());
				mFootstepParticleSpawner.SetVelocity(character.GetVelocity());
				mFootstepParticleSpawner.Spawn(mNumFootstepParticles);
			}
		}
	
		internal void Start(Vector2 enterPosition, Vector2 enterVelocity)
		{
			// Entry always rustles. The damage countdown that follows restarts from a full period,
			// so the first leech comes one period after entry.
			PlayRustle(enterPosition);
	
			//reset damage
			mDamageFrames = mDamagePeriod;
			
			//using this surface for viscosity requires that we play the splash explosion
			if (enterVelocity.Length() > SPLASH_SPEED_THRESHOLD)
			{
				if (mSplashExplosionName != null)
				{							
					Vector2 splashExplosionAdjustment = enterPosition;
					// Snaps down to a multiple of 16; for example, Y 37 becomes 32. Because %
					// keeps the sign of the dividend, Y -5 becomes 0.
					splashExplosionAdjustment.Y -= splashExplosionAdjustment.Y % 16.0f;
					
					DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mSplashExplosionName, splashExplosionAdjustment, null, null, THAllegiance.NONE);
				}
				
				// The splash sound plays even when no splash explosion is named.
				PlaySplash(enterPosition);
			}
		}
		
		internal void End(Vector2 exitPosition, Vector2 exitVelocity)
		{
			//using this surface for viscosity requires that we play the splash explosion
			if (exitVelocity.Length() > SPLASH_SPEED_THRESHOLD)
			{
				if (mSplashExplosionName != null)
				{								
					Vector2 splashExplosionAdjustment = exitPosition;
					// Snaps up to the next multiple of 16; for example, Y 37 becomes 48, and an
					// exact 32 moves a full step to 48.
					splashExplosionAdjustment.Y += 16.0f - splashExplosionAdjustment.Y % 16.0f;
					
					DalviLin.GetGameplay().GetEffectsManager().StartExplosion(mSplashExplosionName, splashExplosionAdjustment, null, null, THAllegiance.NONE);
				}
				if (mSplashSound != null)
					mSplashSound.Play(exitPosition);
			}
			if (mRunningExplosion != null)
			{
				// Detaches the explosion from the character's sprite before dropping the
				// reference.
				mRunningExplosion.SetAttachSprite(null, null);
				mRunningExplosion = null;
			}
		}
		
		public bool GetDestructsOnTouch()
		{
			return mDestructsOnTouch;
		}
		
		public bool GetCanDrown()
		{
			return mCanDrown;
		}

		internal void UpdateMovement(Vector2 position, float elapsedFrames)
		{
			if (mRustleSound != null)
			{
				// Counts only when a rustle sound exists. PlayRustle resets the count to zero, so
				// frames past the period are not carried over.
				mRusleFrames += elapsedFrames;
				if (mRusleFrames >= mRustlePeriod)
				{
					PlayRustle(position);
				}
			}
		}
		
		internal void Update(THHero hero, RectangleF surfaceBounds, float elapsedFrames)
		{
			THDamageResult heroDamageResult = THDamageResult.NONE;
			if (mDamage > 0)
			{
				if (mDamagePeriod == 0.0f)
				{
					// Direction flags point from the hero's hurt-box centre toward the surface
					// centre. An exact match on an axis adds no flag for that axis.
					THCollisionResults tempResults = new THCollisionResults();
					
					THCollisionDirs resultantDirection = THCollisionDirs.None;
					
					THCollidable heroWorldHurtBounds = hero.GetWorldHurtBounds();
					
					if (heroWorldHurtBounds.mCenter.X < surfaceBounds.Center.X)
						resultantDirection = THCollisionDirs.Right;
					else if (heroWorldHurtBounds.mCenter.X > surfaceBounds.Center.X)
						resultantDirection = THCollisionDirs.Left;
					
					if (heroWorldHurtBounds.mCenter.Y < surfaceBounds.Center.Y)
						resultantDirection = resultantDirection | THCollisionDirs.Bottom;
					else if (heroWorldHurtBounds.mCenter.Y > surfaceBounds.Center.Y)
						resultantDirection = resultantDirection | THCollisionDirs.Top;
					
					heroDamageResult = hero.TakeDamage(mDamage, 75.0f, 8.0f, ref tempResults, resultantDirection);
				}
				else
				{
					// The timer keeps its remainder. For example, with period 5 and 2 frames per
					// call, it goes 5, 3, 1, -1, which leeches and resets it to 4.
					mDamageFrames -= elapsedFrames;
					if (mDamageFrames <= 0)
					{
						mDamageFrames += mDamagePeriod;
						heroDamageResult = hero.LeechDamage(mDamage);
					}
				}
			}
			
			// Only WOUNDED or DIED plays the damage sound; other results, including NONE when
			// nothing applied, stay silent.
			if (heroDamageResult == THDamageResult.WOUNDED || heroDamageResult == THDamageResult.DIED)
			{
				if (mDamageSound != null)
					mDamageSound.Play(hero.GetPosition());
			}
			
			if (mRunningExplosion != null)
			{
				// Dropping a finished explosion keeps End from detaching an effect that has
				// already ended.
				if (mRunningExplosion.IsFinished())
				{
					mRunningExplosion = null;
				}
			}
		}
		
	}
	
}
