/*
 * Builds a chain of body segments in which each segment trails its parent by a fixed number of
 * frames, plus two attachable NPC parts that react to an overheat hack by exploding and damaging
 * themselves. THSkyDroneBodySegHolder links itself to its parent in Initialize and records the
 * parent's position in a ring buffer once per whole frame. It copies the delayed Y and clamps X to
 * a maximum gap from the parent's live X. UpdateAngle then picks facing and an animation frame
 * from the slope between neighbours. THSkyDroneTurbine and THSkyDroneMissilePod share the same
 * overheat handling and draw themselves only once they or their parent stop being alive.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    internal class THSkyDroneBodySegHolder
    {
        private THBaseSprite mSprite;
        private THSkyDroneBodySegHolder mParentSeg;
        private THSkyDroneBodySegHolder mChildSeg;
        private float mSyncFrames;
        /// <summary>
        /// Ring buffer of recent parent positions; its length is the delay in whole frames, and it
        /// only exists for segments that have a parent.
        /// </summary>
        private Vector2[] mParentPositions;
        private int mCurrentParentPosition;

        private Vector2 mPosition;

        private float mXDistance;

        /// <summary>
        /// Starts at 3; TakeDamage subtracts without a floor, so the value can go below zero.
        /// </summary>
        private int mHitPoints = SEGMENT_HIT_POINTS;
        internal const int SEGMENT_HIT_POINTS = 3;

        internal THSkyDroneBodySegHolder(THBaseSprite sprite)
        {
            mSprite = sprite;
        }

        internal void Initialize(THSkyDroneBodySegHolder parent, Vector2 position, float maxXDistance, int syncFrames)
        {
            mParentSeg = parent;
            mPosition = position;
            mXDistance = maxXDistance;

            if (parent != null)
            {
                parent.SetChild(this);
            }

            if (parent != null)
            {
                // syncFrames must be at least 1, because SyncToParent indexes this buffer and
                // takes a modulo by its length. Filling every slot with the parent's current
                // position keeps the segment from sliding in from the origin while the buffer
                // warms up.
                mParentPositions = new Vector2[syncFrames];

                for (int i = 0; i < mParentPositions.Length; i++)
                {
                    mParentPositions[i] = parent.GetPosition();
                }
            }
        }

        internal THSkyDroneBodySegHolder GetParent()
        {
            return mParentSeg;
        }

        internal void SetChild(THSkyDroneBodySegHolder child)
        {
            mChildSeg = child;
        }

        internal void SetParent(THSkyDroneBodySegHolder parent)
        {
            mParentSeg = parent;
        }

        internal void TakeDamage(int damage)
        {
            mHitPoints -= damage;
        }

        internal int GetHitPoints()
        {
            return mHitPoints;
        }

        internal void SetPosition(Vector2 position)
        {
            mPosition = position;
        }

        internal Vector2 GetPosition()
        {
            return mPosition;
        }

        internal float GetAngle()
        {
            return mSprite.GetAngle();
        }

        internal THSprite GetSprite()
        {
            return (THSprite)mSprite;
        }

        internal void SyncToParent()
        {
            if (mParentSeg != null)
            {
                Vector2 parentPos = mParentSeg.GetPosition();

                // Writes the live parent position into the current slot, then reads the next slot,
                // which holds the oldest entry. With a buffer of 4 that entry was written four
                // syncs ago; with a buffer of 1 it is the value just written, so there is no
                // delay.
                mParentPositions[mCurrentParentPosition] = parentPos;
                int neckPos = (mCurrentParentPosition + 1) % mParentPositions.Length;
                Vector2 syncedPos = mParentPositions[neckPos];

                mPosition.Y = syncedPos.Y;

                // X is not delayed. It is only pulled in when the gap to the parent's live X
                // exceeds mXDistance, and the sign keeps the segment on whichever side it already
                // is.
                Vector2 distToParent = mPosition - parentPos;
                float xDistance = Math.Abs(distToParent.X);

                if (xDistance > mXDistance)
                {
                    // place at front or back at the ideal distance
                    distToParent.X /= xDistance;
                    distToParent.X *= mXDistance;
                    mPosition.X = parentPos.X + distToParent.X;
                }

                mCurrentParentPosition = (mCurrentParentPosition + 1) % mParentPositions.Length;
            }
        }

        /// <summary>
        /// Facing follows the left-to-right order of parent and child. The head has no parent, so
        /// it measures itself against its child and keeps its facing; it must have a child, or
        /// mChildSeg is null in that branch.
        /// </summary>
        internal void UpdateAngle()
        {
            Vector2 parentPos;
            Vector2 childPos;

            if (mParentSeg != null)
            {
                parentPos = mParentSeg.GetPosition();

                if (mChildSeg != null)
                {
                    childPos = mChildSeg.GetPosition();
                }
                else
                {
                    childPos = GetPosition();
                }

                if (parentPos.X >= childPos.X)
                {
                    mSprite.SetFacing(THFacingDirs.Right);
                }
                else
                {
                    mSprite.SetFacing(THFacingDirs.Left);
                }
            }
            else
            {
                parentPos = GetPosition();
                childPos = mChildSeg.GetPosition();
            }

            // update our angle
            Vector2 segVector = parentPos - childPos;
            if (segVector != Vector2.Zero)
            {
                // Asin of the normalised Y gives -90 to 90 degrees, so only the vertical slope
                // counts, not which side the parent is on.
                float angle = MathHelper.ToDegrees((float)Math.Asin(Vector2.Normalize(segVector).Y));
                float maxAngle = 60.0f;

                float frames = mSprite.GetKeyFrameCount() - 1;
                // Maps +60 degrees to frame 0, 0 degrees to the middle and -60 degrees to the last
                // frame, clamped beyond that. With 5 key frames (frames = 4), 0 degrees gives (0 +
                // 1) * 0.5 * 4 = 2, and +90 gives -1, which is clamped to 0.
                int frameIndex = (int)MathHelper.Clamp(THUtil.RoundBetter((-(angle / maxAngle) + 1.0f) * 0.5f * frames, 1.0f), 0.0f, frames);
                mSprite.SetFrameIndex(frameIndex);
            }
        }

        internal void Update(float elapsedFrames)
        {
            // Only linked segments move here; the head's position comes solely from SetPosition.
            if (mParentSeg != null)
            {
                mSyncFrames += elapsedFrames;
                // Runs one sync per whole elapsed frame and carries the remainder, so the delay
                // counts frames regardless of step size. An elapsedFrames of 2.5 runs two syncs
                // and keeps 0.5; 0.4 runs none.
                while (mSyncFrames >= 1.0f)
                {
                    mSyncFrames -= 1.0f;
                    SyncToParent();

                    mSprite.SetPosition(mPosition);
                }
            }
        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            mSprite.Draw(spriteBatch);
        }
    }

    [THFactory(typeof(THSkyDroneTurbine))]
    internal class THSkyDroneTurbine : THSubNPC
    {
        private THWeapon mOverheatWeapon;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSkyDroneTurbine", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSkyDroneTurbine(content, npcData, position);
        }

        internal THSkyDroneTurbine(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position)
        {
            // Each part fetches its own SkyDroneOverheat weapon instance, which serves both the
            // hack explosion and the self-damage.
            mOverheatWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SkyDroneOverheat");
        }

        internal override void SetParent(THNPC parent)
        {
            base.SetParent(parent);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // we reset weapons after losing focus so need to replace that weapon instance
            mOverheatWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SkyDroneOverheat");
        }

        protected override void ApplyInstantHack(THHackEffect hack)
        {
            hack.OnApply(this);

            THHackEffectType type = hack.mData.mType;
            switch (type)
            {
                case THHackEffectType.OVERHEAT:
                    // The explosion starts at the collision bounds centre with FRIEND allegiance.
                    // The turbine then hits itself with the same weapon, passing a fresh collision
                    // result and null as the second argument.
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("HunterDroneOverheatMasterExplosion", GetWorldCollisionBounds().mCenter, mOverheatWeapon, this, THAllegiance.FRIEND);
                    THCollisionResults cr = new THCollisionResults();
                    TakeDamage(mOverheatWeapon, null, ref cr);
                    break;
                default:
                    break;
            }
        }

        internal void Fire(string prefix)
        {
            if (mIsAlive)
            {
                float angle = mSprite.GetAttachmentAngle("Muzzle0");
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            if (mOverheatWeapon != null)
            {
                mOverheatWeapon.Update(elapsedFrames);
            }
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // While both this part and its parent are alive, nothing is drawn here. Once either is
            // dying or dead, the part draws itself through CustomDraw. mParent must be set before
            // the first draw.
            if(IsDyingOrDead() || !mParent.IsAlive())
            {
                CustomDraw(spriteBatch, camera, effect);
            }
        }
    }

    [THFactory(typeof(THSkyDroneMissilePod))]
    internal class THSkyDroneMissilePod : THSubNPC
    {
        private THWeapon mOverheatWeapon;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSkyDroneMissilePod", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THSkyDroneMissilePod(content, npcData, position);
        }

        internal THSkyDroneMissilePod(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position)
        {
            mOverheatWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SkyDroneOverheat");
        }

        internal override void SetParent(THNPC parent)
        {
            base.SetParent(parent);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // we reset weapons after losing focus so need to replace that weapon instance
            mOverheatWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SkyDroneOverheat");
        }

        protected override void ApplyInstantHack(THHackEffect hack)
        {
            hack.OnApply(this);

            THHackEffectType type = hack.mData.mType;
            switch (type)
            {
                case THHackEffectType.OVERHEAT:
                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion("HunterDroneOverheatMasterExplosion", GetWorldCollisionBounds().mCenter, mOverheatWeapon, this, THAllegiance.FRIEND);
                    THCollisionResults cr = new THCollisionResults();
                    TakeDamage(mOverheatWeapon, null, ref cr);
                    break;
                default:
                    break;
            }
        }

        internal void Fire(string prefix)
        {
            if (mIsAlive)
            {
                float angle = mSprite.GetAttachmentAngle("Muzzle0");
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);

            if (mOverheatWeapon != null)
            {
                mOverheatWeapon.Update(elapsedFrames);
            }
        }

        /// <summary>
        /// Empty override: whatever the base update does through UpdateSprite is skipped for pods.
        /// </summary>
        protected override void UpdateSprite(float elapsedFrames)
        {
            // don't update us
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (IsDyingOrDead() || !mParent.IsAlive())
            {
                CustomDraw(spriteBatch, camera, effect);
            }
        }
    }
}
