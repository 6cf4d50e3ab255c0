/*
 * Drives a continuous, hold-to-use drone effect with no discrete shot. Each Update polls the
 * drone's input and ramps a 0-to-1 intensity up while the action is held and down after release.
 * That intensity becomes the emission scale of a ring particle spawner and the volume of a looping
 * sound. The spawner and sound are prepared in the constructor, a particle plugin is attached the
 * first time the action is held, and Interrupt zeroes everything at once instead of letting it
 * fade.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    [THFactory(typeof(THDroneDrill))]
    class THDroneDrill : THWeapon
    {
        private THSoundEffect   mDroneDrillSound;
        private THParticleSpawner mRingSpawner;
        /// <summary>
        /// Tracks whether Resume has been called, so Pause and Resume run only when the intensity
        /// crosses zero.
        /// </summary>
        private bool mSoundPlaying;
        private bool mInitialized;

        private const float ACCELERATION                = 0.15f;
        private const float DECELERATION                = 0.05f;
        /// <summary>
        /// Intensity in [0, 1]. At 0.15 per frame it reaches full after about 7 frames of holding;
        /// at 0.05 per frame it takes 20 frames to die away.
        /// </summary>
        float mGasLerp                                  = 0.0f;

        public THDroneDrill(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) :
            base(content, weaponData, spriteData, texture)
        {
            // The sound comes from the game's shared audio and is set looping but paused; Update
            // resumes it only while the intensity is above zero.
            mDroneDrillSound = DalviLin.mGame.mAudio.mDroneDrillSound;
            mDroneDrillSound.SetLooped(true);
            mDroneDrillSound.Pause();


            THParticleManager pm = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mRingSpawner = pm.AllocateSpawner(content, pm.GetSpawnerData("DroneDrill"), DalviLin.mGame.GetSpriteEffect());
        }

        /// <summary>
        /// Intentionally empty: this weapon's output comes from Update reading held input, not from
        /// a fire call.
        /// </summary>
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
        }

        public override bool RequiresUpdate()
        {
            // Keeps updating after unequip until the intensity has decayed to zero, so emission
            // and sound fade out rather than cut off.
            return IsEquipped() || mGasLerp > 0.0f;
        }

        internal override void Interrupt()
        {
            base.Interrupt();

            // Kill the particle emitter so we don't have a lingering element
            mRingSpawner.SetEmissionScale(0.0f);
            mIsFiring = false;
            // With the intensity at zero, the next held frame ramps up from nothing rather than
            // from the interrupted level.
            mGasLerp = 0.0f;

            mDroneDrillSound.Pause();
            mSoundPlaying = false;
        }

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("DroneDrill", Create);
        }

        // ------------------------------------------------
        // Static Methods
        // ------------------------------------------------
        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THDroneDrill(content, weaponData, spriteData, texture);
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            THDrone drone = character as THDrone;
            mIsFiring = false;

            if (mEquipped & canFire)
            {
                // Holding the action is what fires. The character is used through its THDrone
                // cast.
                mIsFiring = drone.mInput.ActionDown(mAction);
            }

            if (mIsFiring)
            {
                if (!mInitialized)
                {
                    // Added once, on the first held frame, and left on the spawner's buffer from
                    // then on.
                    mRingSpawner.GetBuffer().AddPostUpdatePlugin(new THDroneDrillParticlePlugin(this, drone, 0.75f));
                    mInitialized = true;
                }

                mGasLerp += elapsedFrames * ACCELERATION;
            }
            else
            {
                mGasLerp -= elapsedFrames * DECELERATION;
            }

            mGasLerp = MathHelper.Clamp(mGasLerp, 0.0f, 1.0f);

            // velocity is a by-value copy, so this damping only shapes the particles' inherited
            // motion. X keeps 20%. Y keeps 75% when moving down at an angle of exactly pi/2, and
            // 20% otherwise.
            velocity.X *= 0.2f;
            if (velocity.Y > 0.0f && angle == MathHelper.PiOver2)
            {
                // attached to the ground
                velocity.Y *= 0.75f;
            }
            else
            {
                // flying
                velocity.Y *= 0.2f;
            }


            mRingSpawner.SetPosition(position);
            mRingSpawner.SetVelocity(velocity);
            mRingSpawner.SetRotation(angle);

            mRingSpawner.SetEmissionScale(mGasLerp);
            mRingSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
            mRingSpawner.SetAdditionalScale(GetParticleAdditionalScale());

            // Volume equals the intensity, because Lerp(0, 1, x) is x; at 0.45 the sound plays at
            // 0.45.
            if (mGasLerp == 0.0f && mSoundPlaying)
            {
                mDroneDrillSound.Pause();
                mSoundPlaying = false;
            }
            else if(mGasLerp > 0.0f)
            {
                if (!mSoundPlaying)
                {
                    mDroneDrillSound.Resume();
                    mSoundPlaying = true;
                }

                float v = MathHelper.Lerp(0, 1, mGasLerp);
                mDroneDrillSound.SetVolume(v);
            }

            return mIsFiring;
        }
    }
}
