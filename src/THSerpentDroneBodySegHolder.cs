/*
 * Links one serpent NPC into a parent-child chain and keeps a ring buffer of its recent positions,
 * one entry per one-frame step. The head holder records its own position each step. Every other
 * holder moves its NPC to a lagged entry of its parent's buffer and records that, so each segment
 * retraces the path of the one ahead a fixed number of steps later. UpdateAngle then turns each
 * sprite along the chain.
 */
using System;

using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THSerpentDroneBodySegHolder
    {
        private THNPC mNPC;
        private THSerpentDroneBodySegHolder mParentSeg;
        private THSerpentDroneBodySegHolder mChildSeg;

        private float mSyncFrames;
        private Vector2[] mSegmentPositions;

        /// <summary>
        /// Next slot to write; after each write it points at the oldest entry.
        /// </summary>
        private int mCurrentIndex;

        internal THSerpentDroneBodySegHolder(THNPC npc)
        {
            mNPC = npc;
        }

        internal void Initialize( THSerpentDroneBodySegHolder parent, Vector2 position, int syncFrames)
        {
            mSegmentPositions = new Vector2[syncFrames];

            mParentSeg = parent;

            if(parent != null)
            {
                parent.SetChild(this);
            }

            for (var i = 0; i < mSegmentPositions.Length; ++i)
            {
                mSegmentPositions[i] = position;
            }
        }

        internal void SetChild(THSerpentDroneBodySegHolder child)
        {
            mChildSeg = child;
        }
        
        internal Vector2 GetPosition()
        {
            return mNPC.GetPosition();
        }

        internal float GetAngle()
        {
            return mNPC.GetSprite().GetAngle();
        }

        /// <summary>
        /// Returns the entry after the oldest, written syncFrames - 2 steps before the latest. With
        /// the head's 22 entries, the first segment trails it by 20 steps, 35 units of travel at
        /// SPEED 1.75.
        /// </summary>
        internal Vector2 GetFollowerPos()
        {
            var followerIndex = (mCurrentIndex + 1) % mSegmentPositions.Length;
            return mSegmentPositions[followerIndex];
        }

        internal THSprite GetSprite()
        {
            return (THSprite)mNPC.GetSprite();
        }

        internal THNPC GetNPC()
        {
            return mNPC;
        }

        internal void SyncToParent()
        {
            Vector2 curerntPos = mParentSeg.GetFollowerPos();
            mNPC.SetPosition(curerntPos);

            mSegmentPositions[mCurrentIndex] = curerntPos;
            mCurrentIndex = (mCurrentIndex + 1) % mSegmentPositions.Length;
        }

        /// <summary>
        /// Middle segments point from their child toward their parent; the head points from its
        /// child toward itself, and the tail from itself toward its parent. The head case needs a
        /// child, and a zero vector keeps the old angle.
        /// </summary>
        internal void UpdateAngle()
        {
            Vector2 fromPos, toPos;
            if (mParentSeg != null)
            {
                toPos = mParentSeg.GetPosition();

                if (mChildSeg != null)
                {
                    fromPos = mChildSeg.GetPosition();
                }
                else
                {
                    fromPos = GetPosition();
                }
            }
            else
            {
                toPos = GetPosition();
                fromPos = mChildSeg.GetPosition();
            }


            Vector2 dir = (toPos - fromPos);

            if(dir != Vector2.Zero)
            {
                float angle = THUtil.GetAngleFromVector(Vector2.Normalize(dir));
                mNPC.GetSprite().SetAngle(angle);
            }
        }


        /// <summary>
        /// Runs once per accumulated whole frame: the parentless head only records its position,
        /// while the others follow their parent.
        /// </summary>
        internal void Update(float elapsedFrames)
        {
            if(mParentSeg != null)
            {
                mSyncFrames += elapsedFrames;
                while (mSyncFrames >= 1f )
                {
                    mSyncFrames--;
                    SyncToParent();
                }
            }
            else
            {
                mSyncFrames += elapsedFrames;
                while(mSyncFrames >= 1f)
                {
                    mSyncFrames--;
                    Vector2 pos = mNPC.GetPosition();
                    mSegmentPositions[mCurrentIndex] = pos;
                    mCurrentIndex = (mCurrentIndex + 1) % mSegmentPositions.Length;
                }
            }
        }
    }
}
