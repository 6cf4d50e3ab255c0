/*
 * Drives a bobbing wisp that bounces while idle, homes in on its target once in range, latches on
 * and drains the hero, and after enough drain matures and bursts into three new wisps. Movement
 * and collision use mGeneralPosition. Each frame mPosition is set to that point plus a wave
 * offset, so the bob never takes part in collision. UpdateInternal runs the IDLE/ATTRACT/LEECH
 * machine. Die spawns the children with SetSpawnCoolDown and SetVelocity, which makes them fly
 * apart and keeps them from aggroing at once. OnRoomExit releases a leech.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex
{
    // THWillOWisp ///////////////////////////////////////////////////////

    [THFactory(typeof(THWillOWisp))]
    class THWillOWisp : THNPC
    {
        /// <summary>
        /// IDLE bounces and watches for the target, ATTRACT homes in, and LEECH rides the target
        /// and drains it.
        /// </summary>
        enum THWillOWispState
        {
            IDLE,
            ATTRACT,
            LEECH
        }

        /// <summary>
        /// The wisp bobs up to 8 on each axis around mGeneralPosition, with its phase shifted by
        /// mBeatOffset.
        /// </summary>
        const float WAVE_PER_BEAT_X = 0.75f;
        const float WAVE_PER_BEAT_Y = 0.75f;
        const float WAVE_AMPLITUDE_X = 8;
        const float WAVE_AMPLITUDE_Y = 8;
        /// <summary>
        /// Floor for each axis while a spawned wisp slows down; it matches the 0.5 components of
        /// the random starting velocity.
        /// </summary>
        const float IDLE_SPEED = 0.5f;
        const float MAX_SPEED = 2;
        const float CHILD_SPEED = 4;
        const float ACCELERATION = 0.075f;
        const float AGGRO_RANGE = 128;
        const float LEECH_RADIUS = 7;
        /// <summary>
        /// Every 5 frames of leeching tries to drain 8. Reaching 150 starts maturing, which takes
        /// 19 successful drains (152), so at least 95 frames.
        /// </summary>
        const float LEECH_PERIOD = 5;
        const int LEECH_DAMAGE = 8;
        const int LEECH_TO_ADULT = 150;
        const int NUM_CHILDREN = 3;
        /// <summary>
        /// Children get 240 frames in which they cannot aggro, and their speed loses 5% per frame
        /// down to IDLE_SPEED.
        /// </summary>
        const float SPAWN_COOLDOWN = 240;
        const float SPAWN_DRAG = 0.05f;

        THWillOWispState mState;
        Vector2 mGeneralPosition;
        /// <summary>
        /// Frames accumulated while alive and unpaused; this is the phase of the bob.
        /// </summary>
        float mElapsedFrames;
        float mBeatOffset;
        /// <summary>
        /// Offset from the target's collision center at the moment of latching. It shrinks by 5%
        /// each update, so the wisp slides onto the center.
        /// </summary>
        Vector2 mLeechOffset;
        float mLeechFrames;
        int mLeechPoints;
        bool mMaturing;
        /// <summary>
        /// Read by Die: when set, three children are spawned and false is passed to base.Die.
        /// </summary>
        bool mSpawnChildren;
        float mSpawnCooldown;

        //'********
        //'Factory
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("WillOWisp", Create);
        }
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THWillOWisp( content, npcData, position);
        }

        //'********
        //'Constructor
        public THWillOWisp(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("WillOWispChild", true);
            mGeneralPosition = position;
            // Phase offset of 0.25 times mNPCsSpawnedInRoom, so wisps created together do not bob
            // in unison.
            mBeatOffset = mNPCsSpawnedInRoom * 0.25f;
            Vector2 waveMotion = ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
            mPosition = position + waveMotion;
            mSprite.SetPosition(position);
            mState = THWillOWispState.IDLE;
            // Random diagonal start at 0.5 per axis; Next(0, 4) yields only 0 to 3.
            switch (mRandom.Next(0, 4))
            {
                case 0:
                    mVelocity = new Vector2(0.5f, 0.5f);
                    break;
                case 1:
                    mVelocity = new Vector2(0.5f, -0.5f);
                    break;
                case 2:
                    mVelocity = new Vector2(-0.5f, 0.5f);
                    break;
                case 3:
                    mVelocity = new Vector2(-0.5f, -0.5f);
                    break;
                default:
                    break;
            }
            mFacing = THFacingDirs.Left;
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
        }

        internal void SetSpawnCoolDown(float coolDown)
        {
            mSpawnCooldown = coolDown;
        }

        public override void Die()
        {
            base.Die(!mSpawnChildren);
            if(mSpawnChildren)
            {
                // Children are spread evenly, 120 degrees apart for three, starting from a random
                // angle below 120, each at CHILD_SPEED.
                float rotation = MathHelper.Pi * 2 / NUM_CHILDREN;
                float baseAngle = mRandom.NextFloat(0, rotation);
                for(int i = 0; i < NUM_CHILDREN; i++)
                {
                    Vector2 newVel = THUtil.GetVectorFromAngle(rotation * i + baseAngle);
                    newVel *= CHILD_SPEED;
                    // Each child is built through the NPC factory under the WillOWisp name at this
                    // wisp's position and added to the current room before its cooldown and
                    // velocity are set.
                    THWillOWisp child = (THWillOWisp)DalviLin.GetGameplay().GetNPCFactory().Create(DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().mContent,
                        null, "WillOWisp", mPosition, false, false);
                    DalviLin.GetGameplay().GetCurrentRoom().AddNPC(child);
                    child.SetSpawnCoolDown(SPAWN_COOLDOWN);
                    child.SetVelocity(newVel);
                }
            }
        }

        public override void OnRoomExit(THRoom room)
        {
            // Leaving the room drops a leech, and mTryToLeech stays false, so the wisp cannot
            // latch again until it aggroes again.
            if(mState == THWillOWispState.LEECH)
            {
                mState = THWillOWispState.IDLE;
                mTryToLeech = false;
            }
            base.OnRoomExit(room);
        }

        bool mTryToLeech = true;

        protected override void UpdateInternal(float elapsedFrames)
        {
            if(mIsAlive && !mPaused)
            {
                mElapsedFrames += elapsedFrames;
                THCharacter targetChar = GetTargetEnemy();
                // Offset from mGeneralPosition, not the bobbing mPosition, to the target; it is
                // normalized only in ATTRACT.
                Vector2 dirNormal = targetChar.GetPosition() - mGeneralPosition;

                // The ADDRESS glitch forces the idle bounce whatever the state, and it also blocks
                // aggro.
                if (mState == THWillOWispState.IDLE || (mGlitchTypes & THGlitchType.ADDRESS) != 0)
                {
                    // Look for player.
                    mSpawnCooldown = Math.Max(mSpawnCooldown - elapsedFrames, 0);
                    // Aggro needs the spawn cooldown used up, the target within 128 and no ADDRESS
                    // glitch; the wisp does not move on the frame it switches.
                    if (mSpawnCooldown <= 0 && dirNormal.Length() < AGGRO_RANGE && (mGlitchTypes & THGlitchType.ADDRESS) == 0)
                    {
                        mState = THWillOWispState.ATTRACT;
                        mTryToLeech = true;
                    }
                    else
                    {
                        //Moving
                        THCollisionResults results;
                        bool collided = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mGeneralPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out results);
                        mGeneralPosition = results.mNewPosition; //Shouldn't go out of bounds
                        // On a hit each touched axis is reversed so the wisp bounces; without a
                        // hit the solver's velocity is taken.
                        if (collided)
                        {
                            if ((results.mCollisionDirs & THCollisionDirs.Right) != 0)
                            {
                                mVelocity.X = -mVelocity.X;
                            }
                            else if ((results.mCollisionDirs & THCollisionDirs.Left) != 0)
                            {
                                mVelocity.X = -mVelocity.X;
                            }
                            if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                mVelocity.Y = -mVelocity.Y;
                            }
                            else if ((results.mCollisionDirs & THCollisionDirs.Top) != 0)
                            {
                                mVelocity.Y = -mVelocity.Y;
                            }
                        }
                        else
                        {
                            mVelocity = results.mNewVelocity;
                        }
                        // During the spawn cooldown, drag slows the child's burst while each axis
                        // is held to at least 0.5: an X speed of 4 becomes 3.8 after one frame. A
                        // zero axis stays zero because Math.Sign(0) is 0.
                        if (mSpawnCooldown > 0)
                        {
                            mVelocity -= mVelocity * SPAWN_DRAG * elapsedFrames;
                            if (Math.Abs(mVelocity.X) < IDLE_SPEED)
                            {
                                mVelocity.X = Math.Sign(mVelocity.X) * IDLE_SPEED;
                            }
                            if (Math.Abs(mVelocity.Y) < IDLE_SPEED)
                            {
                                mVelocity.Y = Math.Sign(mVelocity.Y) * IDLE_SPEED;
                            }
                        }
                    }
                    
                }
                else if (mState == THWillOWispState.ATTRACT)
                {
                    //Moving
                    if (dirNormal != Vector2.Zero)
                    {
                        // The wisp accelerates toward the target at 0.075 per frame. Its speed is
                        // capped at the larger of MAX_SPEED and its current speed, so a faster
                        // child keeps its speed instead of being clipped.
                        dirNormal.Normalize();
                        float maxSpeed;
                        if (mVelocity != Vector2.Zero)
                        {
                            maxSpeed = Math.Max(MAX_SPEED, mVelocity.Length());
                        }
                        else
                        {
                            maxSpeed = MAX_SPEED;
                        }
                        Vector2 accel = dirNormal * ACCELERATION * elapsedFrames;
                        mVelocity += accel;
                        float newSpeed = Math.Min(maxSpeed, mVelocity.Length());
                        if (newSpeed != 0)
                        {
                            Vector2 vecNormal = Vector2.Normalize(mVelocity);
                            mVelocity = vecNormal * newSpeed;
                        }
                    }
                    else
                    {
                        mVelocity = Vector2.Zero;
                    }

                    THCollisionResults results;
                    THCollidable worldBounds = GetLocalCollisionBounds();
                    RectangleF boundingRect = worldBounds.CreateBoundingRect();

                    // A side hit turns the whole speed vertical with Y's sign, and a floor or
                    // ceiling hit turns it horizontal.
                    if (THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mGeneralPosition, boundingRect, mVelocity, elapsedFrames, false, out results))
                    {
                        if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                        {
                            float velLength = mVelocity.Length();
                            mVelocity.X = 0;
                            mVelocity.Y = Math.Sign(mVelocity.Y) * velLength;
                        }
                        else if ((results.mCollisionDirs & (THCollisionDirs.Bottom | THCollisionDirs.Top)) != 0)
                        {
                            float velLength = mVelocity.Length();
                            mVelocity.Y = 0;
                            mVelocity.X = Math.Sign(mVelocity.X) * velLength;
                        }
                    }
                    mGeneralPosition = results.mNewPosition;
                    // Latching tests the target's collision bounds against this wisp's bounds
                    // moved to mGeneralPosition; on overlap the current offset is saved.
                    if (mTryToLeech)
                    {
                        float penDist = 0;
                        THCollisionResults trash = new THCollisionResults();
                        THCollidable tmpCollidable = GetLocalCollisionBounds();
                        tmpCollidable.mCenter = mGeneralPosition;
                        if (targetChar.GetWorldCollisionBounds().ComputeDeepestCollision(tmpCollidable, ref penDist, ref trash))
                        {
                            mState = THWillOWispState.LEECH;
                            mLeechOffset = mGeneralPosition - targetChar.GetWorldCollisionBounds().mCenter;
                        }
                    }
                }
                else if (mState == THWillOWispState.LEECH)
                {
                    // The offset shrinks per update, not per frame; after 20 updates it is about
                    // 36% of its start.
                    mGeneralPosition = targetChar.GetWorldCollisionBounds().mCenter + mLeechOffset;
                    mLeechOffset *= 0.95f;
                    mLeechFrames += elapsedFrames;
                    // Subtracting the period keeps leftover frames, but each update drains at most
                    // once.
                    if (mLeechFrames >= LEECH_PERIOD)
                    {
                        mLeechFrames -= LEECH_PERIOD;
                        // The drain always targets the hero from GetHero rather than targetChar,
                        // and a default result counts as no drain.
                        if (DalviLin.GetGameplay().GetHero().LeechDamage(LEECH_DAMAGE) != default(THDamageResult))
                        {
                            GetAdditionalSound("Leech").Play();
                            mLeechPoints += LEECH_DAMAGE;
                            // Reaching 150 starts the mature animation once. Each later successful
                            // drain checks whether that animation has finished, and the first one
                            // that finds it finished makes Die spawn children.
                            if (!mMaturing)
                            {
                                if (mLeechPoints >= LEECH_TO_ADULT)
                                {
                                    mMaturing = true;
                                    mSprite.PlayAnimation("WillOWispMature", true);
                                }
                            }
                            else if (mSprite.IsFinished())
                            {
                                mSpawnChildren = true;
                                Die();
                            }
                        }
                    }
                }
                // The visible position is always the general position plus the bob, even while
                // leeching.
                mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, mBeatOffset, WAVE_PER_BEAT_X, WAVE_PER_BEAT_Y, WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
