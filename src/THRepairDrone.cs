/*
 * Runs a small repair drone that can start as an egg, hatch and leave through a door, patrol a
 * ledge, turn aggressive and zap a nearby enemy, or run to Indra and wait beside her. The
 * constructor picks the starting state from the map object and the RepairDronesEnabled save flag.
 * OnRoomEnter reveals hidden drones once that flag is set and fetches the zap weapon.
 * UpdateInternal is a state machine over THRepairDroneState. Its states share the idle, patrol,
 * cooldown and drill timers, the speed multiplier, and the jump velocity and gravity set by
 * ComputeJumpParameters. Facing sets both the sign of the horizontal velocity and the sprite flip
 * and weapon angle applied after every update.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THRepairDrone))]
    class THRepairDrone : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// NONEXISTENT is hidden until the save flag is set. EGG is a placed egg waiting for that
        /// flag. EGGFALL is a spawned egg dropping to the floor. HATCH waits before heading for the
        /// exit. SUCKINTODOOR slides the drone through a door until it is removed.
        /// </summary>
        enum THRepairDroneState
        {
            NONEXISTENT,
            IDLE,
            EGG,
            HATCH,
            RUN,
            SUCKINTODOOR,
            JUMP,
            DRILL,
            EGGFALL,
            DYING,
        }

        #endregion

        private THUdugDoor mDoor;
        private THWeapon mWeapon;
        private Vector2 mSpawnPosition;
        /// <summary>
        /// Counts up during DRILL. The idle, patrol, cooldown and aggro-turn timers below count
        /// down in frames.
        /// </summary>
        private float mDrillFrames;
        private float mPatrolFrames;
        private float mIdleFrames;
        private float mCooldownFrames;
        private float mAggroTurnFrames;
        private bool mIsEgg;
        private bool mIsAggro;
        private bool mRising;
        private bool mHeadForExit;
        private bool mHeadForIndra;
        private THRepairDroneState mState = THRepairDroneState.RUN;
        /// <summary>
        /// 1 while calm. EnterAggro sets it to mAggroSpeedMultiplier, so the run speed rises from
        /// 1.5 to 2.49 per frame.
        /// </summary>
        private float mSpeedMultiplier = 1;
        private float mJumpHeight = 72;
        private float mBaseJumpVelocity;
        private float mBaseGravity;
        /// <summary>
        /// Set once in the constructor: 42 * 1.66 - 12 = 57.72. ComputeJumpParameters shortens the
        /// jump only for enemy distances below this value.
        /// </summary>
        private float mJumpRange;
        private float mAggroSpeedMultiplier = 1.66f;
        private float mMaxCooldownFrames = 24.0f;

        /// <summary>
        /// Aggro triggers only when both the horizontal and the vertical offset to the enemy are
        /// within these limits.
        /// </summary>
        private const float AGGRO_RANGE_X = 128;
        private const float AGGRO_RANGE_Y = 64;
        /// <summary>
        /// Compared with the straight-line distance between the two collision-box centers.
        /// </summary>
        private const float DRILL_RANGE = 46;
        private const float RUN_SPEED = 1.5f;
        private const float DEATH_SPEED = 0.5f;
        private const float ATTACK_PERIOD = 24;
        private const float BASE_IDLE_FRAMES = 64;
        private const float HATCH_IDLE_FRAMES = 80;
        private const float BASE_AGGRO_SPEED_MULTIPLIER = 1.66f;
        private const float BASE_TURN_FRAMES = 20;
        private const float BASE_JUMP_HEIGHT = 72;
        private const float JUMP_TIME = 14;
        private const float BASE_COOLDOWN_FRAMES = 24;
        private const float DEATH_TICKS = 60;
        /// <summary>
        /// Frames a calm drone runs before it stops to idle.
        /// </summary>
        private const float PATROL_TICKS = 120;
        /// <summary>
        /// Frames spent in DRILL before the drone returns to RUN.
        /// </summary>
        private const float DRILL_TICKS = 12;
        private const float DOOR_SUCK_SPEED = 1.5f;

        public static void AddToFactory()
        {
            // Registers the drone under the factory key "RepairDrone".
            THNPCFactory.AddDelegate("RepairDrone", new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // The factory's flip flags are ignored; facing comes from the map object's mFlipH
            // inside the constructor.
            return new THRepairDrone(content, npcData, position, mapObject);
        }

        public THRepairDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject):
            base(content, npcData, position, null)
	    {
            mState = THRepairDroneState.IDLE;
            mSpawnPosition = position;

            // A drone created without a map object is a spawned egg. It falls straight down
            // starting at 1 unit per frame.
            if (mapObject == null)
            {
                mState = THRepairDroneState.EGGFALL;
                mIsEgg = true;
                mVelocity.X = 0;
                mVelocity.Y = 1;
            }
            else if (mapObject.mProperties != null && mapObject.mProperties.GetProperty("State") == "Egg")
            {
                if (!DalviLin.mGame.GetCurrentSave().IsCompleted("RepairDronesEnabled"))
                {
                    mState = THRepairDroneState.EGG;
                    mIsEgg = true;
                }
            }
            else
            {
                // Any other placed drone stays hidden and in NONEXISTENT until the flag is set.
                // OnRoomEnter restores it to FRIEND allegiance.
                if (!DalviLin.mGame.GetCurrentSave().IsCompleted("RepairDronesEnabled"))
                {
                    mState = THRepairDroneState.NONEXISTENT;
                    mAllegiance = THAllegiance.ALL;
                    mSprite.SetVisible(false);
                }
            }          
            
            if (mIsEgg)
            {
                // The Emerge animation is held paused until hatching unpauses it.
                mSprite.PlayAnimation("Emerge", true);
                mSprite.SetPaused(true);
            }
            else
            {
                mSprite.PlayAnimation("Idle_H", true);
            }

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

            mJumpRange = (42 * mAggroSpeedMultiplier) - DRILL_TICKS;
            mSprite.SetPosition(position);

            // Single.MaxValue fails the distance test, so the default 14-frame jump is used. That
            // gives a jump velocity of -2*72/14 ≈ -10.29 and gravity of 2*72/196 ≈ 0.735 per
            // frame.
            ComputeJumpParameters(Single.MaxValue);
	    }

        /// <summary>
        /// Uses the constant-gravity projectile relation: starting at -2h/t and gaining 2h/t² per
        /// frame, the upward speed reaches zero after t frames at height h. For an enemy between 12
        /// and 57.72 units away, t becomes half the frames needed to run that distance. Example: 30
        /// units at 1.5 per frame takes 20 frames, so t = 10.
        /// </summary>
        private void ComputeJumpParameters(float enemyDistance)
        {
            float jumpTime = JUMP_TIME;

            if (enemyDistance < mJumpRange && enemyDistance > DRILL_TICKS)
            {
                float baseSpeed = RUN_SPEED * mSpeedMultiplier;
                float timeToTravel = enemyDistance / baseSpeed;
                jumpTime = timeToTravel;
                jumpTime *= 0.5f;
            }

            mBaseJumpVelocity = -2.0f * mJumpHeight / jumpTime;
            mBaseGravity = 2.0f * mJumpHeight / (jumpTime * jumpTime);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // Drones hidden because the flag was unset become visible, friendly idle drones on the
            // first room entry after the flag is completed.
            if (DalviLin.mGame.GetCurrentSave().IsCompleted("RepairDronesEnabled"))
            {
                if (mState == THRepairDroneState.NONEXISTENT)
                {
                    mAllegiance = THAllegiance.FRIEND;
                    mState = THRepairDroneState.IDLE;
                    mSprite.SetVisible(true);
                }
            }
            
            // The weapon is looked up on each room entry. Before the first entry mWeapon is null,
            // and the per-frame weapon update checks for that.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("RepairDroneZap");
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult res = THDamageResult.NONE;

            // Eggs, hatching drones and hidden drones take no damage and report NONE.
            if (mState != THRepairDroneState.EGG && mState != THRepairDroneState.HATCH && mState != THRepairDroneState.NONEXISTENT)
            {
                res = base.TakeDamage(weapon, attacker, ref collisionResults);

                // The first wound makes the drone aggressive regardless of its cooldown.
                if (res == THDamageResult.WOUNDED && !mIsAggro)
                {
                    EnterAggro();
                }
            }

            return res;
        }

        /// <summary>
        /// Unpausing lets the held Emerge animation play out before the queued idle animation. The
        /// HATCH state then counts idleFrames down and sends the drone left toward an exit.
        /// </summary>
        internal void HatchAndExit(float idleFrames)
        {
            mSprite.SetPaused(false);
            mSprite.QueueAnimation("Idle_H", 0);
            GetAdditionalSound("Hatch").Play(mPosition);
            mState = THRepairDroneState.HATCH;
            mIdleFrames = idleFrames;
        }

        /// <summary>
        /// The RUN state handles the rest. It lets the drone walk in from outside the room's inner
        /// bounds, jumps at ledges, and idles indefinitely once the drone is near Indra.
        /// </summary>
        internal void HeadForIndra()
        {
            mHeadForIndra = true;
            mFacing = THFacingDirs.Right;
            mState = THRepairDroneState.RUN;
            mSprite.PlayAnimation("Run_H", true);
        }

        private void GetSuckedIntoDoor(THUdugDoor door)
        {
            // The sprite freezes, and SUCKINTODOOR slides the drone along its facing until it is
            // fully past the door's edge.
            mSprite.SetPaused(true);
            mDoor = door;
            mState = THRepairDroneState.SUCKINTODOOR;
        }

        /// <summary>
        /// The mIsAggro check makes repeated calls harmless, so the multiplier is applied once.
        /// </summary>
        private void EnterAggro()
        {
            if (!mIsAggro)
            {
                mSpeedMultiplier = mAggroSpeedMultiplier;
                mIsAggro = true;
            }
        }

        private void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("Idle_H", true);
            mState = THRepairDroneState.IDLE;
            mIdleFrames = frames;
        }

        private void EnterJump(float jumpVelocity)
        {
            mVelocity.Y = jumpVelocity;
            GetAdditionalSound("Jump").Play(mPosition);
            mState = THRepairDroneState.JUMP;
            mRising = true;
            mSprite.PlayAnimation("Jump_H", true);
        }

        /// <summary>
        /// The cooldown only runs down while the drone is calm. With no target enemy the offsets
        /// stay at Single.MaxValue, so aggro never triggers.
        /// </summary>
        private bool TryToEnterAggro(float elapsedFrames, Vector2 enemyDistance)
        {
            if (!mIsAggro)
            {
                mCooldownFrames -= elapsedFrames;

                if (mCooldownFrames <= 0)
                {
                    if (Math.Abs(enemyDistance.X) <= AGGRO_RANGE_X && Math.Abs(enemyDistance.Y) <= AGGRO_RANGE_Y)
                    {
                        EnterAggro();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The cooldown is clamped at zero once spent. When the enemy is within DRILL_RANGE, the
        /// drone faces it and fires at 0 or 180 degrees. It then switches to DRILL with the drill
        /// counter reset.
        /// </summary>
        private bool TryToAttack(float elapsedFrames, Vector2 enemyDistance)
        {
            mCooldownFrames -= elapsedFrames;

            if (mCooldownFrames <= 0)
            {
                mCooldownFrames = 0;

                if (enemyDistance.Length() <= DRILL_RANGE)
                {
                    if (enemyDistance.X > 0)
                    {
                        mFacing = THFacingDirs.Right;
                        mWeapon.Fire(this, MathHelper.ToRadians(0));
                    }
                    else
                    {
                        mFacing = THFacingDirs.Left;
                        mWeapon.Fire(this, MathHelper.ToRadians(180));
                    }

                    mState = THRepairDroneState.DRILL;
                    mDrillFrames = 0;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The collision box is moved ahead by one frame of velocity before each door in the
        /// current room is asked whether it was entered. The first door that answers yes captures
        /// the drone. The spawn room and property outputs are discarded.
        /// </summary>
        private bool TryToEnterDoor(float elapsedFrames)
        {
            THUdugDoor door = null;
            RectangleF newBox = GetWorldCollisionBounds().CreateBoundingRect();
            newBox.Location += mVelocity * elapsedFrames;
            string spawnroom, spawnprop;

            foreach (THUdugDoor worldDoor in DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().GetDoorList())
            {
                if (worldDoor.EnteredDoor(ref newBox, ref newBox, false, out spawnroom, out spawnprop))
                {
                    door = worldDoor;
                    break;
                }
            }                                    

            if (door != null)
            {
                GetSuckedIntoDoor(door);
                return true;
            }

            return false;
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Dead, paused or stunned drones skip the state machine and the weapon update, but
            // still run the base update.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                THCharacter enemy = GetTargetEnemy();
                // Without a target enemy these MaxValue offsets keep every aggro and attack range
                // check from passing.
                Vector2 enemyDistance = new Vector2(Single.MaxValue, Single.MaxValue);

                if (enemy != null)
                {
                    enemyDistance = enemy.GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
                    enemyDistance.Length();
                }

                switch (mState)
                {
                    case THRepairDroneState.IDLE:
                        // A calm idle drone can turn aggressive here and then continue straight
                        // into the aggressive branch in the same frame.
                        if (!mIsAggro)
                        {
                            TryToEnterAggro(elapsedFrames, enemyDistance);
                        }

                        if (mIsAggro)
                        {
                            // An aggressive idle drone re-aims at the enemy every 20 frames.
                            mAggroTurnFrames -= elapsedFrames;

                            if (mAggroTurnFrames < 0)
                            {
                                mAggroTurnFrames = BASE_TURN_FRAMES;
                                
                                if (enemyDistance.X > 0)
                                {
                                    mFacing = THFacingDirs.Right;
                                }
                                else
                                {
                                    mFacing = THFacingDirs.Left;
                                }
                            }
                            // A successful attack leaves the idle countdown untouched for this
                            // frame, since DRILL takes over.
                            if (TryToAttack(elapsedFrames, enemyDistance))
                            {
                                break;
                            }   
                        }           
                       

                        mIdleFrames -= elapsedFrames;

                        // When the idle time runs out the drone runs again. A calm drone gets a
                        // fresh 120-frame patrol and reverses direction, so it paces back and
                        // forth. An aggressive drone keeps facing the enemy.
                        if (mIdleFrames <= 0)
                        {
                            mIdleFrames = 0;
                            mState = THRepairDroneState.RUN;

                            if (!mIsAggro)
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
                            }

                            mSprite.PlayAnimation("Run_H", true);
                        }
                        break;
                    case THRepairDroneState.RUN:
                        if (!mIsAggro)
                        {
                            TryToEnterAggro(elapsedFrames, enemyDistance);
                        }

                        if (mIsAggro)
                        {
                            if (TryToAttack(elapsedFrames, enemyDistance))
                            {
                                break;
                            }
                            else if ((enemyDistance.X > 0 && (mFacing == THFacingDirs.Left)) ||
                                (enemyDistance.X < 0 && (mFacing == THFacingDirs.Right)))
                            {
                                EnterIdle(BASE_TURN_FRAMES);
                                break;
                            }
                        }

                        if (mFacing == THFacingDirs.Right)
                        {
                            mVelocity = new Vector2(RUN_SPEED * mSpeedMultiplier, 0);
                        }
                        else
                        {
                            mVelocity = new Vector2(-RUN_SPEED * mSpeedMultiplier, 0);
                        }

                        // A drone heading for the exit that reaches a door this frame skips the
                        // ground movement below.
                        if (mHeadForExit)
                        {
                            if (TryToEnterDoor(elapsedFrames))
                            {
                                break;
                            }
                        }
                        else if (mHeadForIndra)
                        {
                            // The room bounds are shrunk by 48 units on each side. While the drone
                            // is not fully inside this area it moves without collision, so it can
                            // walk in from the room's edge.
                            RectangleF roomBounds = (RectangleF)DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
                            roomBounds.X += 48;
                            roomBounds.Width -= 96;

                            if (!roomBounds.Contains(GetWorldCollisionBounds().CreateBoundingRect()))
                            {
                                mPosition += mVelocity * elapsedFrames;
                                break;
                            }
                            else if ((mPosition - DalviLin.GetGameplay().GetIndra().GetPosition()).Length() < 32)
                            {
                                EnterIdle(Single.MaxValue);
                                break;
                            }
                        }

                        // The box is captured before the collision move, so the ledge probe below
                        // uses the pre-move edge.
                        RectangleF rect = GetWorldCollisionBounds().CreateBoundingRect();

                        THCollisionResults results;
                        bool onPlatform = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, true, out results);
                        mPosition = results.mNewPosition;
                        mVelocity = results.mNewVelocity;

                        if (mFacing == THFacingDirs.Right)
                        {
                            // The probe point is the leading edge, one unit below the drone's
                            // position. When this test or onPlatform passes, a drone with a goal
                            // or in aggro jumps; a calm patrolling drone idles for 64 frames
                            // instead.
                            if (onPlatform || (DalviLin.GetGameplay().GetCurrentTileMapGroup().
                                GetPointPassableOrPlatform(rect.Right, mPosition.Y + 1)))
                            {
                                if (mHeadForIndra)
                                {
                                    EnterJump(mBaseJumpVelocity);
                                }
                                else if (mHeadForExit || mIsAggro)
                                {
                                    EnterJump(mBaseJumpVelocity);
                                }
                                else
                                {
                                    EnterIdle(BASE_IDLE_FRAMES);
                                }
                            }
                        }
                        else if (mFacing == THFacingDirs.Left)
                        {
                            if (onPlatform || (DalviLin.GetGameplay().GetCurrentTileMapGroup().
                                GetPointPassableOrPlatform(rect.Left, mPosition.Y + 1)))
                            {
                                if (mHeadForIndra)
                                {
                                    EnterJump(mBaseJumpVelocity);
                                }
                                else if (mHeadForExit || mIsAggro)
                                {
                                    EnterJump(mBaseJumpVelocity);
                                }
                                else
                                {
                                    EnterIdle(BASE_IDLE_FRAMES);
                                }
                            }
                        }

                        // Only plain patrolling uses the patrol timer. After 120 frames the drone
                        // idles for 64 frames and then reverses.
                        if (!mIsAggro && !mHeadForExit && !mHeadForIndra)
                        {
                            mPatrolFrames -= elapsedFrames;

                            if (mPatrolFrames <= 0)
                            {
                                mPatrolFrames = 0;
                                EnterIdle(BASE_IDLE_FRAMES);
                            }
                        }

                        // play step sounds
                        if (mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex())
                        {
                            // Step sounds play on the frames where the run animation moves onto
                            // key frame 1 or 3.
                            if (mSprite.GetKeyFrameIndex() == 1 || mSprite.GetKeyFrameIndex() == 3)
                            {
                                GetAdditionalSound("Step").Play(mPosition);
                            }
                        }
                        break;
                    case THRepairDroneState.JUMP:

                        // Horizontal speed is reapplied every jump frame, because collision can
                        // zero it.
                        if (mFacing == THFacingDirs.Right)
                        {
                            mVelocity.X = RUN_SPEED * mSpeedMultiplier;
                        }
                        else
                        {
                            mVelocity.X = -RUN_SPEED * mSpeedMultiplier;
                        }

                        bool isTopOfArc = false;

                        // The first frame with downward velocity marks the apex. Vertical speed is
                        // reset to 0 there so every jump starts its fall from rest.
                        if (mRising && mVelocity.Y > 0)
                        {
                            mRising = false;
                            mVelocity.Y = 0;
                            isTopOfArc = true;
                        }

                        mVelocity.Y += mBaseGravity * elapsedFrames;

                        // Fall speed is capped at 5 units per frame.
                        if (mVelocity.Y > 5)
                        {
                            mVelocity.Y = 5;
                        }

                        // Door entry is checked first only when heading for the exit. Entering a
                        // door skips the collision and landing logic.
                        if (!mHeadForExit || !TryToEnterDoor(elapsedFrames))
                        {
                            THCollisionResults collisionResults;
                            Vector2 oldPos = mPosition;
                            Vector2 oldVel = mVelocity;
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out collisionResults);
                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;

                            if (((collisionResults.mCollisionDirs & THCollisionDirs.Top) != 0 ||
                                (collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0) &&
                                ((collisionResults.mCollisionDirs & THCollisionDirs.Left) != 0 ||
                                (collisionResults.mCollisionDirs & THCollisionDirs.Right) != 0))
                            {
                                // The retry keeps the X from the first pass, restores the old Y
                                // and removes horizontal velocity.
                                oldVel.X = 0;

                                // do vertical collision only when colliding with corner of block
                                mPosition.Y = oldPos.Y;
                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), oldVel, elapsedFrames, false, out collisionResults);
                                mPosition = collisionResults.mNewPosition;
                                mVelocity = collisionResults.mNewVelocity;
                            }

                            // Landing returns the drone to RUN and restarts the 24-frame cooldown.
                            // A drone heading to Indra turns left if she is on that side.
                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                GetAdditionalSound("Land").Play(mPosition);
                                mSprite.PlayAnimation("Run_H", true);
                                mState = THRepairDroneState.RUN;
                                mCooldownFrames = mMaxCooldownFrames;

                                if (mHeadForIndra)
                                {
                                    if (DalviLin.GetGameplay().GetIndra().GetPosition().X < mPosition.X)
                                    {
                                        mFacing = THFacingDirs.Left;
                                    }
                                }
                            }

                            if (mIsAggro && isTopOfArc && ((collisionResults.mCollisionDirs & THCollisionDirs.Left) != 0 ||
                                (collisionResults.mCollisionDirs & THCollisionDirs.Right) != 0))
                            {
                                mIsAggro = false;
                                mSpeedMultiplier = mAggroSpeedMultiplier;
                            }
                        }                        
                        break;
                    case THRepairDroneState.EGGFALL:
                        
                        mVelocity.Y += mBaseGravity * elapsedFrames;

                        if (mVelocity.Y > 5)
                        {
                            mVelocity.Y = 5;
                        }

                        // For the first 16 units below the spawn point the egg moves without
                        // collision. After that it collides with the tile map and hatches on
                        // landing, with 80 idle frames.
                        if (mPosition.Y - mSpawnPosition.Y <= 16)
                        {
                            mPosition += mVelocity * elapsedFrames;
                        }
                        else
                        {
                            THCollisionResults collisionResults;
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out collisionResults);
                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;

                            if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                HatchAndExit(HATCH_IDLE_FRAMES);
                            }
                        }

                        break;
                    case THRepairDroneState.EGG:
                        // A placed egg hatches straight into IDLE rather than HATCH, so it stays
                        // in the room instead of heading for an exit.
                        if (DalviLin.mGame.GetCurrentSave().IsCompleted("RepairDronesEnabled"))
                        {
                            mSprite.SetPaused(false);
                            mSprite.QueueAnimation("Idle_H", 0);
                            GetAdditionalSound("Hatch").Play(mPosition);
                            mState = THRepairDroneState.IDLE;
                            mIdleFrames = HATCH_IDLE_FRAMES;
                        }
                        break;
                    case THRepairDroneState.HATCH:
                        mIdleFrames -= elapsedFrames;

                        // Once the wait ends the hatched drone always runs left with mHeadForExit
                        // set. TryToEnterDoor in RUN and JUMP then looks for a door to leave
                        // through.
                        if (mIdleFrames <= 0)
                        {
                            mIdleFrames = 0;
                            mState = THRepairDroneState.RUN;
                            mFacing = THFacingDirs.Left;
                            mSprite.PlayAnimation("Run_H", true);
                            mHeadForExit = true;
                        }
                        break;
                    case THRepairDroneState.SUCKINTODOOR:

                        switch(mFacing)
                        {
                            case THFacingDirs.Right:
                                // The drone slides at 1.5 units per frame without collision
                                // checks.
                                mPosition.X += DOOR_SUCK_SPEED * elapsedFrames;
                                break;
                            case THFacingDirs.Left:
                                mPosition.X -= DOOR_SUCK_SPEED * elapsedFrames;
                                break;
                        }

                        SetPosition(mPosition);
                        RectangleF spriteBox = GetWorldCollisionBounds().CreateBoundingRect();
                        RectangleF visualBox = GetVisualBounds();
                        // The union covers both the collision box and the sprite's visual bounds.
                        // The drone is removed only when neither extends back past the door's
                        // edge.
                        RectangleF unionBox = RectangleF.Union(spriteBox, visualBox);

                        bool deleteDrone = false;

                        switch(mFacing)
                        {
                            case THFacingDirs.Right:
                                // Moving right, removal happens once the union's left edge is past
                                // the door box's left edge. Moving left, it happens once the
                                // union's right edge is before the door box's right edge.
                                if (unionBox.Left > mDoor.GetWorldCollisionBounds().CreateBoundingRect().Left)
                                {
                                    deleteDrone = true;
                                }
                                break;
                            case THFacingDirs.Left:
                                if (unionBox.Right < mDoor.GetWorldCollisionBounds().CreateBoundingRect().Right)
                                {
                                    deleteDrone = true;
                                }
                                break;
                        }

                        if (deleteDrone)
                        {
                            SetDead();
                        }
                        break;
                    case THRepairDroneState.DRILL:                        
                        mDrillFrames += elapsedFrames;
                        
                        // After 12 frames the drone returns to RUN and must wait out the 24-frame
                        // cooldown before it can fire again.
                        if (mDrillFrames >= DRILL_TICKS)
                        {                            
                            mSprite.PlayAnimation("Run_H", true);
                            mState = THRepairDroneState.RUN;
                            mCooldownFrames = mMaxCooldownFrames;
                        }
                        break;
                    case THRepairDroneState.DYING:
                        break;                    
                }

                float weaponAngle;

                // Left facing is the flipped one here, and the weapon angle is set to match the
                // facing.
                if (mFacing == THFacingDirs.Left)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    weaponAngle = THUtil.DegreesToRadians(180);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                    weaponAngle = THUtil.DegreesToRadians(0);
                }

                if (mWeapon != null)
                {
                    // Attachment point 0 on the sprite is passed as the weapon's fire point.
                    Vector2 firePoint = mSprite.GetAttachmentPoint(0);
                    mWeapon.Update(elapsedFrames, true, this, firePoint, firePoint, Vector2.Zero, weaponAngle,
                        weaponAngle, SpriteEffects.None);
                }
            }


            base.UpdateInternal(elapsedFrames);
        }
    }
}
