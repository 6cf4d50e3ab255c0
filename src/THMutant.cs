/*
 * Runs a leaping enemy that starts buried, asleep or idle and, once aggravated, chases the target
 * enemy with jumps or a tongue strike. Each UpdateInternal measures the distance to the target
 * and, for the strong subtype, refits the jump arc to that distance. It then advances a state
 * machine: UNDERGROUND and SLEEP wait for the target to come near, IDLE and RUN patrol or pursue
 * and call TryToAttack, JUMP integrates a parabola through THRectanglePhysics, TONGUE waits for
 * its animation, and DYING drifts and flickers. EnterAggro sets mIsAggro after proximity, damage
 * or an ADDRESS glitch, and this swaps patrol timers for pursuit and raises the speed multiplier.
 */
namespace WelveRex
{
    #region THMutant

    class THMutant : THNPC
    {
        #region Type Declarations

        enum THMutantState
        {
            SLEEP,
            UNDERGROUND,
            IDLE,
            JUMP,
            TONGUE,
            DYING,
            RUN,
        }

        #endregion

        #region Constants

        /// <summary>
        /// Wake radii, measured centre to centre: a sleeper wakes inside 32, and a buried mutant
        /// leaps out inside 38.
        /// </summary>
        private const float WAKEUP_RANGE = 32.0f;
        private const float UNDERGROUND_ATTACK_RANGE = 38.0f;
        /// <summary>
        /// Detection box for a mutant that is not aggro: |dx| ≤ 128 and |dy| ≤ 64, tested only once
        /// the cooldown has run out.
        /// </summary>
        private const float AGGRO_RANGE_X = 128.0f;
        private const float AGGRO_RANGE_Y = 64.0f;
        /// <summary>
        /// Once past the apex, a target closer than 48 switches the jump to the claw animation.
        /// </summary>
        private const float CLAW_RANGE = 48.0f;
        /// <summary>
        /// Euclidean reach of the tongue subtype, which never uses jump attacks.
        /// </summary>
        private const float TONGUE_RANGE = 46.0f;
        private const float RUN_SPEED = 1.5f;
        private const float DEATH_SPEED = 0.5f;
        private const float ATTACK_PERIOD = 24.0f;
        private const float BASE_IDLE_FRAMES = 64.0f;
        private const float STRONG_IDLE_FRAMES = 32.0f;
        /// <summary>
        /// Once aggro, run speed is 1.5 times this: 2.49 for the base subtype and 3.0 for the
        /// strong one.
        /// </summary>
        private const float BASE_AGGRO_SPEED_MULTIPLIER = 1.66f;
        private const float STRONG_AGGRO_SPEED_MULTIPLIER = 2.0f;
        /// <summary>
        /// Idle time after waking from SLEEP, before the first run or attack.
        /// </summary>
        private const float STARTLE_FRAMES = 10.0f;
        /// <summary>
        /// Idle pause used when an aggro run faces away from its target, and when a patrol ends for
        /// the strong subtype.
        /// </summary>
        private const float BASE_TURN_FRAMES = 40.0f;
        private const float STRONG_TURN_FRAMES = 20.0f;
        private const float AGGRO_TURN_FRAMES = 20.0f;
        /// <summary>
        /// Apex heights in units; ComputeJumpParameters turns them into a launch speed and a
        /// gravity.
        /// </summary>
        private const float BASE_JUMP_HEIGHT = 40.0f;
        private const float STRONG_JUMP_HEIGHT = 64.0f;
        private const float SURPRISE_JUMP_HEIGHT = 72.0f;
        /// <summary>
        /// Frames to reach the apex when the target distance does not set the arc.
        /// </summary>
        private const float JUMP_TIME = 14.0f;
        private const float BASE_COOLDOWN_FRAMES = 40.0f;
        private const float STRONG_COOLDOWN_FRAMES = 10.0f;
        private const float DEATH_TICKS = 60.0f;
        private const float PATROL_TICKS = 120.0f;

        #endregion

        #region Members

