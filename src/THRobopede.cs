/*
 * Moves a centipede-like enemy around a closed path of vertices, with a chain of body segments
 * trailing behind its head. The constructor snaps the head to the nearest path vertex, creates
 * each segment as its own NPC wrapped in a holder that follows the one ahead after a fixed delay,
 * adds them to the room and pre-runs the update so the chain starts stretched out. Each update
 * moves the head toward the next vertex, then updates every holder's position and then every
 * holder's angle. Damage raises a speed factor shared with the segments.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THRobopede))]
    class THRobopede : THNPC
    {
        THMapObject mCurrentPathObject;
        int mCurrentVertexIndex;
        /// <summary>
        /// The chain has this many body segments behind the head holder; the last is the tail.
        /// </summary>
        const int NUM_BODY_SEGS = 4;
        internal const float SPEED = 1.5f;
        const float HEAD_SEG_LENGTH = 24.0f;
        const float BODY_SEG_LENGTH = 24.0f;

        List<THRobopedeBodySegHolder> mBodySegs = new List<THRobopedeBodySegHolder>(NUM_BODY_SEGS);
        Vector2 mCurrentDirection;
        THCharacter mTargetEnemy;
        THRobopedeBodySegHolder mHeadSeg;

        /// <summary>
        /// Speed factor range used by GetSpeedFactor here and in the segments: 1 at no damage, 1.67
        /// at full damage.
        /// </summary>
        internal const float SPEED_FACTOR_BASE = 1.0f;
        internal const float SPEED_FACTOR_MAX = 1.67f;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THRobopede",
              new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content,
          THMapObject mapObject, THNPCData npcData, Vector2 position,
          bool flipH, bool flipV)
        {
            return new THRobopede(content, npcData, position, mapObject);
        }

        public THRobopede(ContentManager content, THNPCData npcData,
            Vector2 position, THMapObject mapObject)
          : base(content, npcData, position, mapObject)
        {
            mSprite.PlayAnimation("HeadWalk", true);
            mCurrentDirection = Vector2.UnitX;
            mVelocity = Vector2.Zero;

            // Set starting position.

            DalviLin.GetGameplay().GetCurrentRoom().GetNearestPathObject(position,
              out mCurrentPathObject, out mCurrentVertexIndex);

            // Starts exactly on the nearest vertex of the nearest path in the current room.
            SetPosition(mCurrentPathObject.mVertices[mCurrentVertexIndex]);

            // Create the body segs.

            int segDelay0 = (int)Math.Ceiling(HEAD_SEG_LENGTH / SPEED);
            int segDelay1 = (int)Math.Ceiling(BODY_SEG_LENGTH / SPEED);

            mHeadSeg = new THRobopedeBodySegHolder(this);
            // The head holder has no parent, which marks the front end of the chain.
            mHeadSeg.Initialize(null, mPosition, segDelay0);
            THRobopedeBodySegHolder lastSeg = mHeadSeg;

            for (int i = 0; i < NUM_BODY_SEGS; i++)
            {
                THRobopedeBodySeg bodySeg = DalviLin.GetGameplay().GetNPCFactory().
                  Create(content, null, "RobopedeBodySeg", mPosition, false, false) as THRobopedeBodySeg;

                bodySeg.SetParent(this);

                THSprite segSprite = new THSprite((mSprite as THSprite).GetSpriteData(), (mSprite as THSprite).GetTexture());

                // Segment sizes shrink back along the chain: large, medium, small, then the end
                // piece, which is flagged as the tail.
                if (i < 1)
                {
                    segSprite.PlayAnimation("LargeSegmentWalk", true);
                }
                else if (i < 2)
                {
                    segSprite.PlayAnimation("MediumSegmentWalk", true);
                }
                else if (i < 3)
                {
                    segSprite.PlayAnimation("SmallSegmentWalk", true);
                }
                else
                {
                    segSprite.PlayAnimation("EndSegmentWalk", true);
                    bodySeg.SetTail(true);
                }

                // Offsets each segment's animation phase by half a frame per position so the legs
                // do not move in lockstep.
                segSprite.SetFrameCount(i * 0.5f);
                bodySeg.SetSprite(segSprite);

                THRobopedeBodySegHolder holder = new THRobopedeBodySegHolder(bodySeg);
                holder.Initialize(lastSeg, mPosition, segDelay1);
                lastSeg = holder;
                mBodySegs.Add(holder);
            }

            for (int i = NUM_BODY_SEGS - 1; i >= 0; i--)
            {
                // Added to the room from tail to head.
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(mBodySegs[i].GetNPC());
            }

            // Problem: the segments have to be in the exact start positions
            // when we are computing collisions with them!

            BeginMotion();

            // Pre-runs 16 * 4 = 64 one-frame updates so the segments are at their trailing
            // positions before any collision is computed.
            int numIterations = segDelay1 * NUM_BODY_SEGS;

            for (int i = 0; i < numIterations; i++)
            {
                UpdateInternal(1);
            }
        }

        internal List<THRobopedeBodySegHolder> GetBodySegs()
        {
            return mBodySegs;
        }

        void BeginMotion()
        {
            int vertexIndex;
            float intervalT;

            // Re-picks the current vertex from the position, since the move to the next vertex is
            // steered from this index.
            mCurrentPathObject.GetNearestVertex(mPosition, out vertexIndex, out intervalT);
            mCurrentVertexIndex = vertexIndex;
            mSprite.PlayAnimation("HeadWalk", true);
        }

        public override RectangleF GetVisualBounds()
        {
            RectangleF bounds = mSprite.GetVisualBounds();

            // The visual bounds cover the head and every segment.
            foreach (THRobopedeBodySegHolder seg in mBodySegs)
            {
                bounds = RectangleF.Union(seg.GetSprite().GetVisualBounds(), bounds);
            }

            return bounds;
        }

        public override void BeginDeath()
        {
            base.BeginDeath();

            // Unlocks the Robopede trophy on the first kill, then records a key point in the save.
            if (DalviLin.mGame.GetTrophyManager().
                IsUnlocked(THTrophies.Robopede) == false)
            {
                DalviLin.mGame.GetTrophyManager().Unlock(THTrophies.Robopede);
            }

            DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);
        }

        public override void Die()
        {
            base.Die();
        }

        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();
        }

        public override float GetSpeedFactor()
        {
            float damageFactor = GetDamageAmount();

            // Lerps between the base and maximum factors by damage taken, e.g. 1.335 at half
            // damage.
            return MathHelper.Lerp(SPEED_FACTOR_BASE, SPEED_FACTOR_MAX, damageFactor);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Motion stops while stunned; cutting a segment off sets this stun on the head and all
            // segments.
            if (mIsAlive && !mPaused && !mIsDying && mDamageStunFrames == 0)
            {
                // The index wraps, so the path is treated as a closed loop.
                int nextVertex = (mCurrentVertexIndex + 1) % mCurrentPathObject.mVertices.Length;
                Vector2 toVertex = mCurrentPathObject.mVertices[nextVertex] - mPosition;
                float distance = toVertex.Length();

                // Within one frame's travel of the vertex the index advances, and the old
                // direction is kept for this frame.
                if (distance <= SPEED)
                {
                    mCurrentVertexIndex = nextVertex;
                }
                else
                {
                    mCurrentDirection = toVertex / distance;
                }

                mVelocity = mCurrentDirection * SPEED;
                mPosition += mVelocity * elapsedFrames;
                mSprite.SetPosition(mPosition);

                // All holders are moved first, then every holder's angle is updated in a second
                // pass.
                mHeadSeg.Update(elapsedFrames);

                for (int i = 0; i < mBodySegs.Count; i++)
                {
                    mBodySegs[i].Update(elapsedFrames);
                }

                mHeadSeg.UpdateAngle();

                for (int i = 0; i < mBodySegs.Count; i++)
                {
                    mBodySegs[i].UpdateAngle();
                }

                mTargetEnemy = null;
                THCharacter enemyCharacter = GetTargetEnemy();

                if (enemyCharacter != null && enemyCharacter.IsAlive())
                {
                    mTargetEnemy = enemyCharacter;
                }

                if (mSprite.IsNewFrame())
                {
                    // A footstep plays on each new head animation frame with a random pitch in
                    // 0.5..1.
                    float pitch = DalviLin.mGame.GetDateTimeRandom().NextFloat();
                    pitch = MathHelper.Lerp(0.5f, 1, pitch);
                    PlayAdditionalSound("Footstep", mPosition, pitch);
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Segments are drawn tail first and the head last, so the head sits on top.
            for (int i = mBodySegs.Count - 1; i >= 0; i--)
            {
                mBodySegs[i].Draw(spriteBatch, camera, effect);
            }

            base.Draw(spriteBatch, camera, effect);
        }
    }
}
