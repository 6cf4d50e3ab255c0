/*
 * Holds the XML-loaded settings shared by damageable tiles of one kind: hardness, hit points,
 * effect and sound names, persistence, reconstruct time, drop chances and trophy. It also keeps
 * the sound objects given after load through the setters. THDamageableRebirthExplosion, once
 * SetTileInfo links it to a tile, shows that tile again when it finishes.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    public class THDamageableTileData
    {
        [XmlAttribute("mName")]
        public string mName;

        public int mHardness;
        public int mHitPoints;
        public int mMaxHitPoints;

        public bool mCrackVisible;

        public string mDestructSpriteExplosion;
        public string mDestructSpriteShatter;
        public string mRebirthExplosion;

        public string mDamageSoundName;
        public string mDestructSoundName;
        public string mRebirthSoundName;

        public bool mPreserveCollision;

        public bool mItemDrop;

        public bool mPersistent;
        public bool mTransWorld;

        /// <summary>
        /// Tiles reconstruct only when this is above zero, so the default -1 leaves destroyed tiles
        /// broken.
        /// </summary>
        public float mTimeUntilReconstruct = -1.0f;

        public float mHealthDropChance = 0.3f;
        /// <summary>
        /// 0 stops the drop, a positive value is used as is, and a negative one is taken from
        /// mHitPoints.
        /// </summary>
        public int mHealthDropPoints = 25;

        public float mNanoDropChance = 0.3f;
        public int mNanoDropPoints = 25;

        public THTrophies mTrophyType = THTrophies.NONE;

        private THSoundEffect mDamageSound;
        private THSoundEffect mDestructSound;
        private THSoundEffect mRebirthSound;

        internal void SetDamageSound(THSoundEffect damageSound)
        {
            mDamageSound = damageSound;
        }

        internal THSoundEffect GetDamageSound()
        {
            return mDamageSound;
        }

        internal void SetDestructSound(THSoundEffect destructSound)
        {
            mDestructSound = destructSound;
        }

        internal THSoundEffect GetDestructSound()
        {
            return mDestructSound;
        }

        internal void SetRebirthSound(THSoundEffect rebirthSound)
        {
            mRebirthSound = rebirthSound;
        }

        internal THSoundEffect GetRebirthSound()
        {
            return mRebirthSound;
        }
    }

    internal class THDamageableRebirthExplosion : THSpriteExplosion
    {
        private THDamageableTile mDamageableTile;
        private int mTileIndex;
        private THTileMapGroup mTileMap;

        public THDamageableRebirthExplosion(THSpriteExplosionData explosionData, THSpriteData spriteData, Texture2D texture, Effect effect) : base(explosionData, spriteData, texture, effect)
        {
        }

        public void SetTileInfo(THDamageableTile damageableTile, THTileMapGroup tileMap, int tileIndex)
        {
            mDamageableTile = damageableTile;
            mTileIndex = tileIndex;
            mTileMap = tileMap;
        }

        /// <summary>
        /// SetTileInfo must come first. Breaking the tile again mid-effect ends the explosion
        /// without showing the tile, so it stays hidden.
        /// </summary>
        public override void Update(float elapsedFrames)
        {
            if (mDamageableTile.IsDestructed())
            {
                mFinished = true;
                return;
            }

            base.Update(elapsedFrames);

            if (mFinished)
            {
                // Show the tile again
                mTileMap.SetHidden(mTileIndex, false);
            }
        }
    }
}