        private THMutantState mState = THMutantState.RUN;
        /// <summary>
        /// Stays 1.0 until EnterAggro sets it to mAggroSpeedMultiplier; losing aggro mid-jump does
        /// not restore it.
        /// </summary>
        private float mSpeedMultiplier = 1.0f;
        private float mJumpHeight = BASE_JUMP_HEIGHT;
        private float mPatrolFrames;
        private float mIdleFrames;
        /// <summary>
        /// Shared by aggro detection and attacks; starts at zero, so the first check can fire at
        /// once.
        /// </summary>
        private float mCooldownFrames;
        private float mAggroSpeedMultiplier = BASE_AGGRO_SPEED_MULTIPLIER;
        /// <summary>
        /// Starts at zero, so the first aggro IDLE frame with elapsed time turns toward the target
        /// immediately.
        /// </summary>
        private float mAggroTurnFrames;
        private float mMaxCooldownFrames = BASE_COOLDOWN_FRAMES;
        private float mTurnFrames = BASE_TURN_FRAMES;
        private float mMaxIdleFrames = BASE_IDLE_FRAMES;
        private bool mIsAggro;
        /// <summary>
        /// True from launch until the first frame with downward velocity, which is treated as the
        /// apex.
        /// </summary>
        private bool mRising;
        private bool mClawing;
        /// <summary>
        /// Set for a surprise leap out of the ground. While it is set, rising ignores terrain and
        /// horizontal speed is not driven; landing clears it.
        /// </summary>
        private bool mIsJumpingFromUnderground;
        private bool mUseTongue;
        /// <summary>
        /// The next four fields hold launch velocities (negative, so upward) and gravities from
        /// ComputeJumpParameters, for the normal and the surprise jump.
        /// </summary>
        private float mBaseJumpVelocity;
        private float mBaseGravity;
        private float mSurpriseJumpVelocity;
        private float mSurpriseGravity;
        /// <summary>
        /// Gravity fixed at launch by EnterJump, so recomputing the parameters every frame does not
        /// bend a jump already in flight.
        /// </summary>
        private float mCurrentGravity;
        /// <summary>
        /// Euclidean reach of a jump attack, 42 × aggro multiplier − 12: about 57.7 for the base
        /// subtype and 72 for the strong one.
        /// </summary>
        private float mJumpRange;
        private bool mIsStrong;

        #endregion

        #region Initialization
        #endregion

        #region Utility

        public THMutant(Microsoft.Xna.Framework.Content.ContentManager content, THNPCData npcData, Microsoft.Xna.Framework.Vector2 position, THMapObject mapObject) :
            base(content, npcData, position, null)
        {
            // A solid point 8 units above the spawn means the mutant is buried; it starts
            // UNDERGROUND and waits there until the target comes within 38.
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(new Microsoft.Xna.Framework.Vector2(position.X, position.Y - 8.0f)))
            {
                mState = THMutantState.UNDERGROUND;
                mSprite.PlayAnimation("MutantSleep", true);
            }
            else if (mapObject != null && mapObject.mProperties.GetProperty("State") == "Sleeping")
            {
                mState = THMutantState.SLEEP;
                mSprite.PlayAnimation("MutantSleep", true);
            }
            else
            {
                // mIdleFrames is still zero here, so the first IDLE update goes straight to RUN
                // unless the mutant aggroes or attacks first.
                mState = THMutantState.IDLE;
                mSprite.PlayAnimation("MutantIdleAggro", true);
            }

            // Without a map object the subtype stays plain, and facing keeps the base class value.
            if (mapObject != null)
            {
                if (mapObject.mProperties.GetProperty("SubType") == "Tongue")
                {
                    mUseTongue = true;
                }
                else if (mapObject.mProperties.GetProperty("SubType") == "Strong")
                {
                    // Strong tunes every timer and the jump height. It also makes UpdateInternal
                    // refit the jump arc to the target distance each frame.
                    mIsStrong = true;
                    mJumpHeight = STRONG_JUMP_HEIGHT;
                    mAggroSpeedMultiplier = STRONG_AGGRO_SPEED_MULTIPLIER;
                    mMaxCooldownFrames = STRONG_COOLDOWN_FRAMES;
                    mTurnFrames = STRONG_TURN_FRAMES;
                    mMaxIdleFrames = STRONG_IDLE_FRAMES;
                }

                if (mapObject.mFlipH)
                {
                    mFacing = THFacingDirs.Right;
                }
                else
                {
                    mFacing = THFacingDirs.Left;
                }
            }

