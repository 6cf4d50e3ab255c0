/*
 * Creates a crawler that clings to solid tiles and walks around them, turning up inner walls and
 * wrapping around outer corners. Create reads the NPC's save record: a dead record yields null,
 * and an infection stamp more than 120 units old swaps in the "Infected" variant of the NPC data.
 * The constructor picks which neighbouring tile to cling to. Each update then stamps infection on
 * drone contact and, unless the snail is stunned, advances the crawl through UpdateWallTrace.
 * mAttachedNormal and mVelocity are the state shared by the constructor, the collision helpers and
 * the trace.
 */
using System;
using Microsoft.Xna;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    [THFactory(typeof(THSnailborg))]
    internal class THSnailborg : THNPC
    {
        const float SPEED = 0.5f;
        const float COOLDOWN = 45.0f;
        const float PATROL_DISTANCE = 120.0f;
        /// <summary>
        /// Outward normal of the surface the snail currently clings to; UpdateWallTrace offsets its
        /// probes along it and replaces it after every step.
        /// </summary>
        protected Vector2 mAttachedNormal = Vector2.UnitY;
        const int NUM_SPAWNERS = 2;
        const float FIRING_RANGE = 128.0f;
        const float FIRING_DURATION = 60.0f;

        bool mInfected;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THSnailborg", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            THSaveData mSave = DalviLin.mGame.GetCurrentSave();
            // The save's frame count is reduced to coarse units, the same unit UpdateInternal
            // stamps: for example 432000 effective frames become 432000 / 60 = 7200, then 7200 /
            // 60 = 120.
            int frame = (int)((float)(mSave.mEffectiveFrames / 60.0) / FIRING_DURATION);

            THNPCSaveData mSaveData = mSave.GetNPCSaveData(mapObject.mID);
            if (mSaveData == null)
            {
                mSaveData = new THNPCSaveData(mapObject.mName, mapObject.mID);
                mSave.UpdateNPCSaveData(mSaveData);
            }

            // A record marked dead makes Create return null, so the snail is not placed again.
            if (mSaveData.mIsAlive)
            {
                int test = frame - mSaveData.mInfectionTime;
                bool infected = false;
                // An infection time of -1 means the snail was never touched; otherwise it turns
                // infected once more than 120 units have passed since the stamp, e.g. stamped at
                // 10 and now at 131.
                if (mSaveData.mInfectionTime != -1 && test > 120)
                {
                    infected = true;
                    // The infected variant is looked up by appending "Infected" to the data name,
                    // so the NPC factory needs such an entry.
                    npcData = DalviLin.GetGameplay().GetNPCFactory().GetNPCData(npcData.mName + "Infected");
                }

                THSnailborg ret = new THSnailborg(content, npcData, position, mapObject, infected);
                return ret;
            }

            return null;
        }


        public THSnailborg(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject, bool infected = false) 
            : base(content, npcData, position, mapObject)
        {
            mInfected = infected;

            if (infected)
                mSprite.PlayAnimation("SnailborgWalk");
            else
                mSprite.PlayAnimation("Walk");

            mSprite.SetLockToBeat(true);

            // Converts the position to tile coordinates on a 16-pixel grid, sampling one pixel
            // above the spawn point; e.g. (40, 33) gives tile (2, 2).
            Vector2 floor = new Vector2((float)Math.Floor(position.X / 16.0f), (float)Math.Floor((position.Y- 1.0f) / 16.0f));


            // The neighbours are tested in the order left, right, above, and the first solid one
            // wins. A solid tile on the left gives normal +X and a downward crawl, with the body
            // pulled 8 pixels onto that wall.
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(floor.X - 1, floor.Y)))
            {
                mAttachedNormal = Vector2.UnitX;
                mVelocity.Y = SPEED;
                mPosition.X -= 8.0f;
            }
            else if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(floor.X + 1 , floor.Y)))
            {
                mAttachedNormal = -Vector2.UnitX;
                mVelocity.Y = -SPEED;
                mPosition.X += 8.0f;
            }
            else if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(floor.X , floor.Y - 1)))
            {
                mAttachedNormal = Vector2.UnitY;
                mVelocity.X = -SPEED;
                mPosition.Y -= 16.0f;
            }
            else
            {
                mAttachedNormal = -Vector2.UnitY;
                mVelocity.X = SPEED;
            }

            // A negative Direction scales velocity by its value, so -1 reverses the crawl; with
            // flipH and no negative value the crawl is simply reversed.
            float direction = mapObject.GetPropertyAsFloat("Direction");
            if (direction < 0||mapObject.mFlipH)
            {
                mVelocity *= (direction < 0) ? direction : -1.0f;
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }

            mSprite.SetPosition(position);
        }

        /// <summary>
        /// Used when the snail hits a surface head-on. The new direction is the old attached
        /// normal, so crawling right along a floor (normal -Y) into a wall sends it up the wall,
        /// and the caller then adopts the wall's normal.
        /// </summary>
        public Vector2 HandlePerpendicularCollision(ref THCollisionResults results)
        {
            Vector2 vel = Vector2.Normalize(mVelocity);

            return mAttachedNormal;
        }

        /// <summary>
        /// Chooses which of the two tangents of the hit surface to follow. When the hit normal
        /// faces against the current attached normal, the tangent less aligned with the velocity is
        /// taken; otherwise the more aligned one is taken.
        /// </summary>
        public Vector2 HandleAngledCollision(ref THCollisionResults results)
        {

            Vector2 normal = results.mNormal;
            Vector2 vel = Vector2.Normalize(mVelocity);


            Vector2 cross0 = new Vector2(-normal.Y, normal.X);
            Vector2 cross1 = new Vector2(normal.Y, -normal.X);

            if (Vector2.Dot(normal, mAttachedNormal) < 0)
            {
                if (Vector2.Dot(vel, cross0) > Vector2.Dot(vel, cross1))
                {
                    vel = cross1;
                }
                else
                {
                    vel = cross0;
                }
            }
            else
            {
                if (Vector2.Dot(vel, cross0) > Vector2.Dot(vel, cross1))
                {
                    vel = cross0;
                }
                else
                {
                    vel = cross1;
                }
            }

            return vel;

        }

        /// <summary>
        /// Moves the snail one step along its surface and then derives its direction, normal and
        /// sprite angle again. A moving-point sweep starting 1 pixel off the surface detects a wall
        /// in the way. Without a hit, a short ray from 1 pixel outside to 1 pixel inside the
        /// surface at the new position looks for the ground to keep following.
        /// </summary>
        internal void UpdateWallTrace(float elapsedFrames)
        {

            Vector2 vel = Vector2.Normalize(mVelocity);

            Vector2 normal = mAttachedNormal;

            bool isPassthrough = false;


            Vector2 pos = mPosition + (normal * 1.0f);
            Vector2 collisionPos;
            THCollisionResults results = new THCollisionResults(pos, mVelocity, elapsedFrames, THCollisionDirs.None);
            if (THPhysics.ComputeMovingPointCollision(pos, mVelocity, elapsedFrames, DalviLin.GetGameplay().GetCurrentTileMapGroup(), isPassthrough, true, false, 0, out results))
            {
                collisionPos = results.mCollisionPos;

                float dot = Vector2.Dot(results.mNormal, vel);

                // A dot of -1 means the velocity points straight into the hit surface.
                if (THUtil.IsEqualFloat(dot, -1.0f))
                {
                    vel = HandlePerpendicularCollision(ref results);
                }
                else
                {
                    vel = HandleAngledCollision(ref results);
                }

                normal = results.mNormal;
            }
            else
            {
                Vector2 newPos = mPosition + (mVelocity * elapsedFrames);
                collisionPos = newPos;
                Vector2 newNormal = -normal;

                Vector2 collideStart = newPos + (normal * 1.0f);
                Vector2 collideEnd = newPos + (newNormal * 1.0f);

                THRay ray = new THRay(collideStart, collideEnd);
                bool isPassThrough = false;

                THCollisionResults newResult = new THCollisionResults(newPos, mVelocity, elapsedFrames, THCollisionDirs.None);
                if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, DalviLin.GetGameplay().GetCurrentTileMapGroup(), isPassThrough, true, false, 0, ref newResult, false))
                {
                    collisionPos = newResult.mCollisionPos;
                    Vector2 colNormal = newResult.mNormal;

                    Vector2 cross0 = new Vector2(-colNormal.Y, colNormal.X);
                    Vector2 cross1 = new Vector2(colNormal.Y, -colNormal.X);

                    if (Vector2.Dot(vel, cross0) > Vector2.Dot(vel, cross1))
                    {
                        vel = cross0;
                    }
                    else
                    {
                        vel = cross1;
                    }

                    normal = newResult.mNormal;
                }
                else
                {
                    // The ray found no surface, so the snail has walked off an outer edge and
                    // wraps around it. Crawling right on top of a block (normal -Y), the new
                    // normal becomes +X and the velocity +Y, taking it down the block's right
                    // face.
                    normal = vel;
                    vel = newNormal;
                }
 
            }

            // Speed is applied again to the unit direction on each step, so the crawl stays at
            // SPEED whatever direction the collision helpers returned.
            mVelocity = vel * SPEED;
            mPosition = collisionPos;

            float angle = 0.0f;

            angle = THUtil.GetAngleFromVector(vel);
            
            // cross is the tangent 90 degrees from the normal. With normal -Y it is +X, so a
            // leftward crawl adds a half turn to keep the sprite oriented against its surface.
            Vector2 cross = new Vector2(-normal.Y, normal.X);

            if (Vector2.Dot(vel, cross) < 0)
                angle += MathHelper.Pi;

            mAttachedNormal = normal;
            mSprite.SetAngle(angle);

        }


        protected override void UpdateInternal(float elapsedFrames)
        {

            THHero hero = DalviLin.GetGameplay().GetHero();

            // Infection is stamped only once, when the save has the drone and the hero's hit
            // bounds touch this snail's hurt bounds; Create reads the stamp on a later spawn.
            if (mNPCSaveData.mInfectionTime == -1)
            {
                if (DalviLin.mGame.GetCurrentSave().mHasDrone)
                {
                    THCollidable hitBounds = hero.GetWorldHitBounds();
                    if (hitBounds.ComputeIntersection(GetWorldHurtBounds().CreateBoundingRect()))
                    {
                        int frame = (int)((float)(DalviLin.mGame.GetCurrentSave().mEffectiveFrames / 60.0) / FIRING_DURATION);
                        mNPCSaveData.mInfectionTime = frame;
                    }
                }

            }

            if (mIsAlive && !mPaused)
            {
                // The crawl halts while damage stun frames remain; the base update still runs
                // below.
                if (mDamageStunFrames <= 0.0f)
                {


                    UpdateWallTrace(elapsedFrames);

                    mSprite.SetPosition(mPosition);

                }
            }

            base.UpdateInternal(elapsedFrames);

        }

    }

}
