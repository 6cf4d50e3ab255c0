/*
 * A blob enemy that patrols ledges, turns toward a visible target and releases a fixed supply of
 * baby globs. The constructor builds all TOTAL_BABIES babies up front through the NPC factory and
 * keeps them in a reservoir. SpawnGlob hands them out in index order, so mGlobsSpawned is both the
 * count released and the index of the next baby. A wound only starts the Spawn animation; the baby
 * is released in UpdateInternal when a sprite frame flagged FIRE appears, and Die releases
 * whatever is left. Movement is a two-state WALK/FALL machine that runs each update before the
 * base update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THGlob))]
    class THGlob : THNPC
    {
        ContentManager mContent;
        /// <summary>
        /// Pre-built babies, released front to back. A slot is set to null once its baby has been
        /// added to the room, so only slots at index mGlobsSpawned and above still hold a baby.
        /// </summary>
        THGlobBaby[] mGlobReservoir;

        int mCurrentGlobCount;
        /// <summary>
        /// Count of babies released so far, from 0 to TOTAL_BABIES. It also indexes the next
        /// reservoir slot, and every spawn path stops once it reaches TOTAL_BABIES.
        /// </summary>
        int mGlobsSpawned;
        float mElapsedFrames;
        
        enum GlobMovingDirs
        {
            Left    = 1,
            Right   = 3,
        }

        enum GlobState
        {
            WALK    = 0,
            FALL    = 1,
        }
        /// <summary>
        /// Maximum distance from this glob's position to the centre of the target's hurt bounds at
        /// which the target can be noticed.
        /// </summary>
        const float VISION_RANGE = 96.0f;

        #region Delegate
        public static void AddToFactory()
        {
            // Registers Create under the name "THGlob" so the NPC factory can build this type by
            // name.
            THNPCFactory.AddDelegate("THGlob", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THGlob(content, npcData, position);
        }
        #endregion

        /// <summary>
        /// Size of each glob's reservoir and the number of babies it can ever release.
        /// </summary>
        public static int TOTAL_BABIES = 9;

        const float IDLE_SPEED = 0.5f;
      
        /// <summary>
        /// Starts moving right; WALK turns it at walls and gaps.
        /// </summary>
        GlobMovingDirs mMovingDir = GlobMovingDirs.Right;

        /// <summary>
        /// Centre of the target's hurt bounds. It is recorded only on updates where the target is
        /// in range and the sight check returns a value, and WALK reads it only on those same
        /// updates.
        /// </summary>
        Vector2 mLastKnownEnemyPosition;

        GlobState mState;

        public THGlob(ContentManager content, THNPCData npcData, Vector2 position) : 
            base(content, npcData, position)
        {
            mContent = content;

            mSprite.PlayAnimation("Idle", true);
            mSprite.SetPosition(position);
            mSprite.SetLockToBeat(false);

            mGlobReservoir = new THGlobBaby[TOTAL_BABIES];
            
            // All babies are created now, at the parent's position, and stay out of the room until
            // released. SpawnGlob later moves each one to the spawn point before adding it.
            for (int i = 0; i < TOTAL_BABIES; i++)
            {
                mGlobReservoir[i] = (THGlobBaby)DalviLin.GetGameplay().GetNPCFactory().Create(mContent, null, "GlobBaby", position, false, false);
            }

            mElapsedFrames = mRandom.Next(30, 90);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

            // A wound only starts the spawn animation; the baby appears later, when the animation
            // reaches a FIRE frame in UpdateInternal. Once all babies are out, no animation is
            // played.
            if (result == THDamageResult.WOUNDED)
            {
                if (mGlobsSpawned < TOTAL_BABIES)
                {
                    BeginSpawn();
                }
            }

            return result;
        }

        public override void Die()
        {
            // On death every baby still held is released at once. For example, a glob killed after
            // releasing 3 releases the remaining 6 before the base death runs.
            while (mGlobsSpawned < TOTAL_BABIES)
            {
                SpawnGlob();
            }

            base.Die();
        }
        private void BeginSpawn()
        {
            // Restarts the Spawn animation and queues Idle so the glob goes back to idling
            // afterwards. The FIRE frame inside Spawn drives the release.
            mSprite.PlayAnimation("Spawn", true);
            mSprite.QueueAnimation("Idle");
        }

       
        private bool SpawnGlob()
        {
            if (mGlobsSpawned >= TOTAL_BABIES)
            {
                return false;
            }

            // Babies appear at the sprite's attachment point 0 rather than at the glob's position.
            Vector2 spawnPosition = mSprite.GetAttachmentPoint(0);

            THGlobBaby glob = mGlobReservoir[mGlobsSpawned];
            glob.SetPosition(spawnPosition);
            DalviLin.GetGameplay().GetCurrentRoom().AddNPC(glob);
            
            
            // Random horizontal launch between -1.5 and 1.5, so babies scatter to both sides.
            float xDirection = mRandom.NextFloat(-1.5f, 1.5f); 
            glob.EnterJump(xDirection);
            // The slot is cleared and the count advanced, so the same baby is never added to the
            // room twice.
            mGlobReservoir[mGlobsSpawned] = null;
            mGlobsSpawned++;

            PlayAdditionalSound("Roar", mPosition, 1.0f);

            return true;
        }

        private void EnterFall()
        {
            // Vertical speed is reset so that FALL's gravity builds from zero.
            mVelocity.Y = 0;
            mState = GlobState.FALL;
        }
        

        protected override void UpdateInternal(float elapsedFrames)
        {            
            // All movement and spawning are skipped while dead, dying or paused; the base update
            // still runs at the end.
            if ((mIsAlive == true) && (mIsDying == false) && (mPaused == false))
            {
                // Knocking back?
                if (mKnockback == true)
                {
                    // Knockback replaces the walking logic, but the spawn check below still runs.
                    UpdateWalkingKnockback(elapsedFrames, false);
                }
                
                // No...
                else
                {
                    // Hunting an enemy
                    bool hunting = false;

                    // Line of sight is traced from the collision centre, while the range check
                    // below measures from mPosition.
                    Vector2 position = GetWorldCollisionBounds().mCenter;


                    THCharacter enemy = GetTargetEnemy();

                    Vector2 enemyPosition = Vector2.Zero;
                    Vector2 direction = Vector2.Zero;
                    THCollidable targetBounds = new THCollidable();

                    

                    if (enemy != null)
                    {
                        // Get the target's collision bounds
                        targetBounds = enemy.GetWorldHurtBounds();
                        enemyPosition = targetBounds.mCenter;

                        direction = enemyPosition - mPosition;

                        // Make sure the target is within sight range
                        if (direction.Length() <= VISION_RANGE)
                        {                            
                            // hunting is set only when this call returns a value. On other updates
                            // the glob keeps its current direction.
                            float? blockingDistance = THAIComponent.HasLineOfSight(position, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), targetBounds);

                            if (blockingDistance.HasValue == true)
                            {
                                hunting = true;
                                mLastKnownEnemyPosition = enemyPosition;
                            }
                        }
                    }


                    

                    switch (mState)
                    {
                        case GlobState.WALK:
                            {
                                // Speed is reapplied every update from the direction, because
                                // collision resolution below may change mVelocity.
                                if (mMovingDir == GlobMovingDirs.Left)
                                {
                                    mVelocity.X = -IDLE_SPEED;
                                }

                                else
                                {
                                    mVelocity.X = IDLE_SPEED;
                                }

                                int currentFrame;

                                RectangleF collisionRect = GetLocalCollisionBounds().CreateBoundingRect();

                                // Detect if we're on the ground
                                bool onGround = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition,
                                                                                          collisionRect, true, true, out currentFrame, null);

                                // Check for a collision
                                THCollisionResults collisionResult;
                                // Collision is resolved from the position after it has been
                                // snapped to terrain. The result replaces both position and
                                // velocity.
                                bool collisionResultValid = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                                                    collisionRect,
                                                                    mVelocity,
                                                                    elapsedFrames, onGround, false, out collisionResult);

                                mPosition = collisionResult.mNewPosition;
                                mVelocity = collisionResult.mNewVelocity;

                                // Leaving the ground switches to FALL for the next update, and the
                                // turn-around checks are skipped this update.
                                if (onGround == false)
                                {
                                    EnterFall();
                                }
                                else
                                {
                                    // Verify our movement dir
                                    if (hunting == true)
                                    {
                                        // While chasing, the glob heads toward the target's x; an
                                        // equal x counts as right.
                                        if (mLastKnownEnemyPosition.X < mPosition.X)
                                        {
                                            mMovingDir = GlobMovingDirs.Left;
                                        }
                                        else
                                        {
                                            mMovingDir = GlobMovingDirs.Right;
                                        }
                                    }

                                    // The wall and gap checks run after the chase direction is
                                    // chosen, so a wall or a drop ahead turns the glob away even
                                    // from a visible target. The gap probe samples one unit below
                                    // mPosition at the leading edge of the world collision
                                    // rectangle.
                                    RectangleF worldCollisionRect = GetWorldCollisionBounds().CreateBoundingRect();

                                    // Check to see if we need to turn around
                                    if (mMovingDir == GlobMovingDirs.Right)
                                    {
                                        if ((((collisionResultValid == true) && ((collisionResult.mCollisionDirs & THCollisionDirs.Right) != 0))) ||
                                                                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(worldCollisionRect.Right, mPosition.Y + 1.0f))
                                        {
                                            mVelocity.X = -IDLE_SPEED;
                                            mMovingDir = GlobMovingDirs.Left;
                                           
                                        }
                                    }

                                    else if (mMovingDir == GlobMovingDirs.Left)
                                    {
                                        if ((((collisionResultValid == true) && ((collisionResult.mCollisionDirs & THCollisionDirs.Left) != 0))) ||
                                                                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(worldCollisionRect.Left, mPosition.Y + 1.0f))
                                        {
                                            mVelocity.X = IDLE_SPEED;
                                            mMovingDir = GlobMovingDirs.Right;

                                        }
                                    }
                                }
                            }
                            break;

                        case GlobState.FALL:
                            {
                               // Gravity is 0.75 per frame, capped at 5. From rest, at one frame
                               // per update, the speed goes 0.75, 1.5 and so on to 4.5, and on the
                               // seventh update 5.25 is clamped to 5.
                               mVelocity.Y += 0.75f * elapsedFrames;

                                if (mVelocity.Y > 5.0f)
                                {
                                    mVelocity.Y = 5.0f;
                                }
                                
                                THCollisionResults collisionResult;
                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                                                    GetLocalCollisionBounds().CreateBoundingRect(),
                                                                    mVelocity,
                                                                    elapsedFrames, false, out collisionResult);

                                mPosition = collisionResult.mNewPosition;
                                mVelocity = collisionResult.mNewVelocity;

                                // Landing on anything below returns the glob to WALK; horizontal
                                // velocity is whatever the collision left.
                                if ((collisionResult.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    mState = GlobState.WALK;
                                }
                            }
                            break;

                        default:
                            break;
                    }
                }

                // check for spawn event
                if (mSprite.IsNewFrame() == true)
                {   
                    // Spawning is tied to animation frames. IsNewFrame makes a FIRE frame release
                    // one baby when it is first shown, not on every update it stays up. This check
                    // runs even during knockback.
                    if (mSprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                    {
                        SpawnGlob();
                    }
                }
            }

            base.UpdateInternal(elapsedFrames);
        }               
    }
}
