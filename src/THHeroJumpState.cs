/*
 * Airborne movement for a hero in a state machine: rising, falling, ground pound and zip variants,
 * each a sub-state of one state object. Init resets the per-jump fields, sets the take-off
 * velocity for the requested sub-state and then calls SetSubState, which picks the animation from
 * the flags Init has just set. Each Update applies gravity through GetAcceleration and steers
 * horizontally. It then resolves room collision and either returns this state or hands off to
 * landing (DoLand), ledge grab, wall climb, fly or a fresh jump. mRising, mJumpReleased, mRunning,
 * mSubState and mSourceState are shared by all these methods, and Init must run before Update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Init rewrites every per-jump field, so the same instance can be entered again and again.
    /// Only mUseMomentum is fixed, because it is set by the constructor.
    /// </summary>
    internal class THHeroJumpState : THHeroState
    {
        /// <summary>
        /// Horizontal speed gained per frame in momentum mode, scaled by throttle. With throttle 1
        /// and 2 elapsed frames, speed rises by 0.5. OnAirTeleport also uses it as a multiplier on
        /// the vertical jump velocity.
        /// </summary>
        internal const float JUMP_X_ACCELERATION = 0.250f;
        /// <summary>
        /// Horizontal speed lost per frame while coasting in momentum mode. Starting from 3.0 at
        /// one frame per update, the speed reaches zero after 40 updates.
        /// </summary>
        internal const float JUMP_X_DECELERATION = 0.075f;
        /// <summary>
        /// Set once in the constructor and never changed. It selects the coasting/accelerating
        /// branch in Update, unless the outside-world rule there forces direct control.
        /// </summary>
        private bool mUseMomentum;
        /// <summary>
        /// Set in Update when the jump button is no longer held while rising. GetAcceleration then
        /// uses the release gravity, which lets a short tap give a lower jump. The flag also allows
        /// the fly transition.
        /// </summary>
        private bool mJumpReleased;
        /// <summary>
        /// True from take-off until the vertical velocity becomes positive. GetAcceleration divides
        /// by drag while this is true and multiplies by drag once it is false. Ledge reach and wall
        /// climb also read it.
        /// </summary>
        public bool mRising;
        /// <summary>
        /// Chooses between the running and standing animation variants. Init and DoLand set it from
        /// the moving direction, and Update clears it when aiming up or down or when hitting a
        /// ceiling with no horizontal speed.
        /// </summary>
        private bool mRunning;
        /// <summary>
        /// Counted down only while the sub-state is FALL. While it is positive, pressing jump
        /// starts a new jump even though the hero is already falling.
        /// </summary>
        private float mFallingGraceFrames;
        /// <summary>
        /// Y position at Init. Update measures from it to end FALLING_THROUGH_PLATFORM after 16
        /// units of drop and JUMPING_OFF_LEDGE after 8 units of movement in either direction.
        /// </summary>
        private float mStartY;
        /// <summary>
        /// Changes gravity while rising (zipping values) and stops ledge reach when leaving a
        /// ledge. It also lets collision pass platforms while falling through, selects FromFly, and
        /// turns on the terrain raycast in Update.
        /// </summary>
        private THJumpSourceState mSourceState;
        /// <summary>
        /// Filled by UpdateLedgeReach. While it is true, SetSubState keeps the current animation
        /// for STARTJUMP, MIDJUMP and FALL.
        /// </summary>
        private bool mIsReaching;
        /// <summary>
        /// Ledge data written by GetNearestLedge through out parameters. It is passed unchanged to
        /// the ledge grab state.
        /// </summary>
        private Vector2 mLedgePos;
        private int mLedgeIndex;
        private THNPC mLedgeNPC;
        /// <summary>
        /// Horizontal speed cap in momentum mode. Update raises it to the ambulation speed but
        /// never above mStartingXSpeed + 1.5.
        /// </summary>
        private float mMaxXSpeed;
        /// <summary>
        /// Signed horizontal speed, where positive is right. It survives between frames, which
        /// makes momentum possible. The overclock boost and drag are applied to a copy, so this
        /// value is left unchanged by them.
        /// </summary>
        private float mCurrentXSpeed;
        private float mStartingXSpeed;
        /// <summary>
        /// Limit on downward velocity before it is scaled by vertical drag. Init sets it to 5 and
        /// GROUNDPOUND raises it to 6.
        /// </summary>
        private float mMaxFallSpeed;
        private THJumpSubState mSubState = THJumpSubState.STARTJUMP;
        /// <summary>
        /// Set by BeginGroundPound and used by DoLand to trigger the pound on impact. OnExit clears
        /// it.
        /// </summary>
        private THMeleeWeapon mGroundPoundWeapon;

        internal THHeroJumpState(
            bool useMomentum)
            : base(THHeroStates.JUMP)
        {
            mUseMomentum = useMomentum;
            // Always airborne: this state never counts as grounded.
            mGrounded = false;
        }

        internal THJumpSubState GetSubState()
        {
            return mSubState;
        }

        internal THJumpSourceState GetSourceState()
        {
            return mSourceState;
        }

        public THCharacterState Init(
            THCharacter character,
            THJumpSubState subState,
            THJumpSourceState sourceState = THJumpSourceState.DEFAULT)
        {
            // Passing zero grace frames means pressing jump during the fall cannot start another
            // jump.
            return Init(character, subState, 0, sourceState);
        }

        public THCharacterState Init(
            THCharacter character,
            THJumpSubState subState,
            float fallingGraceFrames,
            THJumpSourceState sourceState = THJumpSourceState.DEFAULT)
        {
            base.Init(character);
            mJumpReleased = false;

            // Read once here; when it is held, the jump starts with no horizontal speed no matter
            // the moving direction.
            bool lockPositionActionDown = mHero.GetInput().ActionDown(THInputActions.LockPosition);

            // Clears any NPC the hero was standing on. Update clears it again each frame and only
            // keeps it when UpdateGroundNPC finds one.
            mHero.SetGroundNPC(null);
            mFallingGraceFrames = fallingGraceFrames;
            mSourceState = sourceState;
            mStartY = character.GetPosition().Y;
            mIsReaching = false;
            mLedgePos = Vector2.Zero;
            mLedgeIndex = -1;
            mMaxFallSpeed = 5.0f;

            // In momentum mode the jump carries the walking speed, signed by direction. For
            // example, ambulation speed 3 while moving left gives -3. Without momentum, the
            // previous value is kept, and Update overwrites it every frame.
            if (lockPositionActionDown)
            {
                mCurrentXSpeed = 0;
            }
            else if (mUseMomentum)
            {
                if (mHero.mMovingDir == THFacingDirs.Right)
                {
                    mCurrentXSpeed = mHero.GetAmbulationSpeed();
                }
                else if (mHero.mMovingDir == THFacingDirs.Left)
                {
                    mCurrentXSpeed = -mHero.GetAmbulationSpeed();
                }
                else
                {
                    mCurrentXSpeed = 0;
                }
            }
            // Magnitude only, because it serves as the base of the speed cap in Update. mMaxXSpeed
            // starts at 0 and is raised on the first steering frame.
            mStartingXSpeed = Math.Abs(mCurrentXSpeed);
            mMaxXSpeed = 0;

            Vector2 velocity = mHero.GetVelocity();

            // Take-off effects are played only for a fresh jump, not for mid-air or fall entries.
            if (subState == THJumpSubState.STARTJUMP)
            {
                // Play the appropriate story impact showy-bit.
                mHero.GetCurrentSurfaceEffect().PlayJumpingExplosion(mHero);
                mHero.GetCurrentFieldEffect().PlayJumpingExplosion(mHero);
            }

            switch (subState)
            {
                case THJumpSubState.LEDGEJUMP:
                case THJumpSubState.STARTJUMP:
                    // The wall jump height is based on the amount of stamina the player has left.
                    if (sourceState == THJumpSourceState.JUMPING_OFF_WALL)
                    {
                        // Wall jumps spend stamina on height. Height = min(max(stamina - 0.1, 0),
                        // jump height), and that amount is subtracted from stamina. With stamina
                        // 2.0 and jump height 3.0, height is 1.9. With stamina 0.05, height is 0,
                        // which gives zero vertical velocity.
                        float maxHeight = Math.Max(mHero.GetStaminaPoints() - 0.1f, 0.0f);
                        maxHeight = Math.Min(maxHeight, mHero.GetJumpHeight());
                        mHero.SubtractStaminaPoints(maxHeight);
                        // V1^2 = V0^2 + 2a(ds)
                        velocity.Y = -(float)(Math.Sqrt((2.0f * mHero.GetGravity() * maxHeight)));
                    }
                    else
                    {
                        // Ordinary jumps use the hero's fixed initial velocity, and jump height
                        // then depends on how long the button is held (see GetAcceleration).
                        velocity.Y = mHero.GetInitialJumpVelocity();
                    }

                    mHero.SetVelocity(velocity);
                    mHero.GetJumpSound().Play(mHero.GetPosition());
                    mRising = true;
                    // Running at take-off is decided by the moving direction alone. This flag
                    // chooses RunningJump in SetSubState.
                    if (mHero.mMovingDir != THFacingDirs.None)
                    {
                        mRunning = true;
                    }
                    else
                    {
                        mRunning = false;
                    }
                    break;
                // Continuing an existing airborne motion keeps the current X velocity. The cap
                // starts at that magnitude, and vertical velocity is left as it is.
                case THJumpSubState.MIDJUMP:
                case THJumpSubState.TURBOZIP:
                case THJumpSubState.TURBOZIPDAMAGE:
                    mRising = true;
                    mCurrentXSpeed = mHero.GetVelocity().X;
                    mStartingXSpeed = Math.Abs(mCurrentXSpeed);
                    mMaxXSpeed = mStartingXSpeed;
                    if (mHero.mMovingDir != THFacingDirs.None)
                    {
                        mRunning = true;
                    }
                    else
                    {
                        mRunning = false;
                    }
                    break;
                // Entering in any other sub-state, such as FALL or GROUNDPOUND, counts as already
                // falling with the button released. Any upward velocity is cancelled; for example,
                // vel.Y of -2 becomes 0, so the fall starts from vertical rest.
                default:
                    mCurrentXSpeed = mHero.GetVelocity().X;
                    mStartingXSpeed = Math.Abs(mCurrentXSpeed);
                    mMaxXSpeed = mStartingXSpeed;
                    mJumpReleased = true;
                    mRising = false;
                    if (velocity.Y < 0)
                    {
                        velocity.Y = 0;
                        mHero.SetVelocity(velocity);
                    }
                    mRunning = false;
                    break;
            }

            // If we interrupt an attack with a jump, then the original jumping attack
            // animation won't have its case called (see SetSubState()), so we address that here.
            THWeapon weapon = mHero.GetMostRecentlyUsedItem();
            if (mHero.IsInAttackAnim(weapon))
            {
                // The weapon's jumping variant plays without restarting, so the attack keeps its
                // timing in the air.
                mHero.mSprite.PlayAnimation(weapon.GetCharacterJumpingAnimation(), false);
            }

            // Must come after the switch, because SetSubState reads mRunning and mSourceState to
            // pick the animation.
            SetSubState(subState, true);

            return this;
        }

        /// <summary>
        /// Stores the sub-state and picks its animation, usually only when the current attack can
        /// be interrupted. Update calls it with restart false to swap between running and standing
        /// variants without restarting. Every sub-state except LAND also takes the hero off stairs,
        /// so the stairs flag set by Update's raycast survives into DoLand.
        /// </summary>
        internal void SetSubState(
            THJumpSubState subState,
            bool restart)
        {
            mSubState = subState;

            // Assumes the hero's sprite is an aiming sprite; the cast is unconditional.
            THAimingSprite sprite = (THAimingSprite)mHero.mSprite;

            bool canInterrupt = false;
            if (mHero.CanInterruptAttack())
            {
                canInterrupt = true;
            }

            switch (subState)
            {
                case THJumpSubState.LEDGEJUMP:
                    if (canInterrupt)
                    {
                        mHero.InterruptAttack();
                        // When an attack cannot be interrupted, the attack animation keeps playing
                        // and only the stairs flag changes.
                        sprite.PlayAnimation("LedgeJumpVertical", restart);
                    }
                    mHero.SetIsOnStairs(false, Vector2.Zero);
                    break;
                case THJumpSubState.STARTJUMP:
                    // Replacing the animation while reaching would hide the ledge-reach pose that
                    // UpdateLedgeReach set.
                    if (canInterrupt && !mIsReaching)
                    {
                        mHero.InterruptAttack();
                        if (mRunning && sprite.HasAnimation("RunningJump"))
                        {
                            sprite.PlayAnimation("RunningJump", restart);
                        }
                        else
                        {
                            sprite.PlayAnimation("StandingJump", restart);
                        }
                    }
                    mHero.SetIsOnStairs(false, Vector2.Zero);
                    break;
                case THJumpSubState.TURBOZIP:
                    // Turbo zip holds the final pose of the standing jump by jumping straight to
                    // its last key frame. This happens even during an attack.
                    sprite.PlayAnimation("StandingJump", restart);
                    sprite.SetFrameIndex(sprite.GetCurrentAnimation().GetKeyFrameCount() - 1);
                    mHero.SetIsOnStairs(false, Vector2.Zero);
                    break;
                case THJumpSubState.TURBOZIPDAMAGE:
                    // Played without restart, so re-entering this sub-state continues the same
                    // animation.
                    sprite.PlayAnimation("TurboZip", false);
                    mHero.SetIsOnStairs(false, Vector2.Zero);
                    break;
                case THJumpSubState.MIDJUMP:
                    // Same choice as STARTJUMP, but it jumps to the last key frame so the hero
                    // appears already airborne. No attack is interrupted here.
                    if (canInterrupt && !mIsReaching)
                    {
                        if (mRunning && sprite.HasAnimation("RunningJump"))
                        {
                            sprite.PlayAnimation("RunningJump", restart);
                            sprite.SetFrameIndex(sprite.GetCurrentAnimation().GetKeyFrameCount() - 1);
                        }
                        else
                        {
                            sprite.PlayAnimation("StandingJump", restart);
                            sprite.SetFrameIndex(sprite.GetCurrentAnimation().GetKeyFrameCount() - 1);
                        }
                    }
                    mHero.SetIsOnStairs(false, Vector2.Zero);
                    break;
                case THJumpSubState.FALL:
                    // Falling always ends a drone's turbo-zip damage, whether or not the animation
                    // changes.
                    THDrone drone = mHero as THDrone;

                    if (drone != null)
                    {
                        drone.EndTurboZipDamage();
                    }

                    if (canInterrupt && !mIsReaching)
                    {
                        mHero.InterruptAttack();

                        // The order of checks matters: leaving flight wins, then running.
                        // StandingFall is not replayed when it is already current, so its loop is
                        // not reset.
                        if (mSourceState == THJumpSourceState.FLYING)
                        {
                            sprite.PlayAnimation("FromFly", restart);
                        }
                        else if (mRunning && sprite.HasAnimation("RunningFall"))
                        {
                            sprite.PlayAnimation("RunningFall", restart);
                        }
                        else if (sprite.GetCurrentAnimationName() != "StandingFall")
                        {
                            sprite.PlayAnimation("StandingFall", restart);
                        }
                    }
                    mHero.SetIsOnStairs(false, Vector2.Zero);
                    break;
                case THJumpSubState.GROUNDPOUND:
                    {
                        // Clearing mRising makes GetAcceleration use gravity times drag. The
                        // downward speed is set straight to 6 and the cap to 6, so with drag 1 the
                        // pound falls at full speed from the first frame.
                        mRising = false;
                        mJumpReleased = false;
                        mRunning = false;
                        Vector2 velocity = mHero.GetVelocity();
                        mMaxFallSpeed = 6.0f;
                        velocity.Y = 6.0f;
                        mHero.SetVelocity(velocity);
                        mHero.SetIsOnStairs(false, Vector2.Zero);
                        break;
                    }
                case THJumpSubState.LAND:
                    THDrone drone2 = mHero as THDrone;

                    if (drone2 != null)
                    {
                        drone2.EndTurboZipDamage();
                    }

                    // Landing ends any ledge reach, so the next jump starts with normal animation
                    // selection.
                    mIsReaching = false;

                    if (canInterrupt)
                    {
                        mHero.InterruptAttack();
                        if (mRunning)
                        {
                            if (sprite.HasAnimation("RunningLand"))
                            {
                                // Intensity above 1 gives the running landing and otherwise the
                                // walking landing. Ambulate is queued in both cases, so the run
                                // continues after the landing frames.
                                if ((int)sprite.GetAmbulationIntensity() > 1)
                                {
                                    sprite.PlayAnimation("RunningLand", restart);
                                }
                                else
                                {
                                    sprite.PlayAnimation("WalkingLand", restart);
                                }
                                mHero.mSprite.QueueAnimation("Ambulate", 0);
                            }
                            else
                            {
                                sprite.PlayAnimation("Ambulate", restart);
                            }
                        }
                        else
                        {
                            sprite.PlayAnimation("StandingLand", restart);
                        }
                    }
                    break;
            }
        }

        public override void OnExit(
            THCharacterState newState = null)
        {
            // Also stops bubble emission, which Update drives from vertical speed, so leaving
            // mid-zip does not leave the spawner running.
            base.OnExit();
            // This makes sure that we stop spewing bubbles if we do a TurboZip
            // and then hit a water tank.
            THParticleSpawner spawner = mHero.GetBubbleSpawner();
            if (spawner != null)
            {
                spawner.SetEmissionScale(0.0f);
            }
            mGroundPoundWeapon = null;
        }

        /// <summary>
        /// Chooses the state that follows touchdown and returns it, or returns this when the hero
        /// should stay airborne over a door. Checks run in this order: drone control, an attack
        /// that cannot be interrupted, moving, holding down, and finally idle.
        /// </summary>
        public THCharacterState DoLand()
        {
            // Surface and field effects are recomputed at the landing spot so the landing
            // explosion matches the ground actually touched.
            mHero.ComputeFieldAndSurfaceEffects(DalviLin.GetGameplay().GetCurrentRoom(), DalviLin.GetGameplay().GetCurrentTileMapGroup());

            // Play the appropriate story impact showy-bit.
            mHero.GetCurrentSurfaceEffect().PlayLandingExplosion(mHero);
            mHero.GetCurrentFieldEffect().PlayLandingExplosion(mHero);

            if (mHero is THIndra)
            {
                THIndra indra = mHero as THIndra;
                // When drone control is active, the landing is replaced by the drone control
                // animation and no land sub-state is set.
                if (indra.DroneControlActive())
                {
                    return indra.EnterDroneControlAnimation();
                }
            }

            THWeapon weapon = mHero.GetMostRecentlyUsedItem();

            bool attacking = mHero.IsInAttackAnim(weapon);
            bool canInterrupt = mHero.CanInterruptAttack();
            // An attack that cannot be interrupted keeps its animation. The next state is reached
            // through the weapon's crouching or standing variant instead of the normal landing
            // animation.
            if (attacking && !canInterrupt)
            {
                mRunning = false;

                if (mSubState == THJumpSubState.GROUNDPOUND)
                {
                    // Depends on BeginGroundPound having stored the weapon. The idle state is
                    // initialised here and then set without a second Init.
                    mGroundPoundWeapon.DoGroundPound();
                    SetSubState(THJumpSubState.LAND, true);
                    THHeroIdleState idleState = (THHeroIdleState)mHero.GetState(THHeroStates.IDLE);
                    idleState.Init(mHero, false, true);
                    return mHero.SetStateNoInit(idleState);
                }

                // Holding down lands straight into a crouch, but only for heroes that have a
                // crouch state.
                if (mHero.GetInput().ActionDown(THInputActions.Down) &&
                    mHero.HasState(THHeroStates.CROUCH))
                {
                    mHero.mSprite.PlayAnimation(weapon.GetCharacterCrouchingAnimation(), false);
                    mHero.mSprite.QueueAnimation("Crouch", 0);
                    return mHero.SetState(THHeroStates.CROUCH);
                }
                SetSubState(THJumpSubState.LAND, true);
                mHero.mSprite.PlayAnimation(weapon.GetCharacterStandingAnimation(), false);
                mHero.mSprite.QueueAnimation("Idle", 0);
                return mHero.SetState(THHeroStates.IDLE);
            }

            bool skipLandAnimation = false;
            // Moving without lock-position lands into a run. The LAND sub-state is set first so
            // the running landing animation plays before RUN takes over.
            if (mHero.mMovingDir != THFacingDirs.None && !mHero.GetInput().ActionDown(THInputActions.LockPosition))
            {
                if (!mHero.GetInput().ActionDown(THInputActions.Down))
                {
                    mRunning = true;
                    SetSubState(THJumpSubState.LAND, true);
                    return mHero.SetState(THHeroStates.RUN);
                }
                else
                {
                    // If you entered from a door from above and are holding down, you
                    // should not exit the door.
                    THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
                    // Returning this keeps the jump state active and sets no LAND sub-state, so
                    // Update keeps running next frame.
                    if (currentRoom.EnteredDoorFromAbove(mHero))
                    {
                        return this;
                    }
                    // Moving while holding down becomes a crouch-walk when available, and
                    // otherwise falls back to a run.
                    if (mHero.HasState(THHeroStates.CROUCHWALK))
                    {
                        mHero.mSprite.PlayAnimation("CrouchWalk", true);
                        return mHero.SetState(THHeroStates.CROUCHWALK);
                    }
                    else
                    {
                        mRunning = true;
                        SetSubState(THJumpSubState.LAND, true);
                        return mHero.SetState(THHeroStates.RUN);
                    }
                }
            }
            else
            {
                if (mHero.GetInput().ActionDown(THInputActions.Down))
                {
                    THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
                    if (currentRoom.EnteredDoorFromAbove(mHero))
                    {
                        return this;
                    }
                }

                // A stationary landing with down held goes to crouch, unless lock-position is
                // held. The attack is interrupted so the ToCrouch animation can play.
                if ((mHero.GetInput().ActionDown(THInputActions.Down) &&
                    mHero.HasState(THHeroStates.CROUCH)) &&
                    !skipLandAnimation &&
                    !mHero.GetInput().ActionDown(THInputActions.LockPosition))
                {
                    mHero.InterruptAttack();
                    mHero.mSprite.PlayAnimation("ToCrouch", true);
                    mHero.mSprite.QueueAnimation("Crouch", 0);
                    return mHero.SetState(THHeroStates.CROUCH);
                }
            }
            // Every remaining case lands to idle. Init is run on the state that SetState returns.
            mRunning = false;
            SetSubState(THJumpSubState.LAND, true);
            mHero.mSprite.QueueAnimation("Idle", 0);
            THHeroIdleState state = mHero.SetState(THHeroStates.IDLE) as THHeroIdleState;
            return state.Init(mHero, skipLandAnimation, false);
        }

        /// <summary>
        /// Called from Update each frame while ledge grab is possible. It returns whether the hero
        /// should grab now. The ledge found is written into mLedgePos, mLedgeIndex and mLedgeNPC,
        /// and reach starts only while right, left or up is held.
        /// </summary>
        internal bool UpdateLedgeReach(float elapsedFrames)
        {
            bool reaching = mIsReaching;

            if (mHero.GetInput().ActionDown(THInputActions.Right) ||
                mHero.GetInput().ActionDown(THInputActions.Left) ||
                mHero.GetInput().ActionDown(THInputActions.Up))
            {
                THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
                
                Vector2 grabPoint = mHero.GetSprite().GetAttachmentPoint("GrabPoint");
                // The probe is anchored at the hero's X and the grab point's Y.
                Vector2 grabPointPosition = new Vector2(mHero.GetPosition().X, grabPoint.Y);
                RectangleF rect;
                THFacingDirs facing = mHero.GetFacing();
                // The box is 14 wide and 8 tall, centred vertically on the grab point and
                // extending toward the facing side. For a hero at X 100 with grab Y 50, facing
                // right gives (100, 46); facing left gives (86, 46).
                if (facing == THFacingDirs.Right)
                {
                    rect = new RectangleF(
                        grabPointPosition.X,
                        grabPointPosition.Y - 4.0f,
                        14,
                        8);
                }
                else
                {
                    rect = new RectangleF(
                        grabPointPosition.X - 14,
                        grabPointPosition.Y - 4.0f,
                        14,
                        8);
                }
                // Passed to GetNearestLedge as a limit; drones use 1 instead of 3.
                int maxAnchorHeight = 3;
                if (mHero is THDrone)
                {
                    maxAnchorHeight = 1;
                }
                if (currentRoom.GetNearestLedge(grabPointPosition, facing, rect, out mLedgePos, out mLedgeIndex, out mLedgeNPC, maxAnchorHeight, false, 512.0f))
                {
                    // Reach if falling, or if rising but the jump won't carry the hero
                    // above the ledge.
                    if (!mRising)
                    {
                        mIsReaching = true;
                    }
                    else
                    {
                        Vector2 heroPosition = mHero.GetPosition();
                        Vector2 heroVelocity = mHero.GetVelocity();
                        // Predicts the apex as Y + displacement, where displacement = -v²/(2a).
                        // With vel.Y -4 and acceleration 0.5, displacement is -16; from Y 200 the
                        // apex is 184. A ledge at 190 will be cleared, so there is no reach; a
                        // ledge at 180 triggers reach.
                        float acceleration = GetAcceleration();
                        // v2^2 = v1^2 + 2a(d)
                        float displacement = -(heroVelocity.Y * heroVelocity.Y) / (2 * acceleration);
                        if (heroPosition.Y + displacement <= mLedgePos.Y)
                        {
                            mIsReaching = false;
                        }
                        else
                        {
                            mIsReaching = true;
                        }
                    }
                }
                else
                {
                    mIsReaching = false;
                }
            }
            else
            {
                mIsReaching = false;
            }

            // The reach animation is started only on the frame reach begins, not on every frame it
            // continues.
            if (mIsReaching && !reaching && mHero.CanInterruptAttack())
            {
                mHero.InterruptAttack();
                if (mRunning && mHero.mSprite.HasAnimation("RunningJumpLedgeReach"))
                {
                    mHero.mSprite.PlayAnimation("RunningJumpLedgeReach", true);
                }
                else if (!mRunning && mHero.mSprite.HasAnimation("StandingJumpLedgeReach"))
                {
                    mHero.mSprite.PlayAnimation("StandingJumpLedgeReach", true);
                }
            }
            return mIsReaching;
        }

        /// <summary>
        /// Adjusts the jump after an air teleport based on held input. Down switches to FALL and
        /// cancels upward speed. Up restarts rising, and vertical velocity becomes the smaller of
        /// its current value and the initial jump velocity times 0.25.
        /// </summary>
        internal void OnAirTeleport()
        {
            Vector2 velocity = mHero.GetVelocity();

            if (mHero.GetInput().ActionDown(THInputActions.Down))
            {
                mJumpReleased = true;
                // Already falling: only the release flag changes, so the fall animation is not
                // restarted.
                if (mSubState != THJumpSubState.FALL)
                {
                    if (velocity.Y < 0)
                    {
                        velocity.Y = 0;
                        mHero.SetVelocity(velocity);
                    }
                    SetSubState(THJumpSubState.FALL, true);
                }
            }
            else if (mHero.GetInput().ActionDown(THInputActions.Up))
            {
                mRising = true;
                velocity.Y = Math.Min(velocity.Y, mHero.GetInitialJumpVelocity() * JUMP_X_ACCELERATION);
                mHero.SetVelocity(velocity);
            }
        }

        internal void BeginGroundPound(THMeleeWeapon weapon)
        {
            // The weapon is stored before the sub-state changes, because DoLand needs it when the
            // pound hits the ground.
            mGroundPoundWeapon = weapon;
            SetSubState(THJumpSubState.GROUNDPOUND, true);
        }

        /// <summary>
        /// Rising uses gravity divided by vertical drag, or fixed values of 0.3 (ZIPPING) or 0.2
        /// (TURBO_ZIPPING), which take priority over release gravity. Falling uses gravity times
        /// drag. With gravity 0.25 and drag 2, rising gives 0.125 and falling gives 0.5.
        /// </summary>
        protected float GetAcceleration()
        {
            float acceleration = mHero.GetGravity();
            if (mRising)
            {
                if (mSourceState == THJumpSourceState.ZIPPING)
                {
                    acceleration = 0.3f;
                }
                else if (mSourceState == THJumpSourceState.TURBO_ZIPPING)
                {
                    acceleration = 0.2f;
                }
                else if (mJumpReleased)
                {
                    acceleration = mHero.GetJumpReleaseGravity();
                }
                acceleration /= mHero.GetCurrentFieldEffect().GetDrag().Y;
            }
            else
            {
                acceleration *= mHero.GetCurrentFieldEffect().GetDrag().Y;
            }
            return acceleration;
        }

        internal override void OnSubmerged()
        {
            // Only heroes whose save data lacks this flag switch to swimming; the others keep
            // their airborne physics when submerged.
            if (mHero.GetSaveData().GetHasAmashilama() == false)
            {
                mHero.SetState(THHeroStates.SWIM);
            }
        }

        internal override void OnAttackAnimFinished()
        {
            // After an attack ends in the air, the fall pose is restored, except during a ground
            // pound, which DoLand finishes.
            if (mSubState != THJumpSubState.GROUNDPOUND)
            {
                mHero.mSprite.PlayAnimation("StandingFall", true);
            }
        }

        /// <summary>
        /// One frame of airborne physics. Early exits (re-jump, fly, ledge grab) come first. Then
        /// come gravity, horizontal speed, collision, sub-state changes from ceiling, floor and
        /// apex, source-state expiry, NPC carry, wall climb and the terrain raycast. The method
        /// returns the state to use next.
        /// </summary>
        public override THCharacterState Update(float elapsedFrames)
        {
            if (mSubState == THJumpSubState.FALL)
            {
                // Example: with 6 grace frames and 1 elapsed frame per update, a jump press is
                // accepted during the first 6 falling updates.
                if (mFallingGraceFrames > 0.0f)
                {
                    mFallingGraceFrames -= elapsedFrames;
                    if (mHero.GetInput().ActionDepressed(THInputActions.Jump))
                    {
                        // The new jump is initialised and updated in the same frame, so the press
                        // takes effect without losing a frame.
                        THHeroJumpState jumpState = mHero.SetState(THHeroStates.JUMP) as THHeroJumpState;
                        jumpState.Init(mHero, THJumpSubState.STARTJUMP);
                        return jumpState.Update(elapsedFrames);
                    }
                }
                else
                {
                    mFallingGraceFrames = 0.0f;
                }
            }

            // Flying needs the button to be pressed again after release, or while falling. The
            // cast assumes every hero with a FLY state is a drone.
            if ((mJumpReleased || !mRising) &&
                mHero.GetInput().ActionDepressed(THInputActions.Jump) &&
                mHero.HasState(THHeroStates.FLY) && ((THDrone)mHero).CanFly())
            {
                return ((THHeroFlyState)mHero.SetState(THHeroStates.FLY)).Update(elapsedFrames);
            }

            // Reset mGroundNPC to null before we start processing any updates.
            mHero.SetGroundNPC(null);

            bool lockPosition = mHero.GetInput().ActionDown(THInputActions.LockPosition);

            bool canInterrupt = false;
            if (mHero.CanInterruptAttack())
            {
                canInterrupt = true;
            }            

            // UpdateLedgeReach comes last so that, by short-circuiting, its animation side effects
            // happen only when every other condition holds.
            if (canInterrupt &&
                mHero.HasState(THHeroStates.LEDGEGRAB) &&
                DalviLin.mGame.GetCurrentSave().GetLedgeHang() &&
                mSourceState != THJumpSourceState.JUMPING_OFF_LEDGE &&
                UpdateLedgeReach(elapsedFrames))
            {
                mHero.InterruptAttack();
                return (mHero.SetState(THHeroStates.LEDGEGRAB) as THHeroLedgeGrabState).Init(mHero, mLedgePos, mLedgeIndex, mLedgeNPC, THLedgeGrabSubState.REACH);
            }

            // Update character timers.
            THSurfaceEffect fieldEffect = mHero.GetCurrentFieldEffect();
            // Every per-frame rate below is multiplied by this, so motion scales with frame time.
            float elapsedTime = elapsedFrames;
            if (mRising)
            {
                if (!mHero.GetInput().ActionDown(THInputActions.Jump))
                {
                    mJumpReleased = true;
                }
            }

            THCollidable localCollisionBounds = mHero.GetLocalCollisionBounds();
            // Built once from the local bounds before moving. It is reused for bubbles, terrain
            // elevation and NPC carry.
            RectangleF collisionBoundingRect = localCollisionBounds.CreateBoundingRect();
            
            // Update gravity.
            Vector2 vel = mHero.GetVelocity();
            // Ratio of current vertical speed to the initial jump velocity. In a field where the
            // hero can drown, a positive ratio sets the bubble emission scale directly; for
            // example, 0.5 gives half emission.
            float velocityPercent = vel.Y / mHero.GetInitialJumpVelocity();

            THParticleSpawner bubbleSpawner = mHero.GetBubbleSpawner();
            if (bubbleSpawner != null)
            {
                if (fieldEffect.GetCanDrown() && velocityPercent > 0.0f)
                {
                    bubbleSpawner.SetBounds((Rectangle)collisionBoundingRect);
                    bubbleSpawner.SetEmissionScale(velocityPercent);
                }
                else
                {
                    bubbleSpawner.SetEmissionScale(0);
                }
            }


            float acceleration = GetAcceleration();

            acceleration *= elapsedTime;

            // Gravity is integrated and then clamped. With vel.Y 4.9, acceleration 0.25, 1 frame
            // and drag 1, the speed would be 5.15 and is clamped to 5.0.
            vel.Y += acceleration;

            if (vel.Y > mMaxFallSpeed * fieldEffect.GetDrag().Y)
            {
                vel.Y = mMaxFallSpeed * fieldEffect.GetDrag().Y;
            }

            mHero.SetVelocity(vel);

            float newXSpeed;
            // Update position.
            if (!mUseMomentum || (mHero.GetCurrentWorldType() == THWorldLayerType.Outside) && (mSourceState != THJumpSourceState.ZIPPING && mSourceState != THJumpSourceState.TURBO_ZIPPING))
            {
                if (lockPosition)
                {
                    mCurrentXSpeed = 0.0f;
                }
                else if (mHero.mMovingDir == THFacingDirs.Right)
                {
                    mCurrentXSpeed = mHero.GetThrottle() * mHero.GetMaxAmbulationSpeed();
                }
                else if (mHero.mMovingDir == THFacingDirs.Left)
                {
                    mCurrentXSpeed = -mHero.GetThrottle() * mHero.GetMaxAmbulationSpeed();
                }
                else
                {
                    mCurrentXSpeed = 0.0f;
                }
            }
            else
            {
                // Momentum mode: coasting decelerates toward zero, and steering accelerates within
                // the cap.
                float appliedAcceleration = 0.0f;
                if (mHero.mMovingDir == THFacingDirs.None ||
                    lockPosition)
                {
                    // When input is paused, speed is zeroed before deceleration, so the sign
                    // becomes 0 and the speed stays 0.
                    if (mHero.GetInputPaused())
                    {
                        // Zero out speed right away so you don't continue zipping while
                        // input is paused.
                        mCurrentXSpeed = 0;
                    }

                    // Deceleration keeps the sign and floors the magnitude at zero. Speed -1.0
                    // over 2 frames becomes -(1.0 - 0.15) = -0.85.
                    float sign = Math.Sign(mCurrentXSpeed);
                    float newSpeed = Math.Abs(mCurrentXSpeed);
                    newSpeed -= elapsedTime * JUMP_X_DECELERATION;
                    newSpeed = MathHelper.Max(newSpeed, 0.0f);
                    newSpeed *= sign;
                    mCurrentXSpeed = newSpeed;
                }
                else
                {
                    if (mHero.mMovingDir == THFacingDirs.Right)
                    {
                        appliedAcceleration = elapsedTime * JUMP_X_ACCELERATION * mHero.GetThrottle();
                    }
                    else if (mHero.mMovingDir == THFacingDirs.Left)
                    {
                        appliedAcceleration = -elapsedTime * JUMP_X_ACCELERATION * mHero.GetThrottle();
                    }
                    // Cap example: starting speed 2 and ambulation 4 give max(0, 4) = 4, then
                    // min(4, 3.5) = 3.5. A speed of 3.4 plus 0.25 gives 3.65, which is clamped to
                    // 3.5.
                    mMaxXSpeed = Math.Max(mMaxXSpeed, mHero.GetAmbulationSpeed());
                    mMaxXSpeed = Math.Min(mMaxXSpeed, mStartingXSpeed + 1.5f);
                    mCurrentXSpeed += appliedAcceleration;
                    mCurrentXSpeed = MathHelper.Clamp(mCurrentXSpeed, -mMaxXSpeed, mMaxXSpeed);
                }
            }

            newXSpeed = mCurrentXSpeed;

            if (mHero is THTrace)
            {
                THTrace trace = mHero as THTrace;

                if (trace.GetGlitchTeleportLevel() == THGlitchTeleportLevel.Overclock &&
                    !trace.LastTeleportFailed())
                {
                    float overclockRatio = trace.GetOverclockPercent();
                    // Overclock scales only this frame's velocity: ratio 0 leaves it unchanged,
                    // 0.5 gives 1.5x and 1 gives 2x. mCurrentXSpeed keeps the unboosted value.
                    newXSpeed = MathHelper.Lerp(newXSpeed, newXSpeed * 2.0f, overclockRatio);
                }
            }

            vel = new Vector2(newXSpeed, mHero.GetVelocity().Y);

            vel.X *= fieldEffect.GetDrag().X;
            
            Vector2 startPos = mHero.GetPosition();

            // When the move leaves the room, vertical speed is zeroed and collision is skipped for
            // this frame.
            if (DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().ExitRoom(mHero, vel, elapsedFrames))
            {
                vel.Y = 0;
                mHero.SetVelocity(vel);
                return this;
            }

            if (mHero.GetHeroType() == THHeroType.Drone)
            {
                ((THDrone)mHero).ComputeTurboZipDamage(startPos, vel, elapsedFrames);
            }

            // Update local position.
            THCollisionResults collisionResults;
            // The last flag lets the hero pass through platforms while the source is
            // FALLING_THROUGH_PLATFORM.
            THRectanglePhysics.ComputeCharacterVersusRoomCollision(
                mHero,
                DalviLin.GetGameplay().GetCurrentRoom(),
                startPos,
                localCollisionBounds,
                vel,
                elapsedTime,
                false,
                mSourceState == THJumpSourceState.FALLING_THROUGH_PLATFORM,
                out collisionResults);
            mHero.SetPosition(collisionResults.mNewPosition);
            mHero.SetVelocity(collisionResults.mNewVelocity);

            // A ceiling and side hit in the same move is retried as a purely vertical move. It
            // starts from the starting height at the resolved X, with horizontal speed zeroed.
            if ((collisionResults.mCollisionDirs & THCollisionDirs.Top) != 0 &&
                (collisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
            {
                vel.X = 0.0f;
                Vector2 elevatedPosition = mHero.GetPosition();
                elevatedPosition.Y = startPos.Y;
                THRectanglePhysics.ComputeCharacterVersusRoomCollision(
                    mHero,
                    DalviLin.GetGameplay().GetCurrentRoom(),
                    elevatedPosition,
                    localCollisionBounds,
                    vel,
                    elapsedTime,
                    false,
                    mSourceState == THJumpSourceState.FALLING_THROUGH_PLATFORM,
                    out collisionResults);
                mHero.SetPosition(collisionResults.mNewPosition);
                mHero.SetVelocity(collisionResults.mNewVelocity);
            }

            // Hitting a ceiling while moving up ends the rise, except during turbo-zip damage.
            // Running stops only if there was no horizontal speed.
            if ((collisionResults.mCollisionDirs & THCollisionDirs.Top) != 0 &&
                vel.Y <= 0.0f)
            {
                if (newXSpeed == 0)
                {
                    mRunning = false;
                }
                if(mSubState != THJumpSubState.TURBOZIPDAMAGE)
                {
                    SetSubState(THJumpSubState.FALL, true);
                }
            }
            else if ((collisionResults.mCollisionDirs & THCollisionDirs.Bottom) != 0 &&
                mHero.GetVelocity().Y >= 0.0f)
            {
                Vector2 heroPos = mHero.GetPosition();
                int tileIndex;
                // Floor contact lands only if the hero can be raised onto terrain. Otherwise the
                // move is retried from the starting height using the horizontal velocity that
                // collision returned.
                if (THRectanglePhysics.ElevateToTerrain(
                    DalviLin.GetGameplay().GetCurrentRoom(), 
                    ref heroPos, 
                    collisionBoundingRect,
                    false,
                    false,
                    out tileIndex,
                    mHero))
                {
                    mHero.SetPosition(heroPos);
                    return DoLand();
                }
                else
                {
                    vel.X = collisionResults.mNewVelocity.X;
                    Vector2 elevatedPosition = mHero.GetPosition();
                    elevatedPosition.Y = startPos.Y;
                    THRectanglePhysics.ComputeCharacterVersusRoomCollision(
                        mHero,
                        DalviLin.GetGameplay().GetCurrentRoom(),
                        elevatedPosition,
                        localCollisionBounds,
                        vel,
                        elapsedTime,
                        false,
                        mSourceState == THJumpSourceState.FALLING_THROUGH_PLATFORM,
                        out collisionResults);
                    mHero.SetPosition(collisionResults.mNewPosition);
                    mHero.SetVelocity(collisionResults.mNewVelocity);
                }
            }
            // Apex: once the vertical velocity turns positive, it is reset to 0 and the sub-state
            // becomes FALL, so the fall starts from rest.
            if(mRising)
            {
                vel = mHero.GetVelocity();
                if (vel.Y > 0.0f)
                {
                    mRising = false;
                    vel.Y = 0;
                    mHero.SetVelocity(vel);
                    if (mSubState != THJumpSubState.FALL && mSubState != THJumpSubState.TURBOZIPDAMAGE)
                    {
                        SetSubState(THJumpSubState.FALL, true);
                    }
                }
            }
            if (mSourceState == THJumpSourceState.FALLING_THROUGH_PLATFORM)
            {
                // Example: starting at Y 100, falling-through ends once the hero reaches Y 116 or
                // lower.
                if (mHero.GetPosition().Y - mStartY >= 16.0f)
                {
                    mSourceState = THJumpSourceState.DEFAULT;
                }
            }
            else if (mSourceState == THJumpSourceState.JUMPING_OFF_LEDGE)
            {
                if (Math.Abs(mHero.GetPosition().Y - mStartY) >= 8.0f)
                {
                    mSourceState = THJumpSourceState.DEFAULT;
                }
            }

            // Update NPC carrying.
            Vector2 npcCarryOffset = Vector2.Zero;
            // When standing on an NPC, the hero follows its vertical offset. A falling hero lands
            // on it, while other sub-states drop the link so a rising hero is not carried.
            if (THRectanglePhysics.UpdateGroundNPC(
                DalviLin.GetGameplay().GetCurrentRoom(),
                mHero.GetPosition(),
                collisionBoundingRect,
                ref npcCarryOffset,
                mHero))
            {
                Vector2 newPos = mHero.GetPosition();
                newPos.Y += npcCarryOffset.Y;
                mHero.SetPosition(newPos);

                if (mSubState == THJumpSubState.FALL)
                {
                    return DoLand();
                }
                else
                {
                    mHero.SetGroundNPC(null);
                }
            }

            THAimingDirs aimingDir = mHero.GetAimingDir();
            if (aimingDir == THAimingDirs.U || 
                aimingDir == THAimingDirs.D)
            {
                // Aiming straight up or down switches to the standing variant. Restart false keeps
                // the current animation position.
                if (mRunning)
                {
                    mRunning = false;
                    SetSubState(mSubState, false);
                }
            }

            // Check for input to cling to wall, but only if they're already falling.
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            // Wall climb needs the save option, stamina above zero, an attack that can be
            // interrupted, a WALLCLIMB state and a hero that is not rising.
            if (DalviLin.mGame.GetCurrentSave().GetClimbWalls() &&
                (mHero.GetStaminaPoints() > 0 && canInterrupt &&
                mHero.HasState(THHeroStates.WALLCLIMB) &&
                !mRising))
            {
                bool wallReached = false;
                if (mHero.mInput.ActionDown(THInputActions.Up) ||
                    // Check for press up toward wall.
                    (collisionResults.mCollisionDirs.HasFlag(THCollisionDirs.Right) && mHero.mMovingDir == THFacingDirs.Right) ||
                    (collisionResults.mCollisionDirs.HasFlag(THCollisionDirs.Left) && mHero.mMovingDir == THFacingDirs.Left))
                {
                    wallReached = true;
                }

                if (wallReached)
                {
                    RectangleF boundingRect = mHero.GetWorldCollisionBounds().CreateBoundingRect();
                    // Start a little above the hero and check down a little extra.
                    boundingRect.Y -= 3;
                    // The top edge moves up by 3 while the bottom edge stays where it was.
                    boundingRect.Height += 3;

                    if (tileMapGroup.CanClimbWall(mHero.GetFacing(), boundingRect))
                    {
                        THHeroWallClimbState state = mHero.SetState(THHeroStates.WALLCLIMB) as THHeroWallClimbState;
                        mHero.InterruptAttack();
                        return state;
                    }
                }
            }

            // With a non-default source, the frame's movement path is raycast against terrain. The
            // hero snaps to the hit point, takes the segment's direction as stairs and lands,
            // which catches segments the box collision can miss.
            if (mSubState == THJumpSubState.FALL && mSourceState != THJumpSourceState.DEFAULT)
            {
                THRay ray = new THRay(startPos, mHero.GetPosition());
                // A zero-length movement cannot form a ray and is skipped.
                if (!THUtil.IsEqualFloat(ray.mLength, 0.0f))
                {
                    bool ignoreZForRaycast = false, ignoreTerrainAtRayOrigin = false;
                    bool audit = false;
                    uint ignoreFlags = 0;
                    bool terrainOnly = true;
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, tileMapGroup, ignoreZForRaycast, ignoreTerrainAtRayOrigin, audit, ignoreFlags, ref collisionResults, terrainOnly, true))
                    {
                        mHero.SetPosition(collisionResults.mCollisionPos);
                        int tileIndex = collisionResults.mTileIndex;
                        THLineSegment segment = tileMapGroup.GetLineSegment(tileIndex);
                        mHero.SetIsOnStairs(true, segment.GetDirectionVector());
                        return DoLand();
                    }
                }
            }

            if (mSubState == THJumpSubState.STARTJUMP)
            {
                // STARTJUMP lasts one update. It is promoted directly, without SetSubState, so the
                // take-off animation is not replayed.
                mSubState = THJumpSubState.MIDJUMP;
            }

            return this;
        }
    }
}
