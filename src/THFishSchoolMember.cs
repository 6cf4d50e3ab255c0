/*
 * Steers one fish of a school by summing four accelerations each update: toward the school's
 * center, toward its target, away from nearby members, and along the school's average velocity.
 * The result is capped at MAX_SPEED and moves the fish. The sprite turns to face the horizontal
 * motion through a Turn animation. The school must be set through SetSchool before the first
 * update, since every steering term reads it.
 */
using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    [THFactory(typeof(THFishSchoolMember))]
    class THFishSchoolMember : THNPC
    {
        internal const float MAX_SPEED = 0.5f;
        internal const float MIN_SPEED = 0.1f;
        /// <summary>
        /// Per-frame weights for the four steering terms. Avoidance has the largest weight, so
        /// crowding outweighs the pull toward the center.
        /// </summary>
        private const float TARGET_ACCELERATION = 0.025f;
        private const float COM_ACCELERATION = 0.05f;
        private const float AVOIDANCE_ACCELERATION = 0.075f;
        private const float SCHOOL_VELOCITY_ACCELERATION = 0.05f;

        protected THFishSchool mSchool;
        private bool mIsTurning;
        /// <summary>
        /// Neighbors closer than this trigger avoidance. The value is taken at spawn from the X
        /// extent of the sprite's world collision bounds.
        /// </summary>
        private float mAvoidanceRadius;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THFishSchoolMember", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content,
                                   THMapObject mapObject, THNPCData npcData,
                                   Vector2 position, bool flipH, bool flipV)
        {
            return new THFishSchoolMember(content, npcData, position, mapObject);
        }

        public THFishSchoolMember(Microsoft.Xna.Framework.Content.ContentManager content,
                                  THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Swim", true);
            mPosition = position;
            mSprite.SetPosition(position);
            mAvoidanceRadius = mSprite.GetWorldCollisionBounds().mExtents.X;
            // Starts moving right at 1 pixel per frame. THFishSchool replaces this with
            // SetVelocity right after creation.
            mVelocity = Vector2.UnitX;
        }

        internal virtual void SetSchool(THFishSchool swarm)
        {
            mSchool = swarm;
        }

        internal virtual THFishSchool GetSchool()
        {
            return mSchool;
        }

        private Vector2 ComputeAvoidanceVector()
        {
            Vector2 result = Vector2.Zero;
            int count = 0;

            // Each neighbor inside the radius adds a unit vector pointing from it to this fish,
            // and the sum is then normalized. Two neighbors straight left and right cancel to
            // zero, while several on one side give a single unit push away.
            foreach (THFishSchoolMember fish in mSchool.GetFishList())
            {
                // Don't measure distance against itself.
                if (fish != this)
                {
                    Vector2 distVector = mPosition - fish.GetPosition();
                    float distance = distVector.Length();

                    if (distance < mAvoidanceRadius)
                    {
                        count += 1;
                        distVector = distVector / distance;
                        result = result + distVector;
                    }
                }
            }

            if (result != Vector2.Zero)
                result.Normalize();

            return result;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                Vector2 velocity = mVelocity;
                THFacingDirs velocityDir = GetFacing();

                Vector2 towardsCOMDirection = Vector2.Normalize(mSchool.GetPosition() - mPosition);
                Vector2 towardsTargetDirection = Vector2.Normalize(mSchool.GetTargetPosition() - mPosition);
                Vector2 avoidanceDirection = ComputeAvoidanceVector();
                // The school's velocity is used without normalizing, so its pull grows with how
                // fast the school moves.
                Vector2 schoolVelocityDirection = mSchool.GetVelocity();

                // With the three unit terms all pointing the same way, they add 0.05 + 0.025 +
                // 0.075 = 0.15 pixels per frame on each frame. The school-velocity term adds 0.05
                // times the school's speed on top, so from rest the 0.5 cap is reached in about 4
                // frames.
                Vector2 netDirection = (towardsCOMDirection * COM_ACCELERATION) + (towardsTargetDirection * TARGET_ACCELERATION) + (avoidanceDirection * AVOIDANCE_ACCELERATION) + (schoolVelocityDirection * SCHOOL_VELOCITY_ACCELERATION);
                mVelocity += netDirection * elapsedFrames;

                THFacingDirs nextDir = THFacingDirs.None;

                if (mVelocity != Vector2.Zero)
                {
                    float speed = mVelocity.Length();
                    if (speed > MAX_SPEED)
                    {
                        mVelocity /= speed;
                        mVelocity *= MAX_SPEED;
                    }
                }

                // Update position
                mPosition += mVelocity * elapsedFrames;

                // Facing flips only when a Turn animation finishes, and then Swim resumes.
                if (mIsTurning && mSprite.IsFinished())
                {
                    mIsTurning = false;
                    mSprite.PlayAnimation("Swim", true);

                    if (mFacing == THFacingDirs.Left)
                        mFacing = THFacingDirs.Right;
                    else
                        mFacing = THFacingDirs.Left;
                }

                nextDir = THFacingDirs.None;
                // A horizontal velocity of zero counts as left.
                if (mVelocity.X > 0.0f)
                    nextDir = THFacingDirs.Right;
                else if (mVelocity.X <= 0.0f)
                    nextDir = THFacingDirs.Left;

                // A Turn only starts if none is playing. A reversal during a turn waits until it
                // ends, and a later update starts another turn if one is still needed.
                if (nextDir != mFacing)
                {
                    if (!mIsTurning)
                    {
                        mIsTurning = true;
                        mSprite.PlayAnimation("Turn", true);
                    }
                }

                mSprite.SetFacing(mFacing);
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
