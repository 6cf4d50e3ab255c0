/*
 * Drives a patrolling enemy that walks back and forth on a floor or a ceiling. It fires a
 * projectile when a target is inside the muzzle's range and field of view, and it drops off the
 * ceiling when wounded. The constructor chooses floor or ceiling by probing the tile above the
 * spawn point. UpdateInternal runs an attack check gated by a cooldown, then one IDLE, WALK or
 * FALL step, then sets the sprite's rotation and flip from mIsOnCeiling and mFacing. Facing
 * reverses only when an IDLE countdown expires, so every turn goes through a pause. mWeapon is
 * assigned only in OnRoomEnter, which must run before an update reaches the attack.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using WelveRex;

namespace WelveRex
{
    [THFactory(typeof(THFireMuffin))]
    class THFireMuffin : THNPC
    {
        #region Type Declarations

        enum THFireMuffinState
        {
            FALL,
            IDLE,
            WALK,
        }

        #endregion

        #region Private Members

        /// <summary>
        /// The constructor overwrites this with IDLE while mIdleFrames is still zero. The first
        /// idle update therefore flips the facing chosen from the map object and starts walking.
        /// </summary>
        THFireMuffinState mState = THFireMuffinState.WALK;

        /// <summary>
        /// Range and field of view given to THAIComponent.IsEnemyInRangeAndFOV, measured from the
        /// muzzle attachment.
        /// </summary>
        private const float VISION_RANGE = 128;
        private const float FOV = 35;
        /// <summary>
        /// Horizontal walking speed in units per frame, in either direction.
        /// </summary>
        private const float RUN_SPEED = 1;
        /// <summary>
        /// Length of each pause before a turn.
        /// </summary>
        private const float IDLE_FRAMES = 64;
        /// <summary>
        /// Longest walk before a pause. At RUN_SPEED 1 that is about 120 units.
        /// </summary>
        private const float PATROL_TICKS = 120;
        /// <summary>
        /// Added to vertical speed each falling frame, with a cap of 5. From rest the cap is
        /// reached on the seventh frame, since 0.75 × 7 = 5.25.
        /// </summary>
        private const float GRAVITY = 0.75f;
        /// <summary>
        /// Frames after a shot before the next attack check.
        /// </summary>
        private const float COOLDOWN = 120;
        /// <summary>
        /// Counts down on every non-knockback frame, falling included. It is clamped to zero only
        /// by the attack check, so it can go negative during a fall.
        /// </summary>
        private float mCoolDownTicks;

        private float mPatrolFrames;
        private float mIdleFrames;

        /// <summary>
        /// Set at spawn when the probed tile is solid, and cleared by EnterFall. It chooses the
        /// walking rules and the upside-down rotation.
        /// </summary>
        private bool mIsOnCeiling;

        private THWeapon mWeapon;

        #endregion

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THFireMuffin", Create);
        }

        public static THNPC Create(
            ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Vector2 position,
            bool flipH,
            bool flipV)
        {
            return new THFireMuffin(content, npcData, position, mapObject);
        }

        #region THFireMuffin Implementation

        public THFireMuffin(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, mapObject)
        {
            // Init State
            mState = THFireMuffinState.IDLE;

            mSprite.PlayAnimation("Idle", true);

            // A map object flipped horizontally faces Left. An unflipped one, or no map object,
            // faces Right.
            if (mapObject != null)
            {
                if (mapObject.mFlipH)
                {
                    mFacing = THFacingDirs.Left;
                }
                else
                {
                    mFacing = THFacingDirs.Right;
                }
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            // Determine if we're on a wall or a floor
            Vector2 miniTile = new Vector2((float)Math.Floor(position.X / 16.0f), (float)Math.Floor((position.Y-1.0f) / 16.0f));
            // Tiles are 16 units. The probe uses the tile one row above the tile holding the point
            // one unit above the spawn. Example: spawn (40, 64) gives tile (2, 3) and probes tile
            // (2, 2). A passable or platform tile there means floor; anything else means ceiling.
            if (DalviLin.GetGameplay().GetCurrentTileMapGroup().GetTilePassableOrPlatform(new Vector2(miniTile.X, miniTile.Y - 1.0f)))
            {
                // On the ground
                mIsOnCeiling = false;
                // Default is fine
            }
            else
            {
                // Otherwise assume ceiling
                mPosition.Y = miniTile.Y * 16.0f;
                // In the ceiling case, Y snapped to the top of the spawn tile row; in the example
                // 64 becomes 48. The sprite is also rotated by pi.
                mIsOnCeiling = true;
                mSprite.SetAngle((float)Math.PI);
            }

            mSprite.SetPosition(mPosition);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // The only place mWeapon is assigned. The attack in UpdateInternal depends on it.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("FireMuffinProj");
        }

        /// <summary>
        /// Only a WOUNDED result shakes a ceiling muffin loose. Other results, and any hit on a
        /// floor muffin, leave the state alone.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

            if (result == THDamageResult.WOUNDED)
            {
                if (mIsOnCeiling)
                {
                    if (mState != THFireMuffinState.FALL)
                    {
                        EnterFall();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sets only the countdown. Facing and velocity stay as they are until the IDLE step's
        /// countdown expires.
        /// </summary>
        private void EnterIdle(float frames)
        {
            mState = THFireMuffinState.IDLE;
            mIdleFrames = frames;
        }

        /// <summary>
        /// Clears the ceiling flag and rotation, then moves Y relative to the current world
        /// collision box. Velocity is not reset, so a muffin that was walking keeps its horizontal
        /// speed while it falls.
        /// </summary>
        private void EnterFall()
        {
            mIsOnCeiling = false;
            mState = THFireMuffinState.FALL;
            RectangleF rect = GetWorldCollisionBounds().CreateBoundingRect();
            mPosition.Y = rect.Bottom + 2.0f; // Flush above what ever's below us
            mSprite.SetAngle((float)0);
            mSprite.SetPosition(mPosition);
            this.PlayAdditionalSound("Fall", mPosition);
        }

        /// <summary>
        /// Every entry into WALK restarts the patrol timer.
        /// </summary>
        private void EnterWalk()
        {
            mState = THFireMuffinState.WALK;
            mPatrolFrames = PATROL_TICKS;
        }

        /// <summary>
        /// Always passes ignorePlatforms false, whatever the caller gave. If the knockback has
        /// ended while the state is FALL, walking resumes here instead of waiting for the FALL step
        /// to see a landing.
        /// </summary>
        internal override void UpdateWalkingKnockback(float elapsedFrames, bool ignorePlatforms = false)
        {
            base.UpdateWalkingKnockback(elapsedFrames, ignorePlatforms: false);

            if (mKnockback == false && mState == THFireMuffinState.FALL)
            {
                EnterWalk();
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback)
                {
                    UpdateWalkingKnockback(elapsedFrames, ignorePlatforms: false);
                }
                else
                {
                    THGameplayState room = DalviLin.GetGameplay();
                    THTileMapGroup tileMapGroup = room.GetCurrentTileMapGroup();

                    // Update cooldown
                    mCoolDownTicks -= elapsedFrames;

                    // If we can attack, do so
                    if (mState != THFireMuffinState.FALL)
                    {
                        // The attack is skipped while falling. Once the cooldown reaches zero it
                        // stays there, and the check repeats every frame until a shot fires.
                        if (mCoolDownTicks <= 0)
                        {
                            mCoolDownTicks = 0;

                            // Aquire Target
                            THCharacter target = GetTargetEnemy();
                            if (target != null)
                            {
                                // Get tell if we have a line of sight
                                THCollidable targetBounds = target.GetWorldHurtBounds();
                                // Range and field of view are measured from the "Muzzle0"
                                // attachment point and angle, not from the NPC's position.
                                Vector2 muzzlePosition = mSprite.GetAttachmentPoint("Muzzle0");
                                float attachmentAngle = mSprite.GetAttachmentAngle("Muzzle0");
                                Vector2 dir = targetBounds.GetCenter() - muzzlePosition;
                                float measuredAngle;

                                if (THAIComponent.IsEnemyInRangeAndFOV(targetBounds, muzzlePosition, attachmentAngle, VISION_RANGE, FOV, out measuredAngle))
                                {
                                    // The shot leaves along the muzzle's attachment angle, and the
                                    // cooldown restarts at 120 frames.
                                    mWeapon.Fire(this, "Muzzle0", mAllegiance, attachmentAngle);
                                    mCoolDownTicks = COOLDOWN;
                                }
                            }
                        }
                    }

                    switch (mState)
                    {
                        case THFireMuffinState.IDLE:
                            // When the countdown runs out, the facing flips and the walk begins;
                            // mIdleFrames is clamped to zero first.
                            mIdleFrames = mIdleFrames - elapsedFrames;
                            if (mIdleFrames <= 0)
                            {
                                mIdleFrames = 0;

                                // Enter walk
                                {
                                    mPatrolFrames = PATROL_TICKS;

                                    if (mFacing == THFacingDirs.Right)
                                    {
                                        mFacing = THFacingDirs.Left;
                                    }
                                    else
                                    {
                                        mFacing = THFacingDirs.Right;
                                    }

                                    EnterWalk();
                                }
                            }
                            break;

                        case THFireMuffinState.WALK:
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    // Horizontal velocity is set again every walking frame,
                                    // whatever collision returned last frame.
                                    mVelocity.X = RUN_SPEED;
                                }
                                else
                                {
                                    mVelocity.X = -RUN_SPEED;
                                }

                                // The candidate position goes to the sprite before the world
                                // collision bounds are read. On the ceiling, the candidate is kept
                                // only if no turn is needed.
                                Vector2 move = mPosition + (mVelocity * elapsedFrames);
                                mSprite.SetPosition(move);

                                THCollidable local = GetWorldCollisionBounds();
                                RectangleF rect = local.CreateBoundingRect();

                                bool changeDir = false;
                                if (mIsOnCeiling)
                                {
                                    if (mFacing == THFacingDirs.Right)
                                    {
                                        // A probe is made just past the leading edge plus one
                                        // step. The muffin turns if the point one unit above is
                                        // open, which means the ceiling ends, or if the point one
                                        // unit below is blocked, which means a wall.
                                        if (!tileMapGroup.GetPointPassableOrPlatform(rect.Right + mVelocity.X, mPosition.Y + 1.0f) ||
                                            tileMapGroup.GetPointPassableOrPlatform(rect.Right + mVelocity.X, mPosition.Y - 1.0f))
                                        {
                                            changeDir = true;
                                            EnterIdle(IDLE_FRAMES);
                                        }
                                    }
                                    else if (mFacing == THFacingDirs.Left)
                                    {
                                        if (!tileMapGroup.GetPointPassableOrPlatform(rect.Left + mVelocity.X, mPosition.Y + 1.0f) ||
                                            tileMapGroup.GetPointPassableOrPlatform(rect.Left + mVelocity.X, mPosition.Y - 1.0f))
                                        {
                                            changeDir = true;
                                            EnterIdle(IDLE_FRAMES);
                                        }
                                    }

                                    if (!changeDir)
                                    {
                                        mPosition = move;
                                    }
                                }
                                else
                                {
                                    // You're on the floor
                                    {
                                        THCollidable localWrapMask = GetLocalCollisionBounds();
                                        int heightOffsetAdjustment;
                                        RectangleF localBounds = localWrapMask.CreateBoundingRect();

                                        // ElevateToTerrain adjusts mPosition in place and reports
                                        // whether ground was found. Without ground the muffin
                                        // falls: break leaves the switch before the collision
                                        // results are applied and before the patrol countdown
                                        // below.
                                        bool foundGround = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition, localBounds, true, true, out heightOffsetAdjustment);

                                        THCollisionResults localCollisionResults;
                                        // Its return value becomes changeDir. A turn is taken only
                                        // when that value is true and the collision flags include
                                        // the side the muffin is walking toward.
                                        changeDir = THRectanglePhysics.ComputeCollision(tileMapGroup,
                                               mPosition,
                                               localBounds,
                                               mVelocity,
                                               elapsedFrames,
                                               foundGround,
                                               false,
                                               out localCollisionResults);
                                        if (!foundGround)
                                        {
                                            EnterFall();
                                            break;
                                        }

                                        mPosition = localCollisionResults.mNewPosition;
                                        mVelocity = localCollisionResults.mNewVelocity;

                                        if (mFacing == THFacingDirs.Right)
                                        {
                                            Vector2 collidedBounds = rect.GetBottomRight();
                                            int xTile = (int)collidedBounds.X / 16;
                                            int yTile = (int)collidedBounds.Y / 16;
                                            // A turn also happens when IsGap finds a gap one unit
                                            // below the position's Y, at the leading edge of the
                                            // box read before this frame's collision step.
                                            if (((changeDir) && ((localCollisionResults.mCollisionDirs & THCollisionDirs.Right) != 0)) ||
                                                tileMapGroup.IsGap(rect.Right, mPosition.Y + 1.0f))
                                            {
                                                changeDir = true;
                                                EnterIdle(IDLE_FRAMES);
                                            }
                                        }
                                        else if (mFacing == THFacingDirs.Left)
                                        {
                                            Vector2 collidedBounds = rect.GetBottomLeft();
                                            int xTile = (int)collidedBounds.X / 16;
                                            int yTile = (int)collidedBounds.Y / 16;
                                            if (((changeDir) && ((localCollisionResults.mCollisionDirs & THCollisionDirs.Left) != 0)) || 
                                                tileMapGroup.IsGap(rect.Left, mPosition.Y + 1.0f))
                                            {
                                                changeDir = true;
                                                EnterIdle(IDLE_FRAMES);
                                            }
                                        }
                                    }
                                }

                                // Applies to ceiling and floor walks alike. It can call EnterIdle
                                // again on a frame that has already entered IDLE, which just
                                // resets the same 64-frame pause.
                                mPatrolFrames -= elapsedFrames;
                                if (mPatrolFrames <= 0)
                                {
                                    mPatrolFrames = 0;
                                    EnterIdle(IDLE_FRAMES);
                                }

                            }
                            break;

                        case THFireMuffinState.FALL:

                            // Gravity builds up to a terminal speed of 5 units per frame.
                            mVelocity.Y += (GRAVITY * elapsedFrames);
                            if (mVelocity.Y > 5.0f)
                            {
                                mVelocity.Y = 5.0f;
                            }

                            THCollisionResults collisionResults;
                            THCollidable localBox = GetLocalCollisionBounds();
                            THRectanglePhysics.ComputeCollision(tileMapGroup, mPosition, localBox.CreateBoundingRect(), mVelocity, elapsedFrames, false, out collisionResults);
                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;

                            // Landing is detected by the Bottom flag. The muffin then walks on
                            // with its existing facing.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                PlayAdditionalSound("Land", mPosition);
                                EnterWalk();
                            }

                            break;
                        default:
                            break;
                    }

                    // Rotation and flip are set again on every non-knockback frame. Floor and
                    // ceiling use the same flip rule: Left is mirrored, Right is not.
                    if (mIsOnCeiling)
                    {
                        mSprite.SetAngle((float)Math.PI);
                        if (mFacing == THFacingDirs.Left)
                        {
                            mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                        }
                        else
                        {
                            // Right case uses no flip
                            mSprite.SetFlip(SpriteEffects.None);
                        }
                    }
                    else
                    {
                        mSprite.SetAngle((float)0);
                        if (mFacing == THFacingDirs.Left)
                        {
                            mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                        }
                        else
                        {
                            // Right case uses no flip
                            mSprite.SetFlip(SpriteEffects.None);
                        }
                    }
                }
            }

            // The base update runs in every case, including when dead or paused.
            base.UpdateInternal(elapsedFrames);
        }



        #endregion
    };
}
