/*
 * Acts as an invisible leader for a group of fish. The constructor spawns the members through the
 * NPC factory, adds them to the current room and links each back to this school. Every update
 * recomputes the school's position and velocity as the average of its members. On a timer it also
 * moves the shared target to a random point near the spawn point. Members read these values
 * through GetPosition, GetVelocity, GetTargetPosition and GetFishList to steer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// An invisible school of fish that is bound to its initial position.
    /// </summary>
    [THFactory(typeof(THFishSchool))]
    class THFishSchool : THNPC
    {
        private const float START_RADIUS = 10.0f; // The radius that fish spawn in, in pixels
        private const float SWIM_REGION_WIDTH = 256.0f;
        private const float SWIM_REGION_HEIGHT = 96.0f;
        private const float TARGET_UPDATE_FRAMES = 300.0f;

        // Swimming params
        private List<THFishSchoolMember> mFishList;
        private Vector2 mOriginalPosition;
        private Vector2 mTargetPosition;
        private float mTargetUpdateFrames;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THFishSchool", Create);
        }

        public static THNPC Create(Microsoft.Xna.Framework.Content.ContentManager content,
                                   THMapObject mapObject, THNPCData npcData,
                                   Vector2 position, bool flipH, bool flipV)
        {
            return new THFishSchool(content, npcData, position, mapObject);
        }

        public THFishSchool(Microsoft.Xna.Framework.Content.ContentManager content,
                            THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mOriginalPosition = position;

            // The school has no sprite of its own to show or to collide with.
            mSprite.SetVisible(false);
            mSprite.SetSpriteCollisionFlags(THSpriteCollisionFlags.DISABLED);

            // Create the member fish.
            int memberCount = int.Parse(mapObject.GetProperty("Count"));
            // Count and MemberName come from the map object's properties, and int.Parse throws if
            // Count is not an integer.
            mFishList = new List<THFishSchoolMember>(memberCount);
            string memberName = mapObject.GetProperty("MemberName");
            Vector2 netCenter = Vector2.Zero;
            Vector2 netVelocity = Vector2.Zero;

            // Each member starts 10 pixels from the spawn point at a random angle, moving outward
            // along that angle at 0.1 to 0.5 pixels per frame.
            for (int i = 0; i < memberCount; i += 1)
            {
                // Random spawn position
                float angle = mRandom.NextFloat() * MathHelper.TwoPi;
                Vector2 startVector = THUtil.GetVectorFromAngle(angle);
                Vector2 startPosition = position + (startVector * START_RADIUS);
                netCenter += startPosition;

                // Random velocity position - affects overall trajectory, but won't affect stability - that's done
                // with other tweaks in the member swimming code
                Vector2 startVelocity = startVector * mRandom.NextFloat(THFishSchoolMember.MIN_SPEED, THFishSchoolMember.MAX_SPEED);
                netVelocity += startVelocity;

                // The factory builds the NPC named by MemberName, and the cast requires it to be a
                // THFishSchoolMember.
                THFishSchoolMember fish = (THFishSchoolMember)DalviLin.GetGameplay().GetNPCFactory().Create(content, null, memberName, startPosition, false, false);
                fish.SetVelocity(startVelocity);

                mFishList.Add(fish);
                // Members read the school in their own update, so the link is set here, before the
                // room starts updating them.
                fish.SetSchool(this);

                // Add to current room so AI code is handled normally
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(fish);
            }

            // These starting averages are replaced on the first update, which averages the
            // members' live positions and velocities.
            mVelocity = netVelocity / (float)mFishList.Count;
            mPosition = netCenter / (float)mFishList.Count;
            UpdateTargetPosition();
            // The first retarget comes after a random 0 to 300 frames; later ones come after
            // exactly 300.
            mTargetUpdateFrames = mRandom.NextFloat(0.0f, TARGET_UPDATE_FRAMES);
        }

        internal List<THFishSchoolMember> GetFishList()
        {
            return mFishList;
        }

        private void UpdateTargetPosition()
        {
            // The target is offset up to 128 pixels left or right and 48 up or down from the spawn
            // point, not from the current center.
            mTargetPosition.X = mRandom.NextFloat(-SWIM_REGION_WIDTH * 0.5f, SWIM_REGION_WIDTH * 0.5f);
            mTargetPosition.Y = mRandom.NextFloat(-SWIM_REGION_HEIGHT * 0.5f, SWIM_REGION_HEIGHT * 0.5f);
            mTargetPosition += mOriginalPosition;
        }

        internal Vector2 GetTargetPosition()
        {
            return mTargetPosition;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Compute average center of mass and velocity

                mPosition = Vector2.Zero;
                mVelocity = Vector2.Zero;
                // Recomputed from scratch on each update, so the school always sits at its
                // members' mean position.
                foreach (THFishSchoolMember fish in mFishList)
                {
                    mPosition += fish.GetPosition();
                    mVelocity += fish.GetVelocity();
                }
                mPosition /= mFishList.Count;
                mVelocity /= mFishList.Count;

                // Re-set center of mass occasionally so the fish don't drift off screen.
                mTargetUpdateFrames -= elapsedFrames;
                if (mTargetUpdateFrames <= 0.0f)
                {
                    mTargetUpdateFrames = TARGET_UPDATE_FRAMES;
                    UpdateTargetPosition();
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