            mJumpRange = 42.0f * mAggroSpeedMultiplier - (4.0f * 3.0f);
            mSprite.SetPosition(position);
            // float.MaxValue falls outside the distance window, so both jumps start with the
            // default 14-frame arcs.
            ComputeJumpParameters(float.MaxValue);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        /// <summary>
        /// With apex time T and height h, launching at −2h/T under gravity 2h/T² stops rising after
        /// T frames at height h; for h = 40 and T = 14 that is about −5.71 and 0.408. For a target
        /// between 12 and mJumpRange, T becomes half the time needed to cover the distance at run
        /// speed, so a symmetric rise and fall carries the mutant about that far. For example,
        /// strong and aggro at speed 3 and distance 48 give T = 8, a launch of −16 and a gravity of
        /// 2.
        /// </summary>
        private void ComputeJumpParameters(float enemyDistance)
        {
            float jumpTime = JUMP_TIME;
            if (enemyDistance < mJumpRange && enemyDistance > 4.0f * 3.0f)
            {
                float attackSpeed = RUN_SPEED * mSpeedMultiplier;
                jumpTime = enemyDistance / attackSpeed;
                jumpTime *= 0.5f;
            }

            mBaseJumpVelocity = (-2.0f * mJumpHeight) / jumpTime;
            mBaseGravity = (2.0f * mJumpHeight) / (jumpTime * jumpTime);
            mSurpriseJumpVelocity = (-2.0f * SURPRISE_JUMP_HEIGHT) / jumpTime;
            mSurpriseGravity = (2.0f * SURPRISE_JUMP_HEIGHT) / (jumpTime * jumpTime);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult damageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Only the first wounding hit has an effect; EnterAggro also ignores repeats on its
            // own.
            if (damageResult == THDamageResult.WOUNDED && !mIsAggro)
            {
                EnterAggro();
            }
            return damageResult;
        }

        private void EnterAggro()
        {
            if (!mIsAggro)
            {
                GetAdditionalSound("Roar1").Play();
                mSpeedMultiplier = mAggroSpeedMultiplier;
                mIsAggro = true;

                // Other states keep running unchanged; only sleeping and buried mutants need a
                // state change to react.
                if (mState == THMutantState.SLEEP)
                {
                    EnterIdle(STARTLE_FRAMES);
                }
                else if (mState == THMutantState.UNDERGROUND)
                {
                    // EnterJump leaves this flag untouched, so setting it afterwards makes the
                    // surprise leap rise through terrain.
                    EnterJump(mSurpriseJumpVelocity, mSurpriseGravity);
                    mIsJumpingFromUnderground = true;
                }
            }
        }

        private void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("MutantIdleAggro", true);
            mState = THMutantState.IDLE;
            mIdleFrames = frames;
        }

        private void EnterJump(float jumpVelocity, float gravity)
        {
            mVelocity.Y = jumpVelocity;
            mCurrentGravity = gravity;
            GetAdditionalSound("Roar2").Play();
            mState = THMutantState.JUMP;
            mRising = true;
            mSprite.PlayAnimation("MutantJump", true);
        }

