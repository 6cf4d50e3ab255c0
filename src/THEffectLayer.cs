/** FILE: THEffectLayer.cs
    PURPOSE: A collection of special effects to be rendered together.
*/

using System.Collections.Generic;

namespace WelveRex
{
    // class; THEffectLayer
    //
    // lists of explosions and projectiles per cache duration
    internal class THEffectLayer
    {
        /// <summary>
        /// Each outer list holds one inner list per cache duration. The constructor creates seven,
        /// so indexes zero to six are the valid buckets.
        /// </summary>
        public List<List<THSpriteExplosion>> mSpriteExplosions = new List<List<THSpriteExplosion>>();
        public List<List<THSpriteExplosion>> mSpriteExplosionsToAdd = new List<List<THSpriteExplosion>>();
        public List<List<THSpriteExplosion>> mSpriteExplosionsToRemove = new List<List<THSpriteExplosion>>();
        public List<List<THProjectile>> mProjectiles = new List<List<THProjectile>>();
        public List<List<THProjectile>> mProjectilesToAdd = new List<List<THProjectile>>();
        public List<List<THProjectile>> mProjectilesToRemove = new List<List<THProjectile>>();

        // constructor
        public THEffectLayer()
        {
            // All six outer lists get the same bucket count. The capacities passed here are only
            // initial sizes, and the inner lists grow past them.
            for (int i = 0; i < 7; ++i)
            {
                mSpriteExplosions.Add(new List<THSpriteExplosion>(16));
                mSpriteExplosionsToAdd.Add(new List<THSpriteExplosion>(16));
                mSpriteExplosionsToRemove.Add(new List<THSpriteExplosion>(16));
                mProjectiles.Add(new List<THProjectile>(32));
                mProjectilesToAdd.Add(new List<THProjectile>(8));
                mProjectilesToRemove.Add(new List<THProjectile>(8));
            }
        }
    }
}
