/*
 * Weapon shared by four factory keys. Each Update checks that the weapon is equipped and allowed
 * to fire, then, for a THIndra wielder, polls the action and asks the character to fire this
 * weapon while it is held. The projectiles it creates home in on the firer's target.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    // ------------------------------------------------
    // Declaration
    // ------------------------------------------------
    [THFactory(typeof(THHeatSeeker))]
    class THHeatSeeker : THWeapon
    {
        // ------------------------------------------------
        // Static Methods
        // ------------------------------------------------
        public static void AddToFactory()
        {
            // Four keys, one constructor: each registered name produces a THHeatSeeker.
            THWeaponFactory.AddDelegate("HeatSeeker", Create);
            THWeaponFactory.AddDelegate("SentinelHeatSeeker", Create);
            THWeaponFactory.AddDelegate("HunterDroneMissile", Create);
            THWeaponFactory.AddDelegate("BullDroneMissile", Create);
        }

        // ------------------------------------------------
        // Static Methods
        // ------------------------------------------------
        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THHeatSeeker(content, weaponData, spriteData, texture);
        }

        public THHeatSeeker(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) :
            base(content, weaponData, spriteData, texture)
        {

        }

        public override void Fire(THCharacter character, float angle)
        {
            base.Fire(character, angle);
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            mIsFiring = false;

            // Only a THIndra wielder fires from here. Any other character, an unequipped weapon or
            // a false canFire returns false. FireWeapon is called on every update the action is
            // held, and this method itself does not limit how often.
            if (mEquipped & canFire)
            {
                THIndra indra = character as THIndra;

                if (indra != null)
                {
                    mIsFiring = indra.mInput.ActionDown(mAction);

                    if (mIsFiring)
                    {
                        indra.FireWeapon(this);
                    }
                }
            }

            return mIsFiring;
        }

        public override THProjectile CreateProjectile()
        {
            // Every projectile from this weapon steers toward the firer's target.
            return new THHeatSeekerProjectile(this);
        }
    }
}