        /// <summary>
        /// The cooldown counts down here only while the mutant is not aggro. With no target the
        /// distances are float.MaxValue, which never passes the box test.
        /// </summary>
        private bool TryToEnterAggro(float elapsedFrames, Microsoft.Xna.Framework.Vector2 enemyDistance)
        {
            if (!mIsAggro)
            {
                mCooldownFrames -= elapsedFrames;
                if (mCooldownFrames <= 0.0f && System.Math.Abs(enemyDistance.X) <= AGGRO_RANGE_X && System.Math.Abs(enemyDistance.Y) <= AGGRO_RANGE_Y)
                {
                    EnterAggro();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// After a landing or a tongue strike the cooldown is reset to mMaxCooldownFrames: 40
        /// frames for the base subtype and 10 for the strong one. With no target, Length() of the
        /// float.MaxValue vector overflows to infinity and is never in range.
        /// </summary>
        private bool TryToAttack(float elapsedFrames, Microsoft.Xna.Framework.Vector2 enemyDistance)
        {
            mCooldownFrames -= elapsedFrames;
            if (mCooldownFrames <= 0.0f)
            {
                mCooldownFrames = 0;

                if (mUseTongue)
                {
                    if (enemyDistance.Length() <= TONGUE_RANGE)
                    {
                        // Faces the target before committing, so the tongue goes its way; a dx of
                        // exactly zero faces left.
                        if (enemyDistance.X > 0)
                        {
                            mFacing = THFacingDirs.Right;
                        }
                        else
                        {
                            mFacing = THFacingDirs.Left;
                        }
                        GetAdditionalSound("Tongue").Play();
                        mSprite.PlayAnimation("MutantTongueAttack", true);
                        mState = THMutantState.TONGUE;
                        return true;
                    }
                }
                else
                {
                    if (enemyDistance.Length() <= mJumpRange)
                    {
                        // The jump then carries the mutant toward the target at run speed along
                        // the arc from ComputeJumpParameters.
                        if (enemyDistance.X > 0)
                        {
                            mFacing = THFacingDirs.Right;
                        }
                        else
                        {
                            mFacing = THFacingDirs.Left;
                        }
                        EnterJump(mBaseJumpVelocity, mBaseGravity);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the base death start. The DYING state then drives the drift and the flicker
        /// over 60 ticks.
        /// </summary>
        public override void BeginDeath()
        {
            mIsDying = true;
            GetAdditionalSound("MutantDeath").Play();
            mSprite.PlayAnimation("MutantWoundDeath", true);
            mDeathTicks = DEATH_TICKS;
            mState = THMutantState.DYING;
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);

            // An ADDRESS glitch aggroes every mutant in the current room's NPC list, waking
            // sleepers and launching buried ones. EnterAggro's guard keeps mutants that are
            // already aggro from roaring again.
            if (glitchType == THGlitchType.ADDRESS)
            {
                System.Collections.Generic.List<DalviLinObject> npcs = DalviLin.GetGameplay().GetCurrentRoom().GetNPCs();
                for (int i = 0; i < npcs.Count; ++i)
                {
                    THMutant mutant = npcs[i] as THMutant;
                    if (mutant != null)
                    {
                        mutant.EnterAggro();
                    }
                }
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                // With no target, both distances stay at float.MaxValue, which fails every range
                // test below.
                THCharacter enemy = GetTargetEnemy();
                Microsoft.Xna.Framework.Vector2 enemyDistance = new Microsoft.Xna.Framework.Vector2(float.MaxValue, float.MaxValue);
                float enemyDistanceFloat = float.MaxValue;
                if (enemy != null)
                {
                    enemyDistance = enemy.GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
                    enemyDistanceFloat = enemyDistance.Length();
                }

                if (mIsStrong)
                {
                    // Refitting before the switch means a jump launched this frame already uses an
                    // arc matching the current distance.
                    ComputeJumpParameters(enemyDistanceFloat);
                }

                switch (mState)
                {
                    case THMutantState.UNDERGROUND:
                        {
                            if (enemyDistanceFloat < UNDERGROUND_ATTACK_RANGE)
                            {
                                EnterAggro();
                            }
                        }
                        break;
                    case THMutantState.SLEEP:
                        {
                            if (enemyDistanceFloat < WAKEUP_RANGE)
                            {
                                EnterAggro();
                            }
                        }
                        break;

                    case THMutantState.IDLE:
                        {
                            if (!mIsAggro)
                            {
                                TryToEnterAggro(elapsedFrames, enemyDistance);
                            }
                            if (mIsAggro)
                            {
                                // While aggro, facing snaps toward the target once every 20 frames
                                // rather than every frame.
                                mAggroTurnFrames -= elapsedFrames;
                                if (mAggroTurnFrames < 0)
                                {
                                    mAggroTurnFrames = AGGRO_TURN_FRAMES;
                                    if (enemyDistance.X > 0)
                                    {
                                        mFacing = THFacingDirs.Right;
                                    }
                                    else
                                    {
                                        mFacing = THFacingDirs.Left;
                                    }
                                }

                                // A started attack breaks out of the switch and skips the idle
                                // countdown.
                                if (TryToAttack(elapsedFrames, enemyDistance))
                                {
                                    break;
                                }
                            }

                            mIdleFrames -= elapsedFrames;
                            if (mIdleFrames <= 0.0f)
                            {
                                mIdleFrames = 0;
                                // Only a mutant that is not aggro reverses and restarts its
                                // patrol; an aggro one keeps the facing it chose toward the
                                // target.
                                mState = THMutantState.RUN;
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
                                mSprite.PlayAnimation("MutantRun", true);
                            }
                        }
                        break;
                    case THMutantState.RUN:
                        {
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
                                // Running away from the target pauses in IDLE for mTurnFrames,
                                // where the aggro turn logic swings it round.
                                if ((enemyDistance.X > 0.0f && mFacing == THFacingDirs.Left) || (enemyDistance.X < 0.0f && mFacing == THFacingDirs.Right))
                                {
                                    EnterIdle(mTurnFrames);
                                    break;
                                }
                            }

                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = RUN_SPEED * mSpeedMultiplier;
                            }
                            else
                            {
                                // The literal equals RUN_SPEED, so both directions move at the
                                // same speed.
                                mVelocity.X = -1.5f * mSpeedMultiplier;
                            }

                            // These bounds are read before the move, so the ledge probe uses the
                            // old leading edge at the new height.
                            RectangleF baseRect = GetWorldCollisionBounds().CreateBoundingRect();
                            THCollisionResults collisionResults;
                            bool collided = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, true, out collisionResults);
                            mPosition = collisionResults.mNewPosition;
                            mVelocity = collisionResults.mNewVelocity;

                            if (mFacing == THFacingDirs.Right)
                            {
                                // A collision, or an open point one unit past mPosition.Y at the
                                // leading edge, ends the run: an aggro mutant jumps across, and
                                // one that is not aggro idles.
                                if (collided || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(baseRect.Right, mPosition.Y + 1))
                                {
                                    if (mIsAggro)
                                    {
                                        EnterJump(mBaseJumpVelocity, mBaseGravity);
                                    }
                                    else
                                    {
                                        EnterIdle(mMaxIdleFrames);
                                    }
                                }
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                if (collided || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(baseRect.Left, mPosition.Y + 1))
                                {
                                    if (mIsAggro)
                                    {
                                        EnterJump(mBaseJumpVelocity, mBaseGravity);
                                    }
                                    else
                                    {
                                        EnterIdle(mMaxIdleFrames);
                                    }
                                }
                            }

                            // The patrol timer runs only while not aggro; an aggro run ends only
                            // through an attack, a turn or an obstacle.
                            if (!mIsAggro)
                            {
                                mPatrolFrames -= elapsedFrames;
                                if (mPatrolFrames <= 0.0f)
                                {
                                    mPatrolFrames = 0;
                                    EnterIdle(mMaxIdleFrames);
                                }
                            }
                            // Footsteps play once when the animation enters key frame 3 or 7, not
                            // on every frame it stays there.
                            if (mSprite.GetKeyFrameIndex() != mSprite.GetPreviousFrameIndex())
                            {
                                if (mSprite.GetKeyFrameIndex() == 3 || mSprite.GetKeyFrameIndex() == 7)
                                {
                                    DalviLin.mGame.mAudio.mFootstepSound.Play();
                                }
                            }
                        }
                        break;
                    case THMutantState.JUMP:
                        {
                            // A jump out of the ground keeps its existing horizontal velocity;
                            // other jumps are driven at run speed toward the facing side.
                            if (!mIsJumpingFromUnderground)
                            {
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mVelocity.X = RUN_SPEED * mSpeedMultiplier;
                                }
                                else
                                {
                                    mVelocity.X = -1.5f * mSpeedMultiplier;
                                }
                            }

                            bool hitCeiling = false;
                            // The first frame with downward vertical velocity counts as the apex.
                            // Velocity is zeroed there, and hitCeiling is set for the side-contact
                            // check below.
                            if (mRising)
                            {
                                if (mVelocity.Y > 0)
                                {
                                    mRising = false;
                                    mVelocity.Y = 0;
                                    hitCeiling = true;
                                }
                            }
                            else if (!mClawing)
                            {
                                // Clawing starts at most once per jump, and only after the apex.
                                if (enemyDistanceFloat < CLAW_RANGE)
                                {
                                    mSprite.PlayAnimation("MutantJumpAttack", true);
                                    mClawing = true;
                                }
                            }

                            mVelocity.Y += mCurrentGravity * elapsedFrames;
                            if (mVelocity.Y > 5.0f)
                            {
                                mVelocity.Y = 5.0f;
                            }

                            // A surprise leap passes through terrain while rising; collision
                            // checks begin on the apex frame.
                            if (mRising && mIsJumpingFromUnderground)
                            {
                                mPosition += mVelocity * elapsedFrames;
                            }
                            else
                            {
                                Microsoft.Xna.Framework.Vector2 origPosition = mPosition;
                                Microsoft.Xna.Framework.Vector2 origVelocity = mVelocity;
                                THCollisionResults collisionResults;
                                THCollidable localCollider = GetLocalCollisionBounds();
                                // Only the first child of a compound collider is used during the
                                // jump.
                                if (localCollider.mType == THCollidableType.MULTI)
                                {
                                    localCollider = localCollider.GetChildCollision(0);
                                }
                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                    localCollider.CreateBoundingRect(), mVelocity, elapsedFrames, false, out collisionResults);

                                mPosition = collisionResults.mNewPosition;
                                mVelocity = collisionResults.mNewVelocity;

                                // When a step touches both a vertical surface and a side, the move
                                // is redone from the original Y with no horizontal speed, keeping
                                // the X already resolved for the side, so a corner hit becomes a
                                // straight vertical move.
                                if ((collisionResults.mCollisionDirs & THCollisionDirs.Top) != 0 || (collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    if ((collisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                    {
                                        origVelocity.X = 0;
                                        mPosition.Y = origPosition.Y;
                                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                            localCollider.CreateBoundingRect(), origVelocity, elapsedFrames, false, out collisionResults);
                                        mPosition = collisionResults.mNewPosition;
                                        mVelocity = collisionResults.mNewVelocity;
                                    }
                                }

                                // Landing returns the mutant to RUN with a full cooldown and
                                // clears the claw and underground flags.
                                if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    GetAdditionalSound("Roar3").Play();
                                    mSprite.PlayAnimation("MutantRun", true);
                                    mState = THMutantState.RUN;
                                    mCooldownFrames = mMaxCooldownFrames;
                                    mClawing = false;
                                    mIsJumpingFromUnderground = false;
                                }

                                // A side contact on the apex frame drops aggro; the speed
                                // multiplier stays at the aggro value, and TryToEnterAggro must
                                // trigger aggro again.
                                if (mIsAggro && hitCeiling)
                                {
                                    if ((collisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                    {
                                        mIsAggro = false;
                                        mSpeedMultiplier = mAggroSpeedMultiplier;
                                    }
                                }
                            }
                        }
                        break;
                    case THMutantState.TONGUE:
                        {
                            // The tongue strike holds the mutant still until its animation
                            // finishes.
                            if (mSprite.IsFinished())
                            {
                                mSprite.PlayAnimation("MutantRun", true);
                                mState = THMutantState.RUN;
                                mCooldownFrames = mMaxCooldownFrames;
                            }
                        }
                        break;
                    case THMutantState.DYING:
                        {
                            // A dying mutant drifts 0.5 per frame away from the side it faces,
                            // with no collision checks.
                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = -DEATH_SPEED;
                            }
                            else
                            {
                                mVelocity.X = DEATH_SPEED;
                            }
                            mVelocity.Y = 0;
                            mPosition += mVelocity * elapsedFrames;
                            mSprite.SetPosition(mPosition);

                            // The flicker period shrinks linearly from 4 to 2 ticks as mDeathTicks
                            // falls from 60 toward 0, and the sprite is hidden in the upper half
                            // of each period. At 59 ticks the period is about 3.97 and 59 mod 3.97
                            // ≈ 3.47 > 1.98, so the sprite is hidden.
                            float flickerAmount = 1.0f - (mDeathTicks / DEATH_TICKS);
                            float frames = Microsoft.Xna.Framework.MathHelper.Lerp(4.0f, 2.0f, flickerAmount);
                            if ((mDeathTicks % frames) > frames * 0.5f)
                            {
                                mSprite.SetVisible(false);
                            }
                            else
                            {
                                mSprite.SetVisible(true);
                            }
                        }
                        break;
                }

                // The art faces left; facing right flips it horizontally.
                if (mFacing == THFacingDirs.Right)
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                }
            }
            // The base update runs every frame, even when the mutant is dead, paused or stunned.
            base.UpdateInternal(elapsedFrames);
        }
        #endregion
    }

    #endregion
}
