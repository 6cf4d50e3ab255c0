/*
 * Fires projectiles that, while alive, periodically shoot a pair of shards straight out to each
 * side of their path. THVerticalSpread looks up the VerticalSpreadShard weapon from the factory on
 * its first Fire and exposes it through GetShardWeapon. Each projectile uses it to launch the
 * shards from its own position with its own allegiance.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THVerticalSpreadProjectile : THProjectile
    {
        private const float FRAMES_PER_SHOT = 15.0f;
        private float mFiringFrames = FRAMES_PER_SHOT;

        public THVerticalSpreadProjectile(THWeapon weapon)
            : base(weapon)
        {

        }

        public override void Update(float elapsedFrames)
        {
            base.Update(elapsedFrames);

            if (mIsAlive)
            {
                mFiringFrames -= elapsedFrames;
                // Fires once the counter drops below zero, then resets to 15 rather than adding to
                // it. Pairs therefore come every 15 frames or slightly more.
                if (mFiringFrames < 0.0f)
                {
                    THWeapon shardWeapon = (mWeapon as THVerticalSpread).GetShardWeapon();
                    // The angles are ±90 degrees from the projectile's angle, giving one shard on
                    // each side; no character is passed.
                    shardWeapon.Fire(null, mPosition, null, mAllegiance, mAngle + MathHelper.PiOver2);
                    shardWeapon.Fire(null, mPosition, null, mAllegiance, mAngle - MathHelper.PiOver2);
                    mFiringFrames = FRAMES_PER_SHOT;
                }
            }
        }
    }

    [THFactoryAttribute(typeof(THVerticalSpread))]
    class THVerticalSpread : THWeapon
    {
        private THWeapon mShardWeapon;

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("VerticalSpread", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THVerticalSpread(content, weaponData, spriteData, texture);
        }

        public THVerticalSpread(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
        }

        public THWeapon GetShardWeapon()
        {
            return mShardWeapon;
        }

        public override THProjectile CreateProjectile()
        {
            return new THVerticalSpreadProjectile(this);
        }
        
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Looked up before the base Fire runs, so the shard weapon is set before any of that
            // firing work happens.
            if (mShardWeapon == null)
            {
                mShardWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("VerticalSpreadShard");
            }

            base.Fire(character, muzzleName, allegiance, angle);
        }
    }
}
