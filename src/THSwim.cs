/*
 * Fires a stream of wobbling projectiles while the action is held. THSwim.Update handles its own
 * fire timing and calls the base Fire with muzzle Muzzle0 each time the cooldown runs out,
 * counting shots. Its own Fire override does nothing. Each THSwimProjectile reads that shot count
 * when fired to choose a wide or narrow wobble. On each update after that, once its one-frame
 * timer has run out, it turns its velocity by a random angle whose size ramps in over the first
 * three frames of flight.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THSwimProjectile : THProjectile
    {
        private float mRandomizeFrames = 0.0f;
        private float mEnvelopeFrames = 0.0f;
        private const float RANDOMIZE_FRAMES = 1.0f;
        private const float RANDOMIZE_ENVELOPE_FRAMES = 3.0f;
        /// <summary>
        /// Full width of the random turn range in radians. Each turn is drawn uniformly from half
        /// of it on either side of zero.
        /// </summary>
        public const float RANDOMIZE_ANGLE = 1.7951958f;

        private float mRandomizeAngle = RANDOMIZE_ANGLE;
        private float mRandomizeMultiplier = 1.0f;

        public THSwimProjectile(THWeapon weapon, float randomizeMultiplier)
            : base(weapon)
        {
            mRandomizeFrames = RANDOMIZE_FRAMES;
            mRandomizeMultiplier = randomizeMultiplier;
        }

        public override void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
        {
            base.Fire(character, allegiance, position, angle);

            // Every third shot by count, starting at count zero, wobbles at a tenth of the range.
            // The count is read as it stands when this runs, and THSwim.Update increments it only
            // after base Fire returns.
            mRandomizeAngle = RANDOMIZE_ANGLE * mRandomizeMultiplier;
            THSwim swim = mWeapon as THSwim;
            if ( swim.GetShotCount() % 3 == 0)
			{
                mRandomizeAngle *= 0.1f;
			}
        }

        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames);

            if (mIsAlive)
            {
                mEnvelopeFrames += elapsedFrames;
                // The envelope counts up to 3 frames and holds there, scaling the turn from none
                // to full. Example: after 1 frame the factor is 1/3, so the turn is at most a
                // sixth of the range either way.
                mEnvelopeFrames = Math.Min(mEnvelopeFrames, RANDOMIZE_ENVELOPE_FRAMES);

                mRandomizeFrames -= elapsedFrames;

                if (mRandomizeFrames <= 0.0f)
                {
                    float randomAngle = MathHelper.Lerp(-mRandomizeAngle * 0.5f, mRandomizeAngle * 0.5f, (float)mCharacter.GetRandom().NextDouble());
                    float envelopeLerp = 0.0f;
                    envelopeLerp = mEnvelopeFrames/RANDOMIZE_ENVELOPE_FRAMES;
                    Matrix matrix = Matrix.CreateRotationZ(randomAngle*envelopeLerp); 
                    
                    // A pure rotation changes only the direction; speed is kept.
                    mVelocity = Vector2.Transform(mVelocity, matrix);

                    // Reset rather than added to, so at most one turn happens per update whatever
                    // elapsedFrames is.
                    mRandomizeFrames = RANDOMIZE_FRAMES;
                }
            }
        }
    }

    [THFactoryAttribute(typeof(THSwim))]
    class THSwim : THWeapon
    {
        private float mFrameCount = 0.0f;
        private int mShotCount = 0;

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("Swim", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THSwim(content, weaponData, spriteData, texture);
        }

        public THSwim(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            mFrameCount = 0.0f;
        }

        public override THProjectile CreateProjectile()
        {
            // A multiplier of 1 gives the full RANDOMIZE_ANGLE range.
            return new THSwimProjectile(this, 1.0f);
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Left empty so the generic fire path does nothing; shots are fired from Update
            // instead.
            return;
        }

        public virtual int GetShotCount()
        {
            return mShotCount;
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            THIndra indra = character as THIndra;

            // Firing needs the weapon equipped, firing allowed and the action held; the THIndra
            // cast is only used on that path.
            mIsFiring = false;
            if (mEquipped && canFire)
            {
                mIsFiring = indra.mInput.ActionDown(mAction);
            }

            if (mIsFiring)
            {
                // mFrameCount is zero on the first held frame, so the first shot fires at once.
                // Adding the cooldown, rather than setting it, keeps the cadence steady when a
                // frame overshoots.
                mFrameCount -= elapsedFrames;
                if (mFrameCount <= 0.0f)
                {
                    // fire normally
                    base.Fire(character, "Muzzle0", character.GetAllegiance(), angle);

                    mFrameCount += GetCoolDown();
                    mShotCount++;
                }
            }
            else
            {
                // Releasing clears both counters, so the next press fires at once and the
                // narrow-wobble pattern restarts at count zero.
                mFrameCount = 0.0f;
                mShotCount = 0;
            }

            return mIsFiring;
        }
    }
}
