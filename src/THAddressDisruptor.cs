/*
 * Defines two weapons that emit particles. The first is registered with the weapon factory under a
 * string key and built through a static Create delegate. It reuses its glitch-ray base and
 * supplies its own looping sound and six particle spawners. The second has no Fire behaviour of
 * its own. Each Update, it ramps a 0 to 1 intensity up while the action is held and down
 * otherwise. That intensity scales both spawners' emission and the sound volume, and damage is
 * taken from the main spawner's particle buffer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THAddressDisruptor))]
    class THAddressDisruptor : THGlitchRay
    {
        public static void AddToFactory()
        {
            // Registers Create under the key "AddressDisruptor2", so the factory can build this
            // weapon from data that names that key.
            THWeaponFactory.AddDelegate("AddressDisruptor2", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THAddressDisruptor(content, weaponData, spriteData, texture);
        }

        public THAddressDisruptor(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
        {
            // Takes the shared audio object's Address Disruptor sound in place of the base ray's
            // sound. It is set to loop and paused right away, so it stays silent until something
            // resumes it and then keeps playing until paused.
            mGlitchRaySound = DalviLin.mGame.mAudio.mAddressDisruptorSound;
            mGlitchRaySound.SetLooped(true);
            mGlitchRaySound.Pause();
        }

        /// <summary>
        /// Replaces the base spawner setup with this weapon's spawner data. The main, outline and
        /// shadow spawners draw with the gameplay grid effect. The two distortion spawners and the
        /// concentric wave spawner use the game's sprite effect.
        /// </summary>
        public override void CreateSpawners(ContentManager content)
        {
            THParticleManager manager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

            mDistortionSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("GlitchGunDistortion"), DalviLin.mGame.GetSpriteEffect());
            mDistortionSpawner2 = manager.AllocateSpawner(content, manager.GetSpawnerData("GlitchGunDistortion2"), DalviLin.mGame.GetSpriteEffect());

            mMainSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("AddressDisruptorMain"), DalviLin.GetGameplay().GetGridEffect());
            mCentralSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("AddressDisruptorConcentricWave"), DalviLin.mGame.GetSpriteEffect());
            mOutlineSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("AddressDisruptorOutline"), DalviLin.GetGameplay().GetGridEffect());
            mShadowSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("AddressDisruptorShadows"), DalviLin.GetGameplay().GetGridEffect());
        }
    }
    class THDistortionField : THWeapon
    {
        private THSoundEffect mDistortionFieldSound = null;
        private THParticleSpawner mDistortionSpawner = null;
        private THParticleSpawner mRingSpawner = null;
        /// <summary>
        /// Per-frame rates for mGasLerp. Building up takes about 7 frames (1 / 0.15), while fading
        /// out from full takes 20 frames (1 / 0.05).
        /// </summary>
        private const float ACCELERATION = 0.15f;
        private const float DECELERATION = 0.05f;
        /// <summary>
        /// Current intensity, clamped to 0 to 1. It scales emission and volume, and it keeps the
        /// weapon updating after release until it reaches 0.
        /// </summary>
        private float mGasLerp = 0.0f;
        /// <summary>
        /// Tracks whether the looped sound has been resumed, so Pause and Resume are called only on
        /// transitions and not every frame.
        /// </summary>
        private bool mSoundPlaying = false;

        public THDistortionField(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
        { 
            mDistortionFieldSound = DalviLin.mGame.mAudio.mDistortionFieldSound;
            mDistortionFieldSound.SetLooped(true);
            mDistortionFieldSound.Pause();

            THParticleManager manager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();

            mDistortionSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("DistortionField"), DalviLin.mGame.GetSpriteEffect());
            mRingSpawner = manager.AllocateSpawner(content, manager.GetSpawnerData("DistortionFieldCircle"), DalviLin.mGame.GetSpriteEffect());
        }

        /// <summary>
        /// Left empty on purpose: output comes entirely from Update while the action is held.
        /// </summary>
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {

        }
        public override bool RequiresUpdate()
        {
            // Keeps receiving updates after being unequipped until the gas has faded fully, so
            // particles and sound wind down and are not cut off.
            return IsEquipped() || mGasLerp > 0.0f;
        }
        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            THIndra indra = character as THIndra;
            // Firing is re-read every frame from the character's input. It is true only while the
            // weapon is equipped, firing is allowed and the action is held.
            mIsFiring = false;
            if (mEquipped && canFire)
            {
                mIsFiring = indra.mInput.ActionDown(mAction);
            }

            if(mIsFiring)
            {
                // Example: holding from 0 for 3 frames gives 0.45. Releasing then for 4 frames
                // gives 0.45 - 0.2 = 0.25. The clamp stops overshoot past 1 or below 0.
                mGasLerp += elapsedFrames * ACCELERATION;
            }
            else
            {
                mGasLerp -= elapsedFrames * DECELERATION;
            }
            mGasLerp = MathHelper.Clamp(mGasLerp, 0.0f, 1.0f);

            // Particles inherit only part of the carrier's motion: 20% horizontally. Vertically it
            // is 75% when moving in +Y with the angle exactly PiOver2, and 20% otherwise. velocity
            // is a struct parameter, so the caller's value is unchanged.
            velocity.X *= 0.2f;
            if (velocity.Y > 0.0f && angle == MathHelper.PiOver2)
            {
                velocity.Y *= 0.75f;
            }
            else
            {
                velocity.Y *= 0.2f;
            }

            mDistortionSpawner.SetPosition(position);
            mDistortionSpawner.SetVelocity(velocity);
            mDistortionSpawner.SetRotation(angle);

            // Emission follows the ramp, so at 0 no new particles are spawned, while particles
            // already alive still play out.
            mDistortionSpawner.SetEmissionScale(mGasLerp);
            
            mDistortionSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
            mDistortionSpawner.SetAdditionalScale(GetParticleAdditionalScale());

            mRingSpawner.SetPosition(position);
            mRingSpawner.SetVelocity(velocity);
            mRingSpawner.SetRotation(angle);

            mRingSpawner.SetEmissionScale(mGasLerp);
            mRingSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
            mRingSpawner.SetAdditionalScale(GetParticleAdditionalScale());

            // Pauses only on the frame the gas first reaches 0, and resumes only on the first
            // nonzero frame. Lerp from 0 to 1 returns mGasLerp itself, so a value of 0.45 sets
            // volume 0.45.
            if (mGasLerp == 0.0f && mSoundPlaying)
            {
                mDistortionFieldSound.Pause();
                mSoundPlaying = false;
            }
            else if(mGasLerp > 0.0f)
            {
                if (!mSoundPlaying)
                {
                    mDistortionFieldSound.Resume();
                    mSoundPlaying = true;
                }
                float pan = MathHelper.Lerp(0.0f, 1.0f, mGasLerp);
                mDistortionFieldSound.SetVolume(pan);
            }

            // Damage is computed only from the distortion spawner's particles. The ring spawner's
            // particles are not passed here.
            mDistortionSpawner.GetBuffer().ComputeDamage(character, this, 0.6f);

            return mIsFiring;
        }
    }
}
