/*
 * Fires scythe projectiles that slow down along their flight direction and replay the weapon's
 * fire sound as a periodic whoosh while alive. THScythe only swaps in this projectile type; all
 * the timing lives in the projectile's frame counter.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THScytheProjectile : THProjectile
    {
        private float mFrameCount = 0.0f;
        private const float ACCELERATION = 0.085f;
        private const float FRAMES_PER_WHOOSH = 20.0f;

        public THScytheProjectile(THWeapon weapon)
            : base(weapon)
        {

        }

        public override void Fire(THCharacter character, THAllegiance allegiance, Microsoft.Xna.Framework.Vector2 position, float angle)
        {
            // The base Fire runs first so mVelocity holds the launch velocity that the
            // deceleration is built from, pointing opposite the launch direction with magnitude
            // 0.085.
            base.Fire(character, allegiance, position, angle);
            
            // make the scythe decelerate
            SetAcceleration(-Microsoft.Xna.Framework.Vector2.Normalize(mVelocity) * ACCELERATION);

            // this is an overlapping sfx, so don't play initial whoosh
            mFrameCount = FRAMES_PER_WHOOSH;
        }

        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames);
        
            if (mIsAlive)
            {
                // Counts down only while alive. Each time it reaches zero the fire sound plays
                // again, passing -0.5, and the counter resets to 20, so the first whoosh comes 20
                // frames after launch.
                mFrameCount -= elapsedFrames;
                
                if (mFrameCount <= 0.0f)
                {
                    mWeapon.GetFireSoundEffect().Play(-0.5f);
                    mFrameCount = FRAMES_PER_WHOOSH;
                }
            }
        }
    }

    class THScythe : THWeapon
    {
        public THScythe(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
        }

        public override THProjectile CreateProjectile()
        {
            return new THScytheProjectile(this);
        }
    }
}
