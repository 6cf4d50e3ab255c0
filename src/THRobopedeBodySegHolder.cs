/*
 * Makes chained segments trail one another through per-segment ring buffers of recent positions.
 * Initialize links each segment to its parent and fills its buffer. Update then runs one step per
 * whole elapsed frame: a segment without a parent records its own NPC position, and every other
 * segment moves its NPC to the sample its parent exposes through GetFollowerPos and records that
 * in turn. The delay therefore compounds down the chain, and UpdateAngle points each sprite along
 * the line between its neighbours.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THRobopedeBodySegHolder
    {
        internal const int SEGMENT_HIT_POINTS = 16;

        private THNPC mNPC;
        private THRobopedeBodySegHolder mParentSeg;
        private THRobopedeBodySegHolder mChildSeg;

        private float mSyncFrames;
        /// <summary>
        /// Ring buffer of past positions with one slot per sync frame; mCurrentIndex is the next
        /// slot to write.
        /// </summary>
        private Vector2[] mSegmentPositions;

        private int mCurrentIndex;
        private int mHitPoints = SEGMENT_HIT_POINTS;

        //---------------------------------------------------------------------------------
        internal THRobopedeBodySegHolder(THNPC npc)
        {
            mNPC = npc;
        }

        //---------------------------------------------------------------------------------
        internal void Initialize(THRobopedeBodySegHolder parent, Vector2 position, int syncFrames)
        {
            // The buffer length sets the trailing delay; syncFrames must be at least 1, since zero
            // makes every later modulo divide by zero.
            mSegmentPositions = new Vector2[syncFrames];

            mParentSeg = parent;

            if(parent != null)
            {
                // Registers the back link so the parent's UpdateAngle can aim at this segment as
                // its child.
                parent.SetChild(this);
            }

            // Seeding every slot with the start position keeps followers from jumping toward the
            // zero vector before the buffer has filled.
            for(int i = 0; i < mSegmentPositions.Length; ++i)
            {
                mSegmentPositions[i] = position;
            }
        }

        //---------------------------------------------------------------------------------
        internal THRobopedeBodySegHolder GetParent()
        {
            return mParentSeg;
        }

        //---------------------------------------------------------------------------------
        internal void SetChild(THRobopedeBodySegHolder child)
        {
            mChildSeg = child;
        }

        //---------------------------------------------------------------------------------
        internal void SetParent(THRobopedeBodySegHolder parent)
        {
            mParentSeg = parent;
        }

        //---------------------------------------------------------------------------------
        internal void TakePretendDamage(int damage)
        {
            // Subtracts without clamping, so the count may go below zero.
            mHitPoints -= damage;
        }

        //---------------------------------------------------------------------------------
        internal int GetPretendHitPoints()
        {
            return mHitPoints;
        }

        //---------------------------------------------------------------------------------
        internal Vector2 GetPosition()
        {
            return mNPC.GetPosition();
        }

        //---------------------------------------------------------------------------------
        internal float GetAngle()
        {
            return mNPC.GetSprite().GetAngle();
        }

        //---------------------------------------------------------------------------------
        internal Vector2 GetFollowerPos()
        {
            // Returns the slot after the next write slot, which is the second-oldest sample. With
            // length 3, samples written at steps 0, 1 and 2, and the index back at 0, this yields
            // the step 1 sample; with length 1 it is the latest sample.
            int index = (mCurrentIndex + 1) % mSegmentPositions.Length;
            return mSegmentPositions[index];
        }

        //---------------------------------------------------------------------------------
        internal THSprite GetSprite()
        {
            // Explicit cast, so it throws InvalidCastException if the NPC's sprite is another
            // type.
            return (THSprite)mNPC.GetSprite();
        }

        //---------------------------------------------------------------------------------
        internal THNPC GetNPC()
        {
            return mNPC;
        }

        //---------------------------------------------------------------------------------
        internal void SyncToParent()
        {
            Vector2 parentPos = mParentSeg.GetFollowerPos();

            mNPC.SetPosition(parentPos);
            // Recording the adopted position lets this segment's own follower trail it by the same
            // delay.
            mSegmentPositions[mCurrentIndex] = parentPos;
            mCurrentIndex = (mCurrentIndex + 1) % mSegmentPositions.Length;
        }

        //---------------------------------------------------------------------------------
        internal void UpdateAngle()
        {
            Vector2 positionA, positionB;
            // Middle and tail segments aim from the child (or from themselves when last) toward
            // the parent, and the head aims from its child toward itself, so a segment with
            // neither link cannot call this.
            if (mParentSeg != null)
            {
                positionB = mParentSeg.GetPosition();
                if(mChildSeg != null)
                {
                    positionA = mChildSeg.GetPosition();
                }
                else
                {
                    positionA = GetPosition();
                }

            }
            else
            {
                positionB = GetPosition();
                positionA = mChildSeg.GetPosition();
            }

            Vector2 diff = positionB - positionA;
            // Skipping a zero difference avoids normalizing a zero vector, which gives NaN; the
            // sprite keeps its previous angle.
            if (diff != Vector2.Zero)
            {
                float angle = THUtil.GetAngleFromVector(Vector2.Normalize(diff));
                mNPC.GetSprite().SetAngle(angle);
            }
        }

        //---------------------------------------------------------------------------------
        internal void Update(float elapsedFrames)
        {
            if (mParentSeg != null)
            {
                // Fractional frames carry over: with 0.4 left over and 2.3 elapsed, the total of
                // 2.7 runs two steps and leaves 0.7.
                mSyncFrames += elapsedFrames;
                while(mSyncFrames >= 1f)
                {
                    mSyncFrames -= 1f;
                    SyncToParent();
                }
            }
            else
            {
                mSyncFrames += elapsedFrames;
                while (mSyncFrames >= 1f)
                {
                    mSyncFrames -= 1f;
                    Vector2 newPos = mNPC.GetPosition();
                    mSegmentPositions[mCurrentIndex] = newPos;
                    mCurrentIndex = (mCurrentIndex + 1) % mSegmentPositions.Length;
                }
            }
        }

        //---------------------------------------------------------------------------------
        internal void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            mNPC.CustomDraw(spriteBatch, camera, effect);
        }
    }
}
