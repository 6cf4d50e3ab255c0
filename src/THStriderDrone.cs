/*
 * Drives an enemy that either stands on the floor or hangs from a ceiling, using a five-state
 * machine stepped once per UpdateInternal call. Each update finds the target, measures the
 * centre-to-centre offset, and re-solves the jump arc from that distance before the current state
 * runs. Idle and run test for aggro and for an attack; run follows terrain and stops at walls and
 * gaps; a jump, fall or drop flies under its own gravity until a landing returns it to running.
 * The Enter* helpers set state, animation and vertical motion together, so transitions should go
 * through them. mCooldownFrames is shared by the aggro and attack checks, and mAttachDir decides
 * whether the drone drops from a ceiling or jumps from the floor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// A map object whose name contains "Meta" gets the META_* tuning. A drone spawned just below a
    /// solid point hangs from the ceiling until it drops.
    /// </summary>
    [THFactory(typeof(THStriderDrone))]
    class THStriderDrone : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// JUMP covers upward jumps, walk-off falls and ceiling drops alike, and mRising marks the
        /// rising phase. LAND waits for the landing animation before running again.
        /// </summary>
        enum THStriderDroneState
        {
            IDLE,
            TOJUMP,
            JUMP,
            RUN,
            LAND,
        }

        #endregion

        /// <summary>
        /// Maps the name "THStriderDrone" to Create so the factory can build this enemy from map
        /// data.
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THStriderDrone", new THNPCCreationDelegate(THStriderDrone.Create));
        }

        /// <summary>
        /// flipH and flipV are not used; the constructor reads facing from the map object's mFlipH
        /// instead.
        /// </summary>
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THStriderDrone(content, npcData, position, mapObject);
        }

        THStriderDroneState mState;

        /// <summary>
        /// Both the aggro check and the attack check require the offset length to be below this.
        /// </summary>
        const float VISION_RANGE = 180f;

        /// <summary>
        /// Half-size of the box in which a floor-standing drone turns aggressive once it sees the
        /// target.
        /// </summary>
        const float AGGRO_RANGE_X = 128f;
        const float AGGRO_RANGE_Y = 64f;

        /// <summary>
        /// Aggro box for a hanging drone; the target must also be below it, with a positive Y
        /// offset.
        /// </summary>
        const float DROP_AGGRO_RANGE_X = 128f;
        const float DROP_AGGRO_RANGE_Y = 160f;

        /// <summary>
        /// Narrow column under a hanging drone in which it drops onto the target.
        /// </summary>
        const float DROP_RANGE_X = 32f;
        const float DROP_RANGE_Y = 160f;

        /// <summary>
        /// Horizontal speed per frame before mSpeedMultiplier, used both on the ground and in the
        /// air.
        /// </summary>
        const float RUN_SPEED = 1.5f;

        const float ATTACK_PERIOD = 24.0f;
        const float BASE_IDLE_FRAMES = 64f;
        const float META_IDLE_FRAMES = 56f;

        /// <summary>
        /// Replaces mSpeedMultiplier on aggro, so the base speed becomes 1.5 * 1.75 = 2.625 per
        /// frame.
        /// </summary>
        const float BASE_AGGRO_SPEED_MULTIPLIER = 1.75f;
        const float META_AGGRO_SPEED_MULTIPLIER = 2.25f;

        const float STARTLE_FRAMES = 10f;

        /// <summary>
        /// Frames an aggro drone idles when the target gets behind it, which lets the idle turn
        /// timer face it.
        /// </summary>
        const float BASE_TURN_FRAMES = 40f;
        const float META_TURN_FRAMES = 30f;

        const float AGGRO_TURN_FRAMES = 20f;

        /// <summary>
        /// Apex height of a jump; ComputeJumpParameters solves launch speed and gravity from it.
        /// </summary>
        const float BASE_JUMP_HEIGHT = 56f;
        const float META_JUMP_HEIGHT = 72f;

        /// <summary>
        /// Frames to reach the apex when the target is outside the distance band that
        /// ComputeJumpParameters adapts to.
        /// </summary>
        const float JUMP_TIME = 24f;

        /// <summary>
        /// Used for ceiling drops in place of the solved gravity, together with an initial downward
        /// speed of DROP_SPEED.
        /// </summary>
        const float DROP_GRAVITY = 0.75f;
        const float DROP_SPEED = 2f;

        /// <summary>
        /// Frames after landing before the drone may aggro or attack again.
        /// </summary>
        const float BASE_COOLDOWN_FRAMES = 40f;
        const float META_COOLDOWN_FRAMES = 30f;

        const float PATROL_TICKS = 120f;

        /// <summary>
        /// Top means the drone hangs from a ceiling. The constructor sets it, and EnterDrop
        /// switches it back to Bottom.
        /// </summary>
        THCollisionDirs mAttachDir = THCollisionDirs.Bottom;
        float mPatrolFrames;
        /// <summary>
        /// Stays 1.0 until EnterAggro swaps in mAggroSpeedMultiplier. It scales run speed, air
        /// speed and jump timing.
        /// </summary>
        float mSpeedMultiplier = 1.0f;
        float mIdleFrames;
        /// <summary>
        /// TryToEnterAggro and TryToAttack both subtract elapsed frames from this, and landing
        /// resets it. It starts at 0, so a fresh drone can react at once.
        /// </summary>
        float mCooldownFrames;
        /// <summary>
        /// Counts down to the next re-facing while idle and aggro; it starts at 0, so the first
        /// such update turns immediately.
        /// </summary>
        float mAggroTurnFrames;
        bool mIsAggro;

        /// <summary>
        /// True from EnterJump until the upward speed has turned downward, which is when the apex
        /// is handled.
        /// </summary>
        bool mRising;

        float mJumpHeight = BASE_JUMP_HEIGHT;
        /// <summary>
        /// ComputeJumpParameters re-solves these every update, and EnterJump copies them into
        /// mVelocity.Y and mCurrentGravity. An arc already in flight therefore keeps the values
        /// from the frame it started.
        /// </summary>
        float mBaseJumpVelocity;
        float mBaseGravity;
        float mCurrentGravity;
        float mAggroSpeedMultiplier = BASE_AGGRO_SPEED_MULTIPLIER;
        /// <summary>
        /// Largest target distance the drone jumps at, and the upper bound of the band in which
        /// jump timing adapts.
        /// </summary>
        float mJumpRange;

        float mMaxCooldownFrames = BASE_COOLDOWN_FRAMES;
        float mTurnFrames = BASE_TURN_FRAMES;
        float mMaxIdleFrames = BASE_IDLE_FRAMES;

        public THStriderDrone(ContentManager content, THNPCData npcData, Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            mState = THStriderDroneState.IDLE;
            mSprite.PlayAnimation("Idle", true);

            // With no map object, the base tuning and the default facing stay.
            if (mapObject != null)
            {
                if (mapObject.mName.Contains("Meta"))
                {
                    mJumpHeight = META_JUMP_HEIGHT;
                    mAggroSpeedMultiplier = META_AGGRO_SPEED_MULTIPLIER;
                    mMaxCooldownFrames = META_COOLDOWN_FRAMES;
                    mTurnFrames = META_TURN_FRAMES;
                    mMaxIdleFrames = META_IDLE_FRAMES;
                }

                if (mapObject.mFlipH)
                {
                    mFacing = THFacingDirs.Left;
                }
                else
                {
                    mFacing = THFacingDirs.Right;
                }
            }

            // A solid point 24 units above the spawn means a ceiling. The drone is raised 16
            // units, marked as hanging and drawn upside down, and EnterDrop later lowers it by the
            // same 16.
            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassable(new Vector2(position.X, position.Y - 24f)))
            {
                mPosition.Y -= 16f;
                mAttachDir = THCollisionDirs.Top;

                mSprite.SetFlip(SpriteEffects.FlipVertically);
            }
            else
            {
                mAttachDir = THCollisionDirs.Bottom;
            }

            // Built from META_JUMP_HEIGHT with the chosen aggro multiplier: base gives 72 * 1.75 -
            // 12 = 114, and Meta gives 72 * 2.25 - 12 = 150.
            mJumpRange = (META_JUMP_HEIGHT * mAggroSpeedMultiplier) - 12f;

            mSprite.SetPosition(position);

            // float.MaxValue lies outside the adaptive band, so the default 24-frame arc holds
            // until the first update recomputes it.
            ComputeJumpParameters(float.MaxValue);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        /// <summary>
        /// Solves for an arc that peaks at mJumpHeight after n frames: launch speed 2h/n upward and
        /// gravity 2h/n², since speed/gravity = n and speed²/(2·gravity) = h. For a target between
        /// 12 and mJumpRange away, n is half the frames needed to run that distance, so the full
        /// up-and-down arc covers it. Example with base tuning and aggro: 84 / 2.625 = 32, halved
        /// to 16, which gives a speed of -112/16 = -7 and gravity of 112/256 = 0.4375.
        /// </summary>
        void ComputeJumpParameters(float enemyDistance)
        {
            float numFrames = JUMP_TIME;

            if (enemyDistance < mJumpRange && enemyDistance > 12f)
            {
                float speed = RUN_SPEED * mSpeedMultiplier;
                numFrames = enemyDistance / speed;

                numFrames *= 0.5f;
            }
            
            mBaseJumpVelocity = -2f * mJumpHeight / numFrames;
            mBaseGravity = (2f * mJumpHeight) / (numFrames * numFrames);
        }

        /// <summary>
        /// A wounding hit turns the drone aggressive even if it never saw the attacker.
        /// </summary>
        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

            if (result == THDamageResult.WOUNDED && !mIsAggro)
            {
                EnterAggro();
            }

            return result;
        }

        /// <summary>
        /// Only the first call has any effect. Animations get a time stretch equal to the
        /// reciprocal of the multiplier, for example 1 / 1.75 ≈ 0.57.
        /// </summary>
        void EnterAggro()
        {
            if (!mIsAggro)
            {
                PlayAdditionalSound("Roar1", mPosition, 1.0f);

                mSpeedMultiplier = mAggroSpeedMultiplier;
                mSprite.SetTimeStretch(1.0f / mSpeedMultiplier);

                mIsAggro = true;
            }
        }

        void EnterIdle(float frames)
        {
            mSprite.PlayAnimation("Idle", true);

            mState = THStriderDroneState.IDLE;
            mIdleFrames = frames;
        }

        /// <summary>
        /// Only plays the wind-up; once the animation ends, the TOJUMP case picks jump or drop from
        /// mAttachDir.
        /// </summary>
        void EnterToJump()
        {
            PlayAdditionalSound("Roar2", mPosition, 1.0f);

            mState = THStriderDroneState.TOJUMP;

            mSprite.PlayAnimation("ToJump", true);
        }

        /// <summary>
        /// Launches with the arc last solved by ComputeJumpParameters, which the JUMP case then
        /// integrates.
        /// </summary>
        void EnterJump()
        {
            mVelocity.Y = mBaseJumpVelocity;
            mCurrentGravity = mBaseGravity;

            mState = THStriderDroneState.JUMP;
            mRising = true;

            mSprite.PlayAnimation("Jump", true);
        }

        /// <summary>
        /// Used when running loses footing: the drone falls from rest with the jump gravity and
        /// skips the rising phase.
        /// </summary>
        void EnterFall()
        {
            mVelocity.Y = 0f;
            mCurrentGravity = mBaseGravity;

            mState = THStriderDroneState.JUMP;
            mRising = false;

            mSprite.PlayAnimation("Fall", true);
        }

        /// <summary>
        /// The drone leaves the ceiling for good. Attachment becomes Bottom, the 16-unit spawn lift
        /// is undone, and the fall starts at DROP_SPEED under DROP_GRAVITY.
        /// </summary>
        void EnterDrop()
        {
            mAttachDir = THCollisionDirs.Bottom;
            mPosition.Y += 16f;
            mVelocity.Y = DROP_SPEED;
            mCurrentGravity = DROP_GRAVITY;

            mState = THStriderDroneState.JUMP;
            mRising = false;

            mSprite.PlayAnimation("Fall", true);
        }

        /// <summary>
        /// Acts only while not aggro. It needs a spent cooldown, the target within VISION_RANGE and
        /// on the facing side (an X offset of 0 counts as right), and line of sight from EyePos. A
        /// hanging drone then needs the target below it within 128 x 160; a standing one needs it
        /// within 128 x 64. With no target, the offset is (MaxValue, MaxValue), whose length
        /// overflows to infinity and fails the range test.
        /// </summary>
        bool TryToEnterAggro(float elapsedFrames, Vector2 enemyOffset, THCollidable enemyBounds)
        {
            if (!mIsAggro)
            {
                mCooldownFrames -= elapsedFrames;

                if (mCooldownFrames <= 0f && enemyOffset.Length() < VISION_RANGE)
                {
                    if (
                        mFacing == THFacingDirs.Right && enemyOffset.X >= 0f ||
                        mFacing == THFacingDirs.Left && enemyOffset.X < 0f)
                    {
                        // We see the enemy.
                        float? hitSide = THAIComponent.HasLineOfSight(mSprite.GetAttachmentPoint("EyePos"), VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), enemyBounds);

                        if (hitSide != null)
                        {
                            if (mAttachDir == THCollisionDirs.Top)
                            {
                                if (Math.Abs(enemyOffset.X) <= DROP_AGGRO_RANGE_X && enemyOffset.Y > 0f && Math.Abs(enemyOffset.Y) <= DROP_AGGRO_RANGE_Y)
                                {
                                    EnterAggro();
                                    return true;
                                }
                            }
                            else
                            {
                                if (Math.Abs(enemyOffset.X) <= AGGRO_RANGE_X && Math.Abs(enemyOffset.Y) <= AGGRO_RANGE_Y)
                                {
                                    EnterAggro();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counts down the same cooldown and clamps it at 0 once spent. It needs range and line of
        /// sight but not facing. A hanging drone drops only on a target in the 32-wide column below
        /// it. A standing one jumps at anything within mJumpRange, first facing it (an X offset of
        /// 0 faces left). Returns true once the wind-up has started, so callers skip the rest of
        /// their state.
        /// </summary>
        bool TryToAttack(float elapsedFrames, Vector2 enemyOffset, THCollidable enemyBounds)
        {
            mCooldownFrames -= elapsedFrames;

            if (mCooldownFrames <= 0f)
            {
                mCooldownFrames = 0f;

                // Check distance...
                if (enemyOffset.Length() < VISION_RANGE)
                {
                    // Line of sight.
                    float? hitSide = THAIComponent.HasLineOfSight(mSprite.GetAttachmentPoint("EyePos"), VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), enemyBounds);
                    
                    if (hitSide != null)
                    {
                        if (mAttachDir == THCollisionDirs.Top)
                        {
                            if (Math.Abs(enemyOffset.X) <= DROP_RANGE_X && enemyOffset.Y > 0f && Math.Abs(enemyOffset.Y) <= DROP_RANGE_Y)
                            {
                                EnterToJump();
                                return true;
                            }
                        }
                        else
                        {
                            if (enemyOffset.Length() <= mJumpRange)
                            {
                                if (enemyOffset.X > 0f)
                                {
                                    mFacing = THFacingDirs.Right;
                                }
                                else
                                {
                                    mFacing = THFacingDirs.Left;
                                }

                                EnterToJump();
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public override void BeginDeath()
        {
            PlayAdditionalSound("Death", mPosition, 1.0f);

            base.BeginDeath();
        }

        /// <summary>
        /// Movement runs only while alive, unpaused and not in knockback; base.UpdateInternal runs
        /// on every call.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback)
                {
                    UpdateWalkingKnockback(elapsedFrames, false);
                }
                else
                {
                    // Find enemy
                    THCharacter targetEnemy = GetTargetEnemy();

                    // With no target, these huge defaults fail every range test and leave
                    // ComputeJumpParameters on its 24-frame default.
                    Vector2 enemyOffset = new Vector2(float.MaxValue, float.MaxValue);
                    float enemyOffsetLength = float.MaxValue;
                    THCollidable enemyBounds = new THCollidable();

                    if (targetEnemy != null)
                    {
                        enemyBounds = targetEnemy.GetWorldCollisionBounds();
                        enemyOffset = enemyBounds.GetCenter() - GetWorldCollisionBounds().GetCenter();
                        enemyOffsetLength = enemyOffset.Length();
                    }

                    // Re-solved every update so that a jump launched this frame fits the current
                    // distance.
                    ComputeJumpParameters(enemyOffsetLength);

                    switch (mState)
                    {
                        case THStriderDroneState.IDLE:
                            TryToEnterAggro(elapsedFrames, enemyOffset, enemyBounds);

                            if (mIsAggro)
                            {
                                mAggroTurnFrames -= elapsedFrames;

                                // Re-faces the target at most once every AGGRO_TURN_FRAMES; this
                                // is how a drone that idled to turn around actually turns.
                                if (mAggroTurnFrames < 0)
                                {
                                    mAggroTurnFrames = AGGRO_TURN_FRAMES;

                                    if (enemyOffset.X > 0f)
                                    {
                                        mFacing = THFacingDirs.Right;
                                    }
                                    else
                                    {
                                        mFacing = THFacingDirs.Left;
                                    }
                                }

                                if (TryToAttack(elapsedFrames, enemyOffset, enemyBounds))
                                {
                                    break;
                                }
                            }

                            // mIdleFrames starts at 0, so the first idle update switches straight
                            // to RUN.
                            mIdleFrames -= elapsedFrames;

                            if (mIdleFrames <= 0f)
                            {
                                mIdleFrames = 0f;

                                mState = THStriderDroneState.RUN;

                                // An unaggro drone reverses at every idle-to-run switch and so
                                // paces back and forth. An aggro drone keeps facing the target.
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

                                mSprite.PlayAnimation("Walk", true);
                            }
                            break;
                        case THStriderDroneState.RUN:
                            TryToEnterAggro(elapsedFrames, enemyOffset, enemyBounds);

                            if (mIsAggro)
                            {
                                if (TryToAttack(elapsedFrames, enemyOffset, enemyBounds))
                                {
                                    break;
                                }

                                // When the target is behind an aggro drone, the drone idles for
                                // mTurnFrames instead of turning at once, and the IDLE turn timer
                                // turns it.
                                if (enemyOffset.X > 0f && mFacing == THFacingDirs.Left ||
                                    enemyOffset.X < 0f && mFacing == THFacingDirs.Right)
                                {
                                    // Prepare to turn... idle for turn frames so he turns around!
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
                                mVelocity.X = -RUN_SPEED * mSpeedMultiplier;
                            }

                            {
                                THCollidable collBounds = GetLocalCollisionBounds();
                                RectangleF collRect = collBounds.CreateBoundingRect();

                                int segmentIndex;
                                // Snaps the position onto the terrain under the bounds and reports
                                // whether there is footing; the collision pass uses that flag.
                                bool walkableFooting = THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref mPosition, collRect, true, true, out segmentIndex, null);

                                THCollisionResults collResults;

                                bool hit = THRectanglePhysics.ComputeCollision(
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                    mPosition,
                                    collRect,
                                    mVelocity,
                                    elapsedFrames,
                                    walkableFooting, out collResults);

                                mPosition = collResults.mNewPosition;
                                mVelocity = collResults.mNewVelocity;

                                // Without footing the drone falls, and the break skips the gap
                                // checks, patrol timer and footsteps.
                                if (!walkableFooting)
                                {
                                    EnterFall();
                                    break;
                                }

                                float btmOffset;

                                // Probes one unit past the surface the drone clings to: above it
                                // when hanging, below it when standing.
                                if (mAttachDir == THCollisionDirs.Top)
                                {
                                    btmOffset = -1f;
                                }
                                else
                                {
                                    btmOffset = 1f;
                                }

                                RectangleF collWorldRect = GetWorldCollisionBounds().CreateBoundingRect();

                                // A wall hit, or a gap past the leading edge, stops the run. An
                                // aggro drone jumps, or drops if it is hanging; otherwise it idles
                                // and then patrols back.
                                if (mFacing == THFacingDirs.Right)
                                {
                                    if (hit ||
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(collWorldRect.Right, mPosition.Y + btmOffset))
                                    {
                                        if (mIsAggro)
                                        {
                                            EnterToJump();
                                        }
                                        else
                                        {
                                            EnterIdle(mMaxIdleFrames);
                                        }
                                    }
                                }
                                else if (mFacing == THFacingDirs.Left)
                                {
                                    if (hit ||
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup().IsGap(collWorldRect.Left, mPosition.Y + btmOffset))
                                    {
                                        if (mIsAggro)
                                        {
                                            EnterToJump();
                                        }
                                        else
                                        {
                                            EnterIdle(mMaxIdleFrames);
                                        }
                                    }
                                }
                            }

                            // Ends an unaggro patrol leg after PATROL_TICKS frames.
                            if (!mIsAggro)
                            {
                                // Idle after a time.
                                mPatrolFrames -= elapsedFrames;

                                if (mPatrolFrames <= 0f)
                                {
                                    mPatrolFrames = 0f;
                                    EnterIdle(mMaxIdleFrames);
                                }
                            }

                            // Plays footsteps on even key frames of the walk cycle.
                            if (mSprite.IsNewFrame())
                            {
                                int frameIndex = mSprite.GetKeyFrameIndex();
                                if ((frameIndex & 1) == 0)
                                {
                                    PlayAdditionalSound("FootStep", mPosition, 1.0f);
                                }
                            }
                            break;
                        case THStriderDroneState.TOJUMP:
                            if (mSprite.IsFinished())
                            {
                                if (mAttachDir == THCollisionDirs.Top)
                                {
                                    EnterDrop();
                                }
                                else
                                {
                                    EnterJump();
                                }
                            }
                            break;
                        case THStriderDroneState.JUMP:
                            {
                                // Air speed matches running speed, which is what
                                // ComputeJumpParameters assumed when timing the arc.
                                if (mFacing == THFacingDirs.Right)
                                {
                                    mVelocity.X = RUN_SPEED * mSpeedMultiplier;
                                }
                                else
                                {
                                    mVelocity.X = -RUN_SPEED * mSpeedMultiplier;
                                }

                                bool wasRising = false;

                                // At the apex, the first update that finds the upward speed turned
                                // downward flattens it to 0. wasRising flags this for the wall
                                // check below.
                                if (mRising && mVelocity.Y > 0f)
                                {
                                    mRising = false;
                                    mVelocity.Y = 0f;
                                    wasRising = true;
                                }

                                mVelocity.Y += mCurrentGravity * elapsedFrames;

                                if (mVelocity.Y > 5f)
                                {
                                    mVelocity.Y = 5f;
                                }

                                THCollisionResults collResults;
                                Vector2 collisionPos = mPosition;
                                Vector2 collisionVel = mVelocity;
                                THCollidable collRect = GetLocalCollisionBounds();

                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, collRect.CreateBoundingRect(), collisionVel, elapsedFrames, false, out collResults);

                                mPosition = collResults.mNewPosition;
                                mVelocity = collResults.mNewVelocity;

                                // For a corner hit, where floor or ceiling and a wall are touched
                                // in one move, the move is redone vertically only. It starts from
                                // the original Y and keeps the X the first pass reached.
                                if ((collResults.mCollisionDirs & THCollisionDirs.Top) != 0 || (collResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    if ((collResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                    {
                                        collisionVel.X = 0f;
                                        mPosition.Y = collisionPos.Y;
                                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, collRect.CreateBoundingRect(), collisionVel, elapsedFrames, false, out collResults);

                                        mPosition = collResults.mNewPosition;
                                        mVelocity = collResults.mNewVelocity;
                                    }
                                }

                                // Any floor contact ends the flight; LAND then waits for its
                                // animation.
                                if ((collResults.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    PlayAdditionalSound("Land", mPosition, 1.0f);
                                    mState = THStriderDroneState.LAND;
                                }

                                // Hitting a wall on the apex frame while aggro clears mIsAggro, so
                                // the aggro checks apply again.
                                if (mIsAggro && wasRising && (collResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                {
                                    mIsAggro = false;
                                    mSpeedMultiplier = mAggroSpeedMultiplier;
                                }
                            }
                            break;
                        // Returns to running with a full cooldown, which blocks aggro and attacks
                        // for 40 frames (30 for Meta).
                        case THStriderDroneState.LAND:
                            if (mSprite.IsFinished())
                            {
                                mSprite.PlayAnimation("Walk", true);
                                mState = THStriderDroneState.RUN;
                                mCooldownFrames = mMaxCooldownFrames;
                            }
                            break;
                    }

                    // The flip is rebuilt after the state logic, so facing or attachment changes
                    // show in the same update; a dropped drone loses its vertical flip here.
                    SpriteEffects flip = SpriteEffects.None;

                    if (mAttachDir == THCollisionDirs.Top)
                    {
                        flip |= SpriteEffects.FlipVertically;
                    }

                    if (mFacing == THFacingDirs.Left)
                    {
                        flip |= SpriteEffects.FlipHorizontally;
                    }

                    mSprite.SetFlip(flip);
                }
            }

            base.UpdateInternal(elapsedFrames);
        }
    }
}
