/*
 * A serpent drone body segment with no health of its own: it forwards every hit to its parent
 * drone. After the drone calls BeginPreDeath, it counts the given frames down and then starts
 * dying itself.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THSerpentDroneBodySeg))]
    internal class THSerpentDroneBodySeg : THNPC
    {
        private bool mPreDeath;
        private float mPreDeathFrames;

        private THSerpentDrone mParent;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSerpentDroneBodySeg", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData,
            Vector2 position, bool flipH, bool flipV)
        {
            return new THSerpentDroneBodySeg(content, npcData, position);
        }

        internal THSerpentDroneBodySeg(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
        }

        internal void SetParent(THSerpentDrone parent)
        {
            mParent = parent;
        }

        internal void BeginPreDeath(float frames)
        {
            mPreDeath = true;
            mPreDeathFrames = frames;
        }

        /// <summary>
        /// SetParent must have been called before any hit arrives.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            return mParent.TakeDamage(weapon, attacker, ref collisionResults);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // The countdown pauses while the segment is paused or already dying.
            if (mIsAlive && !mPaused && !mIsDying)
            {
                if (mPreDeath)
                {
                    mPreDeathFrames -= elapsedFrames;
                    if(mPreDeathFrames <= 0f)
                    {
                        BeginDeath();
                    }
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
