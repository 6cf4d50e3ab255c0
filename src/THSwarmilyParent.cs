/*
 * A large flyer that spawns ten THSwarmilyChild members around itself, drifts sideways toward the
 * hero while holding its starting height, and fires a projectile at a 90-degree angle when the
 * hero is close horizontally. mGeneralPosition is the drift center; it is public so the children
 * can read it to follow. mPosition is that center plus a wave offset, moved through tile
 * collision. The constructor adds the children to the current room and links each with SetParent.
 * OnRoomEnter fetches the weapon that the FIRE state uses on the last frame of the fire animation.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

//-----------------------------------------------------------------------------
//	THSwarmilyParent
//
//  Swarmilly from Super Metroid
//  https://metroid.fandom.com/wiki/Swarmily
//
//  The parent, spawns a bunch of mini versions (THSwarmilyChild).
//  It slowly wanders around the screen, firing projectiles at Don.
//-----------------------------------------------------------------------------
namespace WelveRex
{
    class THSwarmilyParent : THNPC
    {
        #region Type Declarations

        enum THSwarmilyParentState
        {
            FIRE,
            IDLE,
        }

        #endregion

        private static float RADIUS = 24.0f;
        private static float WAVE_PER_BEAT = 1.0f;
        private static float MAX_SPEED = 2.0f;
        private static float ACCELERATION = 0.025f;
        /// <summary>
        /// The counter starts full, so the first shot comes no sooner than 180 frames after spawn.
        /// </summary>
        private static float FIRING_RATE = 180.0f;  // ticks
        /// <summary>
        /// Follows the hero only within 224 horizontal pixels and fires only within 24.
        /// </summary>
        private static float AGGRO_RANGE = 224.0f;
        private static float FIRING_RANGE = 24.0f;

        private static int NUM_CHILDREN = 10;
        /// <summary>
        /// Next's upper bound is exclusive, so children land -64..63 pixels in X and -16..15 in Y
        /// from the spawn point.
        /// </summary>
        private static int CHILD_SPREAD_X = 64;
        private static int CHILD_SPREAD_Y = 16;

        THSwarmilyParentState   mState;

        public Vector2  mGeneralPosition;
        float           mROFCounter = FIRING_RATE;
        float           mStartY;
        THWeapon        mStinger;
        float           mTotalElapsedFrames;

        //-----------------------------------------------------------------------------
        public THSwarmilyParent(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("SwarmilyParentIdle", true);
            mPosition = position;
            mGeneralPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;
            mFacing = THFacingDirs.Left;
            mStartY = position.Y;

            for (int i = 0; i < NUM_CHILDREN; ++i)
            {
                Vector2 offPosition = position + new Vector2((int)mRandom.Next(-CHILD_SPREAD_X, CHILD_SPREAD_X), (int)mRandom.Next(-CHILD_SPREAD_Y, CHILD_SPREAD_Y));
                // Children are built through the NPC factory under the "SwarmilyChild" name with
                // no map object, and are added to whatever room is current during construction.
                THSwarmilyChild     child = (THSwarmilyChild)DalviLin.GetGameplay().GetNPCFactory().Create(content, (THMapObject)null, "SwarmilyChild", offPosition, false, false);
                DalviLin.GetGameplay().GetCurrentRoom().AddNPC(child);

                // Runs after the child exists, so the recorded offset is between its spawn point
                // and this parent's center, which still equals position here.
                child.SetParent(this);
            }
        }

        //-----------------------------------------------------------------------------
        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // The weapon is fetched on room entry, not at construction, so OnRoomEnter must run
            // before the first shot reaches FIRE.
            mStinger = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SwarmilyProj");
        }

        //-----------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                if (mState == THSwarmilyParentState.IDLE)
                {
                    float heroDistX = Math.Abs(DalviLin.GetGameplay().GetHero().GetPosition().X - mPosition.X);

                    if (heroDistX < AGGRO_RANGE)
                    {
                        if (mGeneralPosition.X < DalviLin.GetGameplay().GetHero().GetPosition().X)
                        {
                            // Accelerates toward the hero's side, capped at ±MAX_SPEED; on
                            // crossing the hero, the velocity slows through zero rather than
                            // flipping at once.
                            mVelocity.X = MathHelper.Min(MAX_SPEED, mVelocity.X + ACCELERATION * elapsedFrames);
                        }
                        else if (mGeneralPosition.X > DalviLin.GetGameplay().GetHero().GetPosition().X)
                        {
                            mVelocity.X = MathHelper.Max(-MAX_SPEED, mVelocity.X - ACCELERATION * elapsedFrames);
                        }
                        else
                        {
                            mVelocity.X = 0.0f;
                        }
                    }
                    else
                    {
                        mVelocity.X = 0.0f;
                    }

                    // The Y velocity is set to ±MAX_SPEED toward mStartY, so each step is
                    // MAX_SPEED times elapsed frames and may pass mStartY before coming back the
                    // next frame.
                    if (mGeneralPosition.Y > mStartY)
                    {
                        mVelocity.Y = -MAX_SPEED;
                    }
                    else if (mGeneralPosition.Y < mStartY)
                    {
                        mVelocity.Y = MAX_SPEED;
                    }
                    else
                    {
                        mVelocity.Y = 0;
                    }

                    mGeneralPosition += mVelocity * elapsedFrames;

                    // Once the counter expires, it is clamped to 0 and stays there while the hero
                    // is out of range. The shot then starts on the first frame the hero comes
                    // within 24 pixels.
                    mROFCounter -= elapsedFrames;
                    if (mROFCounter < 0)
                    {
                        mROFCounter = 0;
                        if (heroDistX <= FIRING_RANGE)
                        {
                            mSprite.PlayAnimation("SwarmilyParentFire", true);
                            mState = THSwarmilyParentState.FIRE;
                        }
                    }

                    mTotalElapsedFrames += elapsedFrames;
                    // The wave offset is added to the drift center and turned into a velocity, so
                    // the collision test can stop the combined move at tiles.
                    Vector2         localWaveOff = ComputeWaveMotion(mTotalElapsedFrames, 0, WAVE_PER_BEAT, WAVE_PER_BEAT, RADIUS, RADIUS);
                    Vector2         newPosition = mGeneralPosition + localWaveOff;

                    // A zero elapsed-frame count would divide by zero, so the position is set
                    // directly instead.
                    if (elapsedFrames > 0)
                    {
                        Vector2 newVelocity = (newPosition - mPosition) / elapsedFrames;
                        THCollisionResults collInfo;

                        bool isCollision = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                               mPosition, GetLocalCollisionBounds().CreateBoundingRect(), newVelocity, 
                                                                               elapsedFrames, false, out collInfo);
                        mPosition = collInfo.mNewPosition;
                        // The drift center is recovered from the collided position, so a blocked
                        // wave does not leave the center inside a wall.
                        mGeneralPosition = mPosition - localWaveOff;
                        // A side hit zeroes the X velocity, so sideways acceleration starts again
                        // from rest.
                        if (isCollision && (collInfo.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                        {
                            mVelocity.X = 0.0f;
                        }
                    }
                    else
                    {
                        mPosition = newPosition;
                    }
                }
                else if (mState == THSwarmilyParentState.FIRE)
                {
                    // The shot is fired on the fire animation's last key frame from the "Muzzle0"
                    // point. Idle is queued, the counter is refilled and IDLE resumes, so each
                    // animation fires once.
                    if(mSprite.GetKeyFrameIndex() == mSprite.GetKeyFrameCount() - 1)
                    {
                        mStinger.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(90));
                        mSprite.QueueAnimation("SwarmilyParentIdle", 0);
                        mROFCounter = FIRING_RATE;

                        mState = THSwarmilyParentState.IDLE;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
