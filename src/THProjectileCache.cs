/** FILE: THProjectileCache.cs
    PURPOSE: A data object that stores reusable projectiles.
*/


namespace WelveRex
{
// class: THProjectileCache
    // stores projectiles for reuse
    internal class THProjectileCache
    {
        // attributes
        private THProjectile[] mProjectiles;
        private int mNextIndex;

        // constructor
        public THProjectileCache(THWeapon weapon)
        {
            THWeaponData data = weapon.mWeaponData;
            mProjectiles = new THProjectile[data.mMaxProjectiles];
            // The whole pool is created up front. mMaxProjectiles must be at least 1, or firing
            // fails on an empty array.
            for (int i = 0; i < data.mMaxProjectiles; ++i)
            {
                mProjectiles[i] = weapon.CreateProjectile();
            }
        }

        // method; GetProjectileAtIndex
        //
        // returns projectile at index
        public THProjectile GetProjectileAtIndex(int index)
        {
            return mProjectiles[index];
        }

        // method; FireProjectile
        //
        // fires the next projectile if it is unused
        public THProjectile FireProjectile(THCharacter character, THAllegiance allegiance, Microsoft.Xna.Framework.Vector2 position, float angle)
        {
            THProjectile projectile = null;
            // Only the next slot in rotation is checked. If it is still live, this returns null
            // even when other slots are free.
            THProjectile candidateProjectile = mProjectiles[mNextIndex];
            if (candidateProjectile.IsDestroyed())
            {
                projectile = candidateProjectile;
                // The index advances only when a shot fires, so a blocked slot is retried on the
                // next call.
                mNextIndex = (mNextIndex + 1) % mProjectiles.Length;
                projectile.Fire(character, allegiance, position, angle);
                return projectile;
            }
            return projectile;
        }
    }
}
