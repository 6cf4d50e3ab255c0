/*
 * Runs a held-trigger particle weapon that drives one particle spawner rather than projectiles.
 * The spawner uses the Shards spawner data, and a plugin tied to this weapon is attached to its
 * buffer. Update recomputes the firing state from the held action each frame. It also moves the
 * spawner to the muzzle with damped velocity and switches emission on or off. A sound plays on the
 * press edge and then every four frames while held. Unequip cuts emission at once.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THShards : THWeapon
    {
        private THSoundEffect mShardsSound;
        private const float FRAMES_PER_SOUND = 4.0f;
        private THParticleSpawner mCentralSpawner;
        private float mSoundTicks = 0.0f;

        public THShards(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            mShardsSound = DalviLin.mGame.mAudio.mShardsSound;

            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mCentralSpawner = particleManager.AllocateSpawner(content, particleManager.GetSpawnerData("Shards"), DalviLin.mGame.GetSpriteEffect());
            THParticleBuffer particleBuffer = mCentralSpawner.GetBuffer();
            particleBuffer.AddPreUpdatePlugin(new THStickToTargetParticlePlugin(particleBuffer, this));
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            return;
        }

        public override bool RequiresUpdate()
        {
            // Keeps receiving updates after unequip while still flagged as firing, so the next
            // Update can clear the flag and zero emission.
            return (this.IsEquipped() || mIsFiring);
        }

        public override void Unequip()
        {
            base.Unequip();

            // Emission is cut at once so the spawner stops producing particles even if Update is
            // not called again.
            mCentralSpawner.SetEmissionScale(0.0f);
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            // The cast result is only used when equipped and allowed to fire, which requires the
            // wielder to be a THIndra in that case.
            THIndra indra = character as THIndra;

            bool wasFiring = mIsFiring;
            mIsFiring = false;
            if (mEquipped && canFire)
            {
                mIsFiring = indra.mInput.ActionDown(mAction);
            }

            // Plays on the press edge and primes the repeat timer.
            if (!wasFiring && mIsFiring)
            {
                mShardsSound.Play();
                mSoundTicks = FRAMES_PER_SOUND;
            }

            // Only part of the wielder's velocity is passed to the spawner, so emitted shards
            // trail the body; 0.2 keeps a fifth.
            velocity.X *= 0.2f;
            if (velocity.Y > 0.0f && angle == MathHelper.PiOver2)
            {
                // don't decouple shards from the body as much if there is upward momentum but we are facing straight up
                velocity.Y *= 0.75f;
            }
            else
            {
                velocity.Y *= 0.2f;
            }

            // Position, velocity and rotation are refreshed even when not firing, so the spawner
            // stays with the muzzle.
            mCentralSpawner.SetPosition(position);
            mCentralSpawner.SetVelocity(velocity);
            mCentralSpawner.SetRotation(angle);

            if (mIsFiring)
            {
                mSoundTicks -= elapsedFrames;
                if (mSoundTicks <= 0.0f)
                {
                    mShardsSound.Play();
                    // Adds rather than resets so leftover time carries over. With 1.5 frames per
                    // update the timer goes 4, 2.5, 1, -0.5, plays, then 3.5.
                    mSoundTicks += FRAMES_PER_SOUND;
                }

                // Full emission while held, with extra particle lifespan and scale taken from the
                // weapon.
                mCentralSpawner.SetEmissionScale(1.0f);
                mCentralSpawner.SetAdditionalMaxAge(GetParticleAdditionalLifeSpan());
                mCentralSpawner.SetAdditionalScale(GetParticleAdditionalScale());
            }
            else
            {
                mCentralSpawner.SetEmissionScale(0.0f);
            }

            return mIsFiring;
        }
    }
}
