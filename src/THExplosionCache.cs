/** FILE: THExplosionCache.cs
    PURPOSE: A data object that stores explosion effects.
*/

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    // class: THExplosionCache
    //
    // store explosions
    internal class THExplosionCache
    {
        // attributes
        private THSpriteExplosion[] mExplosions;
        /// <summary>
        /// Round-robin slot; only StartExplosion advances it.
        /// </summary>
        private int mNextIndex;
        /// <summary>
        /// An explosion not updated for more than this many logic frames is treated as abandoned
        /// and may be reclaimed even though it has not finished.
        /// </summary>
        private const float ZOMBIE_PRUNE_FRAMES = 300.0f;
        private THEffectCacheDuration mDuration = THEffectCacheDuration.ROOM;

        // constructor
        internal THExplosionCache(THSpriteExplosionData data, THSpriteData spriteData, Texture2D texture, Effect effect)
        {
            mDuration = data.mCacheDuration;
            // A maximum count of zero leaves the array empty, and any later lookup at the current
            // slot then throws.
            mExplosions = new THSpriteExplosion[data.mMaxCount];
            // Rebirth explosions fill every slot with the damageable rebirth subclass, and all
            // other types use the base explosion.
            if (data.mType == THSpriteExplosionType.REBIRTH)
            {
                for (int i = 0; i < data.mMaxCount; ++i)
                {
                    mExplosions[i] = new THDamageableRebirthExplosion(data, spriteData, texture, effect);
                }
            }
            else
            {
                for (int i = 0; i < data.mMaxCount; ++i)
                {
                    mExplosions[i] = new THSpriteExplosion(data, spriteData, texture, effect);
                }
            }
        }

        // getter; GetDuration
        internal THEffectCacheDuration GetDuration()
        {
            return mDuration;
        }

        // method; GetNextExplosion
        //
        // gets an unused explosion from the cache    
        internal THSpriteExplosion GetNextExplosion()
        {
            // Only peeks at the current slot without advancing, so repeated calls return the same
            // explosion until StartExplosion moves on.
            THSpriteExplosion candidateExplosion = mExplosions[mNextIndex];
            if (candidateExplosion.IsFinished())
            {
                return candidateExplosion;
            }
            else
            {
                return null;
            }
        }

        // method; StartExplosion
        //
        // starts if there is an unused explosion
        internal THSpriteExplosion StartExplosion(Vector2 position, THWeapon weapon, THCharacter character, THBaseSprite attachSprite, string attachmentPoint, THAllegiance allegiance)
        {
            THSpriteExplosion explosion = mExplosions[mNextIndex];
            bool startNextExplosion = false;
            // Only the single slot at mNextIndex is examined. If it is busy and not stale, the
            // call returns null even when other slots are finished.
            if (explosion.IsFinished())
            {
                startNextExplosion = true;
            }
            // if there were no finished explosions, check possible zombie explosion
            else
            {
                float currentFrame = DalviLin.mGame.GetTotalLogicFrames();
                float lastUpdate = explosion.GetLastUpdate();
                // prune zombie explosions
                float elapsed = currentFrame - lastUpdate;
                // Example: an explosion last updated at frame 1000, checked at frame 1301, gives
                // an elapsed 301, above 300, so the busy slot is reclaimed.
                if (elapsed > ZOMBIE_PRUNE_FRAMES)
                {
                    startNextExplosion = true;
                }
            }

            if (startNextExplosion)
            {
                startNextExplosion = true;
                explosion = mExplosions[mNextIndex];
                // The index wraps before Explode runs, so the next call tries the following slot.
                mNextIndex = (mNextIndex + 1) % mExplosions.Length;
                explosion.Explode(position, weapon, character, attachSprite, attachmentPoint, allegiance);
                return explosion;
            }
            return null;
        }
    }
}
