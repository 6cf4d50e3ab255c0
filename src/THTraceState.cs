/*
 * Runs per-frame behaviour for the THTrace hero in a state machine where Init prepares a state and
 * Update returns the state to keep: either `this` or the state that SetState switched to. The
 * hatch state plays a spawn animation and then picks a cutscene from save flags. The wall-teleport
 * state slides only the sprite's visual offset until a distance is reached, then tests the
 * destination against the room. The grapple-latch state waits for input and hands off to swing,
 * reel-in, jump, run, crouch or idle. The swing state drives the hero from a 0..1 swing parameter
 * and leaves through ExitSwing into the jump state. Every derived Init calls THTraceState.Init
 * first, because that call fills the shared mTrace field the rest of the code reads.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    /// <summary>
    /// Base for the THTrace-only hero states; derived Init and Update code reads mTrace, so
    /// base.Init must run before it.
    /// </summary>
    class THTraceState : THHeroState
    {
        /// <summary>
        /// The character given to Init, cast to THTrace; it stays null until Init runs.
        /// </summary>
        public THTrace mTrace;
        internal THTraceState(THHeroStates type)
            : base(type)
        {

        }
        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);

            // The cast throws InvalidCastException if the character is not a THTrace, so these
            // states can only be attached to one.
            mTrace = (THTrace)character;


            return this;
        }
    }


    /// <summary>
    /// Spawn state: plays the hatch animation facing right, then picks at most one cutscene and
    /// switches to IDLE.
    /// </summary>
    class THTraceHatchState : THTraceState
    {
        internal THTraceHatchState()
            : base(THHeroStates.HATCH)
        {

        }

        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);

            mTrace.GetSprite().PlayAnimation("Hatch", true);
            mTrace.mFacing = THFacingDirs.Right;
            mTrace.GetSprite().SetFacing(THFacingDirs.Right);
            // A zero-frame sprite update after setting the animation and facing, so they are
            // applied to the sprite without advancing the animation.
            mTrace.GetSprite().Update(0.0f);
            mTrace.SetVelocity(new Vector2(0, 0));

            mTrace.SetIsAlive(true);

            return this;
        }

        /// <summary>
        /// The hero cannot fire any weapon while hatching.
        /// </summary>
        public override bool CanFire(THWeapon weapon)
        {
            return false;
        }

        /// <summary>
        /// Not targetable during the hatch animation.
        /// </summary>
        internal override bool IsTargetable()
        {
            return false;
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            // Facing is forced right on every frame, not only in Init, so nothing else can turn
            // the hero during the hatch.
            mTrace.mFacing = THFacingDirs.Right;
            mTrace.GetSprite().SetFacing(THFacingDirs.Right);
            // The state stays put until the hatch animation reports finished; only then does the
            // cutscene check below run.
            if (mCharacter.GetSprite().IsFinished() == false)
            {
                return this;
            }

            
            // Branches are checked in order and the first match wins, so the first-visit dialogue
            // takes precedence over both death dialogues.
            if(DalviLin.mGame.GetCurrentSave().IsCompleted("DIALOGUE_WhatIsThisPlace") == false)
            {
                THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_WhatIsThisPlace", DalviLin.GetGameplay().GetContent(), null);
                DalviLin.mGame.AddUIState(cutscene);
            }
            else if (DalviLin.mGame.GetCurrentSave().IsCompleted("DIALOGUE_DeformedTraceDefeat") && DalviLin.mGame.GetCurrentSave().IsCompleted("DIALOGUE_TraceKilledByElsenova") == false)
            {
                THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_TraceKilledByElsenova", DalviLin.GetGameplay().GetContent(), null);
                DalviLin.mGame.AddUIState(cutscene);
                // Clearing mFirstDeath means a later hatch never reaches the first-death branch
                // once this dialogue has been queued.
                mTrace.mFirstDeath = false;
            }
            else if (mTrace.mFirstDeath)
            {
                THCutsceneState cutscene = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DIALOGUE_FirstDeathElsenovaShadowed", DalviLin.GetGameplay().GetContent(), null);
                DalviLin.mGame.AddUIState(cutscene);
            }
            else
            {
                // Input is unpaused only when no cutscene was queued; in the cutscene branches the
                // paused flag is left unchanged here.
                mTrace.SetInputPaused(false);
            }

            mTrace.PlayIdleAnim(true);
            // SetState returns the newly active state, which becomes this Update's result.
            return mTrace.SetState(THHeroStates.IDLE);
        }
    }

    /// <summary>
    /// Moves the hero through a wall: the sprite slides sideways, and at a threshold distance the
    /// real position is either committed or rolled back.
    /// </summary>
    class THTraceWallTeleportState : THTraceState
    {
        /// <summary>
        /// Facing captured in Init; it fixes the slide direction even if the hero's facing changes
        /// mid-teleport.
        /// </summary>
        THFacingDirs mFacingDirAtStart;
        /// <summary>
        /// Distance slid so far, applied only to the sprite's visual offset until the threshold is
        /// reached.
        /// </summary>
        Vector2 mOffset;
        /// <summary>
        /// Real position at the start, used both as the slide origin and as the rollback target on
        /// failure.
        /// </summary>
        Vector2 mPositionAtStart;

        internal THTraceWallTeleportState()
            : base(THHeroStates.WALLTELEPORT)
        {
        }
        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);

            mFacingDirAtStart = character.GetFacing();
            mPositionAtStart = character.GetPosition();
            mOffset = Vector2.Zero;
            // Drops any ground NPC the hero was standing on before the slide begins.
            mTrace.SetGroundNPC(null);

            return this;
        }

        /// <summary>
        /// Cancels the teleport feedback (HUD, visual offset, sound) without changing the hero's
        /// state or position.
        /// </summary>
        internal void Interrupt()
        {
            mTrace.SetGlitchTeleportState(THGlitchTeleportState.TELEPORT_FINISHED);

            DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().OnFailure();

            mTrace.mSprite.SetVisualOffset(Vector2.Zero);

            DalviLin.mGame.mAudio.mWallTeleportFailureSound.Play();
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            // The offset grows 2 units per elapsed frame toward the start facing; any other facing
            // leaves it at zero.
            Vector2 facingOffset = new Vector2(0, 0);
            if (mFacingDirAtStart == THFacingDirs.Right)
            {
                facingOffset = new Vector2(2.0f, 0.0f);
            }
            else if (mFacingDirAtStart == THFacingDirs.Left)
            {
                facingOffset = new Vector2(-2.0f, 0.0f);
            }

            mOffset += facingOffset * elapsedFrames;

            
            Vector2 nextPosition = mPositionAtStart + mOffset;
            THCollidable localBounds = mTrace.GetLocalCollisionBounds();
            // Threshold is 16 plus the collision extents' X. For example, extents X of 6 gives 22,
            // which is reached after 11 frames at 2 per frame.
            if (Math.Abs(mOffset.X) >= 16.0f + localBounds.GetExtents().X)
            {
                THCollisionResults results;
                // A collision at the destination counts as failure: the hero is put back at the
                // start and flashes damage for 75 frames.
                if (THRectanglePhysics.ComputeCharacterVersusRoomCollision(mTrace, DalviLin.GetGameplay().GetCurrentRoom(), nextPosition, localBounds, Vector2.Zero, elapsedFrames, true, out results))
                {
                    mTrace.SetPosition(mPositionAtStart);
                    DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().OnFailure();
                    DalviLin.mGame.mAudio.mWallTeleportFailureSound.Play();
                    mTrace.SetDamageFlashFrames(75.0f);
                }
                else
                {
                    mTrace.SetPosition(nextPosition);
                    DalviLin.mGame.mAudio.mWallTeleportSuccessSound.Play();
                }

                // These steps run on both outcomes, so the HUD, visual offset and teleport flag
                // are reset whichever branch was taken.
                DalviLin.GetGameplay().GetHUD().GetWallTeleportUI().StartHide();
                mTrace.GetSprite().SetVisualOffset(Vector2.Zero);
                mTrace.SetGlitchTeleportState(THGlitchTeleportState.TELEPORT_FINISHED);
                mTrace.PlayIdleAnim(true);
                // IDLE is entered and updated in the same frame, so the hero does not lose a frame
                // of control.
                return (mTrace.SetState(THHeroStates.IDLE)).Update(elapsedFrames);
            }
            // Below the threshold, only the drawn sprite moves; collision and the real position
            // stay at the start.
            mTrace.mSprite.SetVisualOffset(mOffset);

            return this;
        }

       
    }

    /// <summary>
    /// Hero hanging from a latched grapple; each frame it turns input into a swing, reel-in, jump,
    /// walk, crouch or release.
    /// </summary>
    class THTraceGrappleLatchState : THTraceState
    {
        private THAimingDirs mAimingDirOverride;
        internal THTraceGrappleLatchState()
            :base(THHeroStates.GRAPPLE_LATCH)
        {
            // This state counts as airborne for the base state logic.
            mGrounded = false;
        }

        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);

            // Measures the angle from the hero's position to the latch point.
            Vector2 differenceVector = mTrace.mGrapple.GetLatchPosition() - mTrace.GetPosition();
            float myAngle = THUtil.GetAngleFromVector(differenceVector);

            float upperAngle = -MathHelper.PiOver2;

            // Within 5 degrees of -π/2 the aim override is U; any other angle uses UH.
            if (MathHelper.ToDegrees(Math.Abs(myAngle - upperAngle)) <= 5.0f)
            {
                mAimingDirOverride = THAimingDirs.U;
            }
            else
            {
                mAimingDirOverride = THAimingDirs.UH;
            }

            return this;
        }

        /// <summary>
        /// Returns the U/UH direction chosen in Init while latched.
        /// </summary>
        public override THAimingDirs GetAimingDirOverride()
        {
            return mAimingDirOverride;
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            Vector2 newPosition = mTrace.GetPosition();
            int terrainIndex;
            // When ElevateToTerrain returns false, the adjusted position is kept and the grapple
            // converts straight away: reel-in if aiming U, otherwise swing.
            if(THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref newPosition, 
                 mTrace.GetLocalCollisionBounds().CreateBoundingRect(), true, true, out terrainIndex, mTrace) == false)
            {
                mTrace.SetPosition(newPosition);
                if (mTrace.GetAimingDir() == THAimingDirs.U)
                {
                    return (mTrace.SetState(THHeroStates.GRAPPLE_REEL_IN) as THTraceGrappleReelInState).Init(mTrace, false);
                }
                else
                {
                    return (mTrace.SetState(THHeroStates.GRAPPLE_SWING) as THTraceGrappleSwingState).Init(mTrace, false);
                }
            }


            // Placeholders for ComputeSwingRadius's out values; only its bool result and its side
            // effect of repositioning the hero are used here.
            Vector2 _00;
            float _01;
            float _02;
            float _03;
            float _04;
            Vector2 _05;
            if (mTrace.GetInput().ActionDepressed(THInputActions.Item3))
            {
                // Item3 pressed: if no valid radius exists, the grapple detaches; otherwise aiming
                // U reels in with retract, and anything else swings.
                if (THTraceGrappleSwingState.ComputeSwingRadius(mTrace, out _00, out _01, out _02, out _03, out _04, out _05) == false)
                {
                    mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                    mTrace.mGrapple.Detach();
                    mTrace.PlayIdleAnim(true);
                    // Goes to GRAPPLE_REEL_IN without calling its Init(trace, bool) overload.
                    return mTrace.SetState(THHeroStates.GRAPPLE_REEL_IN);
                }
                else if (mTrace.GetAimingDir() == THAimingDirs.U)
                    return (mTrace.SetState(THHeroStates.GRAPPLE_REEL_IN) as THTraceGrappleReelInState).Init(mTrace, true);
                else
                    return (mTrace.SetState(THHeroStates.GRAPPLE_SWING) as THTraceGrappleSwingState).Init(mTrace, false);
            }
            else if (mTrace.GetInput().ActionDepressed(THInputActions.Jump))
            {
                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                // Jumping releases the grapple with RevertToBaseState, not Detach, and runs the
                // new jump state's Update this frame.
                mTrace.mGrapple.RevertToBaseState();


                THHeroJumpState newState = mTrace.SetState(THHeroStates.JUMP) as THHeroJumpState;
                newState.Init(mTrace, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT);
                return newState.Update(elapsedFrames);
            }
            else if (mTrace.GetInput().ActionDown(THInputActions.LockPosition) == false && mTrace.mMovingDir != THFacingDirs.None)
            {
                // Moving without Down: the grapple is released when the hero moves away from the
                // latch side, otherwise the hero starts a swing.
                if (mTrace.GetInput().ActionDown(THInputActions.Down) == false)
                {
                    Vector2 latchPos = mTrace.mGrapple.GetLatchPosition();

                    // The || short-circuits, so ComputeSwingRadius, and the hero repositioning it
                    // can cause, only runs when the hero is not moving away from the latch.
                    if ((latchPos.X < mTrace.GetPosition().X && mTrace.mMovingDir == THFacingDirs.Right) ||
                         (latchPos.X > mTrace.GetPosition().X && mTrace.mMovingDir == THFacingDirs.Left) ||
                         THTraceGrappleSwingState.ComputeSwingRadius(mTrace, out _00, out _01, out _02, out _03, out _04, out _05) == false)
                    {
                        mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                        mTrace.mGrapple.RevertToBaseState();
                        mTrace.mSprite.PlayAnimation("Ambulate", true);
                        return (mTrace.SetState(THHeroStates.RUN)).Update(elapsedFrames);
                    }
                    else
                        return (mTrace.SetState(THHeroStates.GRAPPLE_SWING) as THTraceGrappleSwingState).Init(mTrace, false);
                }
                else
                {
                    mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                    mTrace.mGrapple.RevertToBaseState();

                    // If the room reports entry through a door from above, the hero goes idle
                    // instead of crouch-walking.
                    if (DalviLin.GetGameplay().GetCurrentRoom().EnteredDoorFromAbove(mTrace))
                    {
                        return mTrace.SetState(THHeroStates.IDLE).Update(elapsedFrames);
                    }

                    mTrace.mSprite.PlayAnimation("CrouchWalk", true);
                    return (mTrace.SetState(THHeroStates.CROUCHWALK)).Update(elapsedFrames);
                }
            }
            else if (mTrace.GetInput().ActionDown(THInputActions.LockPosition) == false && mTrace.GetInput().ActionDown(THInputActions.Down))
            {
                // Down held while not moving releases the grapple and crouches, with the same
                // door-from-above exception.
                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                mTrace.mGrapple.RevertToBaseState();

                if (DalviLin.GetGameplay().GetCurrentRoom().EnteredDoorFromAbove(mTrace))
                {
                    return mTrace.SetState(THHeroStates.IDLE).Update(elapsedFrames);
                }


                mTrace.mSprite.PlayAnimation("Crouch", true);
                return (mTrace.SetState(THHeroStates.CROUCH)).Update(elapsedFrames);
            }
            else if (mTrace.GetInput().ActionDepressed(THInputActions.Item1))
            {
                // Item1 releases the grapple without playing the detach sound.
                mTrace.mGrapple.RevertToBaseState();
                return mTrace.SetState(THHeroStates.IDLE).Update(elapsedFrames);
            }
            else
            {
                Vector2 distVector = mTrace.mGrapple.GetLatchPosition() - mTrace.GetMuzzlePos();

                // The grapple breaks once the muzzle is more than 84 units from the latch point.
                if ((distVector).Length() > 84.0f)
                {
                    mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                    mTrace.mGrapple.RevertToBaseState();
                    return mTrace.SetState(THHeroStates.IDLE).Update(elapsedFrames);
                }
            }


            // No input matched and the rope is within range, so the hero stays latched.
            return this;
        }
    }
    /// <summary>
    /// Pendulum swing from the latch point. mSwingLerp runs between 0 and 1 across the arc, the
    /// sprite snaps to 7 frames, and collision is tested on a continuously moving feet point.
    /// </summary>
    class THTraceGrappleSwingState : THTraceState
    {
        /// <summary>
        /// Latch point the arc pivots around; copied from the grapple in Init.
        /// </summary>
        Vector2 mLatchPosition;
        /// <summary>
        /// Current rope length from latch to muzzle; it moves toward mReelInRadius at REEL_SPEED.
        /// </summary>
        float mRadius;
        /// <summary>
        /// Target rope length; it is also the length used for the unsnapped feet point in
        /// ComputeSwingCollision.
        /// </summary>
        float mReelInRadius;
        /// <summary>
        /// Upper limit for lengthening with Down, as computed by ComputeSwingRadius.
        /// </summary>
        float mMaxRadius;

        THFacingDirs mSwingDir;

        float mSnappedMaxAngle;
        float mSnappedMinAngle;
        float mUnsnappedMinAngle;
        float mUnsnappedMaxAngle;

        /// <summary>
        /// Swing position from 0 to 1. Facing right moves it toward 0 and facing left moves it
        /// toward 1.
        /// </summary>
        float mSwingLerp;

        float mMuzzleToFeetDistance;
        /// <summary>
        /// Feet point from the last collision-free step; it is the start of the next collision
        /// sweep.
        /// </summary>
        Vector2 mLastFeetpos;
        bool mRetractToMinLength;

        int mLatchTileIndex;
        /// <summary>
        /// Bounds of the latched tile; ComputeVirtualSwingBounds uses them to trim the collision
        /// box so it stays below that tile.
        /// </summary>
        RectangleF mLatchTileBounds;

        /// <summary>
        /// Maximum number of one-frame steps Init tries in order to find a start position that does
        /// not collide.
        /// </summary>
        const int mMaxPreSimulationFrames = 7;
        const float SWING_POW = 1.33f;
        const float SWING_FRAMES = 42.0f;
        /// <summary>
        /// One full sweep from one end to the other takes 42 frames, about 0.0238 of lerp per
        /// frame.
        /// </summary>
        const float PERCENT_PER_FRAME = 1 / SWING_FRAMES;
        const int ANIMATION_FRAMES = 7;
        /// <summary>
        /// The middle of the 7 frames (0 to 6), used to read a representative muzzle-to-feet
        /// distance.
        /// </summary>
        const int MID_SWING_FRAME = 3;
        /// <summary>
        /// Rope length changes by 2 units per frame when reeling; Up and Down adjust it at half
        /// that rate.
        /// </summary>
        const float REEL_SPEED = 2.0f;

        /// <summary>
        /// Subtracted from the snapped end vector in Init to build the narrower unsnapped arc.
        /// </summary>
        const float UNSNAPPED_X_OFFSET = 2.0f;
        const float UNSNAPPED_Y_OFFSET = 8.0f;

        internal THTraceGrappleSwingState()
            : base(THHeroStates.GRAPPLE_SWING)
        {
        }

        public override bool CanFire(THWeapon weapon)
        {
            return false;
        }

        /// <summary>
        /// The plain Init starts a swing without retracting.
        /// </summary>
        public override THCharacterState Init(THCharacter character)
        {
            return Init(character, false);
        }

        /// <summary>
        /// Finds the current, target and maximum rope lengths. Returns false when there is no
        /// usable swing, that is when the target is below 0, or below 12 after terrain elevation.
        /// </summary>
        public static bool ComputeSwingRadius(THTrace trace, out Vector2 latchPosition, out float muzzleToFeetDistance, out float currentRadius, out float targetRadius, out float maxRadius, out Vector2 muzzlePos)
        {
            THSprite sprite = (THSprite)trace.GetSprite();

            latchPosition = trace.mGrapple.GetLatchPosition();
            muzzlePos = trace.GetMuzzlePos();

            // The muzzle is kept at least 0.1 below the latch and 0.1 on the side opposite the
            // facing, so the measured vector never points the wrong way.
            if (muzzlePos.Y < latchPosition.Y)
                muzzlePos.Y = latchPosition.Y + 0.1f;
            if (muzzlePos.X < latchPosition.X && trace.GetFacing() == THFacingDirs.Left)
                muzzlePos.X = latchPosition.X + 0.1f;
            else if (muzzlePos.X > latchPosition.X && trace.GetFacing() == THFacingDirs.Right)
                muzzlePos.X = latchPosition.X - 0.1f;

            Vector2 currentVector = latchPosition - muzzlePos;
            currentRadius = currentVector.Length();
            // Default maximum, replaced by the terrain-limited value when the hero is elevated
            // onto terrain.
            maxRadius = 66.0f;

            THFrameData grappleFrame = sprite.GetAnimation("GrappleSwing").GetKeyFrame(MID_SWING_FRAME);

            // Muzzle-to-feet height is the vertical size of attachment point 0 on the middle swing
            // key frame.
            muzzleToFeetDistance = Math.Abs(grappleFrame.mAttachmentPoints[0].mY);


            int terrainIndex;
            Vector2 newPosition = trace.GetPosition();
            // Side effect: on success the hero's position is moved onto terrain, even when the
            // caller only wants the bool.
            if (THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),
                 ref newPosition, trace.GetLocalCollisionBounds().CreateBoundingRect(), true, true, out terrainIndex, trace) == true)
            {
                trace.SetPosition(newPosition);

                float verticalDist = trace.GetPosition().Y - latchPosition.Y;
                // Example: hero Y 200, latch Y 140 and muzzle-to-feet 20 give 60 - 20 - 1 = 39,
                // which becomes both the target and the maximum.
                targetRadius = verticalDist - muzzleToFeetDistance;

                targetRadius -= 1;
                maxRadius = targetRadius;
                if (targetRadius < 12.0f)
                    return false;

                // The target never exceeds the current length, so the hero is never pushed away
                // from the latch.
                targetRadius = Math.Min(currentRadius, targetRadius);
            }
            else
            {
                targetRadius = currentRadius;
            }

            if (targetRadius < 0)
                return false;

            // Lengths from 0 up to 12 are raised to 12 for both the target and the current value;
            // the target is capped at 66, but maxRadius is not.
            if (targetRadius < 12.0f)
            {
                targetRadius = 12.0f;
                currentRadius = 12.0f;
            }
            else if (targetRadius > 66.0f)
                targetRadius = 66.0f;


            return true;
        }

        /// <summary>
        /// Starts a swing. If retract is true the rope reels to the minimum length of 12.
        /// </summary>
        public THCharacterState Init(THCharacter character, bool retract)
        {
            base.Init(character);
            THSprite mSprite = (THSprite)mTrace.GetSprite();
            mTrace.SetGroundNPC(null);
            mRetractToMinLength = retract;

            Vector2 muzzlePos;
            // With no valid radius the hero drops into the jump state's FALL sub-state at once.
            if (ComputeSwingRadius(mTrace, out mLatchPosition, out mMuzzleToFeetDistance, out mRadius, out mReelInRadius, out mMaxRadius, out muzzlePos) == false)
            {
                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                return ExitSwing(mTrace, THJumpSubState.FALL, 0);
            }

            // The snapped arc has fixed ends at the directions (-2,-1) and (2,-1); only the sprite
            // frame placement uses it.
            Vector2 snappedVec = new Vector2(-2, -1);
            Vector2 snappedVec2 = new Vector2(2, -1);
            snappedVec.Normalize();
            snappedVec2.Normalize();
            mSnappedMinAngle = THUtil.GetAngleFromVector(snappedVec);
            mSnappedMaxAngle = THUtil.GetAngleFromVector(snappedVec2);

            // The unsnapped end is the snapped vector scaled by the target length and then shifted
            // by (2,8). Example: length 39 gives (34.9,-17.4) - (2,8) = (32.9,-25.4), a steeper
            // arc than the snapped one.
            snappedVec2 = snappedVec2 * mReelInRadius;
            snappedVec2.X -= UNSNAPPED_X_OFFSET;
            snappedVec2.Y -= UNSNAPPED_Y_OFFSET;
            snappedVec2.Normalize();

            snappedVec = snappedVec2;
            snappedVec.X = -snappedVec2.X;

            mUnsnappedMinAngle = THUtil.GetAngleFromVector(snappedVec);
            mUnsnappedMaxAngle = THUtil.GetAngleFromVector(snappedVec2);

            THTileMapGroup levelMap = DalviLin.GetGameplay().GetCurrentTileMapGroup();

            // The tile index and bounds must be read before any collision test, because
            // ComputeVirtualSwingBounds needs them.
            mLatchTileIndex = mTrace.mGrapple.GetLatchTile();
            mLatchTileBounds = levelMap.GetBounds(mLatchTileIndex);

            //convert the latch position to the local frame of the swing trace
            Vector2 localSpaceLatchPos = mLatchPosition - muzzlePos;

            mTrace.mSprite.PlayAnimation("GrappleSwing", true);
            // The retract override comes after the unsnapped angles were computed, so the arc
            // shape still uses the measured target length.
            if (mRetractToMinLength)
                mReelInRadius = 12.0f;

            DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30.0f);

            // The sprite is paused because ComputeSwingCollision sets the frame index directly
            // from the swing position.
            mSprite.SetPaused(true);

            Vector2 tmp = localSpaceLatchPos;
            // A zero vector cannot be normalized, so it falls back to straight up (0,-1).
            if (tmp == Vector2.Zero)
                tmp = -Vector2.UnitY;
            else
                tmp.Normalize();

            float localAngle = THUtil.GetAngleFromVector(tmp);

            // The starting angle is clamped into the unsnapped arc, so mSwingLerp starts inside
            // 0..1.
            if (localAngle < mUnsnappedMinAngle)
                localAngle = mUnsnappedMinAngle;
            else if (localAngle > mUnsnappedMaxAngle)
                localAngle = mUnsnappedMaxAngle;

            float totalSwingAngle = mUnsnappedMaxAngle - mUnsnappedMinAngle;

            mSwingLerp = (localAngle - mUnsnappedMinAngle) / totalSwingAngle;
            // Easing with 1/SWING_POW inverts the SWING_POW easing in ComputeSwingCollision, so
            // the first step reproduces the measured angle.
            mSwingLerp = ComputeSwingPower(mSwingLerp, 1.0f / SWING_POW);

            if (mTrace.GetFacing() == THFacingDirs.Left)
                mSwingDir = THFacingDirs.Left;
            else
                mSwingDir = THFacingDirs.Right;

            Vector2 localVec = THUtil.GetVectorFromAngle(localAngle);

            // Start feet point is the latch minus the rope direction times the target length plus
            // muzzle-to-feet.
            float feetDistance = (mReelInRadius + mMuzzleToFeetDistance);
            Vector2 prevPos = mLatchPosition - (localVec * feetDistance);
            Vector2 startPos = prevPos;
            Vector2 endPos = prevPos;

            THCollisionResults collisionResults;

            // The frame, facing and position are saved so they can be restored if no
            // collision-free start is found.
            int frameIndexStart = mSprite.GetKeyFrameIndex();
            THFacingDirs facingDirsStart = mTrace.GetFacing();
            Vector2 positionStart = mTrace.GetPosition();
            float lastFramesElapsed = 1;

            int numIterations = 0;
            bool exitLoop = false;
            // Each colliding attempt advances the swing one frame in its direction and tries
            // again. It stops at a free position, after 7 tries, or when the lerp passes an end.
            do
            {
                if (ComputeSwingCollision(mSwingLerp, lastFramesElapsed, prevPos, out endPos, out collisionResults))
                {
                    prevPos = endPos;
                    lastFramesElapsed = 1.0f;
                    numIterations++;

                    if (mSwingDir == THFacingDirs.Right)
                    {
                        mSwingLerp -= lastFramesElapsed * PERCENT_PER_FRAME;
                        if (mSwingLerp <= 0.0f)
                            break;
                    }
                    else
                    {
                        mSwingLerp += lastFramesElapsed * PERCENT_PER_FRAME;
                        if (mSwingLerp >= 1.0f)
                            break;
                    }
                }
                else
                {
                    THDebug.Print("GRAPPLE:\tDone pre-simulating. startPos: " + startPos + ", endPos: " + endPos + ", iterations: " + numIterations);
                    mLastFeetpos = endPos;
                    exitLoop = true;
                }
            } while (!exitLoop && (numIterations < mMaxPreSimulationFrames));


            // No free start was found, so the sprite and hero are restored and the hero falls
            // through ExitSwing.
            if (exitLoop == false)
            {
                mSprite.SetFrameIndex(frameIndexStart);
                mTrace.mSprite.SetFacing(facingDirsStart);
                mTrace.SetFacing(facingDirsStart);
                mTrace.SetPosition(positionStart);
                mTrace.SetVelocity(Vector2.Zero);
                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                return ExitSwing(mTrace, THJumpSubState.FALL, lastFramesElapsed);
            }
            else
            {
                // The grapple is only switched into swing mode once a collision-free start is
                // confirmed.
                mTrace.mGrapple.EnterSwing();
                return this;
            }
        }

        /// <summary>
        /// Eases a 0..1 value around 0.5. Example: 0.75 with pow 1.33 maps to 0.5, then 1 -
        /// 0.5^1.33 = 0.602, then 0.801. Motion is fastest mid-arc and slows near the ends; exactly
        /// 0.5 maps to 0.5.
        /// </summary>
        private float ComputeSwingPower(float lerp, float pow)
        {
            lerp = (lerp - 0.5f) * 2.0f;
            float sign = (float)Math.Sign(lerp);
            lerp = Math.Abs(lerp);
            lerp = 1.0f - lerp;
            lerp = (float)Math.Pow(lerp, pow);
            lerp = 1.0f - lerp;

            lerp *= sign;
            lerp = (lerp + 1.0f) * 0.5f;

            return lerp;
        }

        /// <summary>
        /// Buckets a 0..1 lerp into frames. Example: 0.801 × 7 = 5.6 gives frame 5, and 1.0 gives
        /// 7, clamped to 6.
        /// </summary>
        private int ComputeFrameIndex(float lerp, int numFrames)
        {
            return Math.Min((int)Math.Floor(lerp * numFrames), numFrames - 1);
        }

        /// <summary>
        /// Cuts the top of the collision box so it ends 1 unit below the latch tile's bottom, using
        /// the smaller of the current and last feet gaps. The box's bottom edge stays where it was.
        /// </summary>
        private THCollidable ComputeVirtualSwingBounds(Vector2 currentFeetPos, Vector2 lastFeetPos, RectangleF latchTileBounds)
        {
            THCollidable baseBounds = mTrace.GetLocalCollisionBounds();
            RectangleF frameBounds = baseBounds.CreateBoundingRect();

            float currentHeightDelta = currentFeetPos.Y - latchTileBounds.Bottom;
            float lastHeightDelta = lastFeetPos.Y - latchTileBounds.Bottom;

            float delta = Math.Min(lastHeightDelta, currentHeightDelta);
            delta -= 1;

            // Example: frame height 30 with gaps 20 and 25 gives delta 19, so the height becomes
            // 19 and Y moves down by 11.
            delta = Math.Min(delta, frameBounds.Height);
            float diff = frameBounds.Height - delta;
            frameBounds.Height = delta;
            frameBounds.Y += diff;

            baseBounds.InitFromRectangle(frameBounds);

            return baseBounds;
        }

        /// <summary>
        /// Shared teardown: unpauses the sprite, reverts the grapple and starts easing out camera
        /// smoothing if it is active. It is static so it works without a swing instance.
        /// </summary>
        public static void Cleanup(THTrace trace)
        {
            trace.mSprite.SetPaused(false);
            trace.mGrapple.RevertToBaseState();


            if (DalviLin.GetGameplay().GetCamera().GetPositionSmoothing() > 0)
                DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);
        }

        /// <summary>
        /// Leaves the swing into the jump state with the given sub-state, then pushes the hero out
        /// of any ceiling and resolves one collision step with the current velocity.
        /// </summary>
        public static THCharacterState ExitSwing(THTrace trace, THJumpSubState subState, float elapsedFrames)
        {
            Cleanup(trace);

            THHeroJumpState newState = trace.SetState(THHeroStates.JUMP) as THHeroJumpState;
            newState.Init(trace, subState, THJumpSourceState.DEFAULT);


            THCollidable baseBounds = trace.GetLocalCollisionBounds();
            RectangleF frameBounds = baseBounds.CreateBoundingRect();
            frameBounds.Offset(trace.GetPosition());
            float outDelta;
            // A positive ceiling delta moves the hero down by that amount and stops them.
            THRectanglePhysics.GetCeilingDelta(ref frameBounds, DalviLin.GetGameplay().GetCurrentTileMapGroup(), out outDelta);
            if (outDelta > 0)
            {
                trace.SetPosition(new Vector2(trace.GetPosition().X, trace.GetPosition().Y + outDelta));
                trace.SetVelocity(Vector2.Zero);
            }


            baseBounds = trace.GetLocalCollisionBounds();

            THCollisionResults result;
            THRectanglePhysics.ComputeCharacterVersusRoomCollision(trace, DalviLin.GetGameplay().GetCurrentRoom(),
                         trace.GetPosition(), baseBounds, trace.GetVelocity(), elapsedFrames, false, out result);

            // The resolved position and velocity are applied only when the collision step hit
            // something.
            if (result.mCollisionDirs != THCollisionDirs.None)
            {
                trace.SetPosition(result.mNewPosition);
                trace.SetVelocity(result.mNewVelocity);
            }

            // The jump state is returned without being updated this frame.
            return newState;
        }

        /// <summary>
        /// Places the hero for a swing position and tests the feet point's move from lastFeetPos.
        /// Returns true on any collision, or when the trimmed bounds are 2 or narrower.
        /// </summary>
        public bool ComputeSwingCollision(float swingLerp, float elapsedFrames, Vector2 lastFeetPos, out Vector2 unsnappedFeetPosition, out THCollisionResults results)
        {
            float lerp = ComputeSwingPower(swingLerp, SWING_POW);
            int frameIndex = ComputeFrameIndex(lerp, ANIMATION_FRAMES);
            THSprite sprite = (THSprite)mTrace.GetSprite();
            float frameLerp = (float)frameIndex;

            frameLerp /= (ANIMATION_FRAMES - 1);

            // The sprite angle is quantized to the chosen frame (index/6), so the body snaps
            // between 7 poses while the feet point moves smoothly.
            Vector2 rotationVector = THUtil.GetVectorFromAngle(MathHelper.Lerp(mSnappedMinAngle, mSnappedMaxAngle, frameLerp));

            // The muzzle point on the snapped arc at the current rope length.
            Vector2 rotationCenter = mLatchPosition - rotationVector * mRadius;

            mTrace.SetFacing(mSwingDir);

            if (mSwingDir == THFacingDirs.Left)
            {
                sprite.SetFacing(THFacingDirs.Left);
            }
            else
            {
                sprite.SetFacing(THFacingDirs.Right);
                // The frame order is mirrored when facing right (frame 6 - i), so the same frames
                // serve both directions.
                frameIndex = (ANIMATION_FRAMES - 1) - frameIndex;
            }

            sprite.SetFrameIndex(frameIndex);

            Vector2 spriteOffset = sprite.GetAttachmentOffset(0);

            // The position is offset so that sprite attachment point 0 sits on the rope end; this
            // is set even when the function returns true.
            Vector2 newPosition = rotationCenter - spriteOffset;
            mTrace.SetPosition(newPosition);

            Vector2 unsnappedVector = THUtil.GetVectorFromAngle(MathHelper.Lerp(mUnsnappedMinAngle, mUnsnappedMaxAngle, lerp));
            float feetDistance = (mReelInRadius + mMuzzleToFeetDistance);
            // The feet point uses the continuous eased lerp and the target length, not the current
            // mRadius.
            unsnappedFeetPosition = mLatchPosition - (unsnappedVector * feetDistance);

            
            Vector2 velocity = Vector2.Zero;
            
            // With zero elapsed frames the sweep is tested with zero velocity, as the bounce
            // re-test in Update does.
            if(elapsedFrames > 0)
                velocity = (unsnappedFeetPosition - lastFeetPos) / elapsedFrames;

            
            // Each velocity axis is clamped to ±4 per frame before collision.
            velocity.X = MathHelper.Clamp(velocity.X, -4.0f, 4.0f);
            velocity.Y = MathHelper.Clamp(velocity.Y, -4.0f, 4.0f);

            THCollidable bounds = ComputeVirtualSwingBounds(unsnappedFeetPosition, lastFeetPos, mLatchTileBounds);

            if (bounds.GetWidth() <= 2.0f)
            {
                THDebug.PrintVerbose("virtualBounds width < 2.0f!  Exiting collision.");
                results = new THCollisionResults();
                return true;
            }

            THRectanglePhysics.ComputeCharacterVersusRoomCollision(mTrace, DalviLin.GetGameplay().GetCurrentRoom(),
                        lastFeetPos, bounds, velocity, elapsedFrames, false, out results);

            if (results.mCollisionDirs != THCollisionDirs.None)
                return true;

            return false;
        }

        /// <summary>
        /// Per frame: update the rope length, advance and reflect the swing, then check collision
        /// or exit.
        /// </summary>
        public override THCharacterState Update(float elapsedFrames)
        {
            if (mRetractToMinLength == false && mTrace.mInput.ActionDepressed(THInputActions.Item3))
            {
                mRetractToMinLength = true;
            }
            // Retract shortens the target by 2 per frame down to 12, then stops retracting.
            if (mRetractToMinLength)
            {
                mReelInRadius -= elapsedFrames * REEL_SPEED;
                if (mReelInRadius < 12.0f)
                {
                    mReelInRadius = 12.0f;
                    mRetractToMinLength = false;
                }
            }

            THSprite mSprite = (THSprite)mTrace.GetSprite();
            // The rope chases the target length first; Up and Down only adjust it once it has
            // caught up, and they keep the target equal to it.
            if (mRadius > mReelInRadius)
            {
                mRadius -= elapsedFrames * REEL_SPEED;
                if (mRadius < mReelInRadius)
                    mRadius = mReelInRadius;
            }
            else if (mTrace.mInput.ActionDown(THInputActions.Down))
            {
                mRadius += elapsedFrames * REEL_SPEED * 0.5f;
                if (mRadius > mMaxRadius)
                    mRadius = mMaxRadius;

                mReelInRadius = mRadius;
            }
            else if (mTrace.mInput.ActionDown(THInputActions.Up))
            {
                mRadius -= elapsedFrames * REEL_SPEED * 0.5f;
                if (mRadius < 12.0f)
                    mRadius = 12.0f;

                mReelInRadius = mRadius;
            }

            bool exit = false;
            float oldSwingLerp = mSwingLerp;
            // At an end, holding the direction of travel exits; otherwise the overshoot is
            // reflected. Example: 0.01 - 0.0238 becomes 0.0138 and the swing turns left.
            if (mSwingDir == THFacingDirs.Right)
            {
                mSwingLerp -= elapsedFrames * PERCENT_PER_FRAME;
                if (mSwingLerp <= 0.0f)
                {
                    if (mTrace.mInput.ActionDown(THInputActions.Right))
                    {
                        exit = true;
                        mSwingLerp = 0.0f;
                    }
                    else
                    {
                        mSwingLerp = -mSwingLerp;
                        mSwingDir = THFacingDirs.Left;
                    }
                }
            }
            else
            {
                mSwingLerp += elapsedFrames * PERCENT_PER_FRAME;
                if (mSwingLerp >= 1.0f)
                {
                    if (mTrace.mInput.ActionDown(THInputActions.Left))
                    {
                        exit = true;
                        mSwingLerp = 1.0f;
                    }
                    else
                    {
                        // Reflects the overshoot past 1. Example: 1.0138 becomes 1 - 0.0138 =
                        // 0.986 and the swing turns right.
                        mSwingLerp = 1.0f - (mSwingLerp % 1.0f);
                        mSwingDir = THFacingDirs.Right;
                    }
                }
            }

            // Jump also exits the swing, whatever the swing position.
            if (exit == false && mTrace.mInput.ActionDepressed(THInputActions.Jump))
            {
                exit = true;
            }


            THCollisionResults results;
            Vector2 newLastFeetPos;
            if (ComputeSwingCollision(mSwingLerp, elapsedFrames, mLastFeetpos, out newLastFeetPos, out results))
            {
                // The first collision's resolved position is kept; the bounce re-test below
                // overwrites results but not this.
                Vector2 prevPos = results.mNewPosition;
                if (results.mCollisionDirs != THCollisionDirs.None)
                {
                    if (mSwingDir == THFacingDirs.Right)
                    {
                        // Hitting something on the far half of the arc reverses the swing to the
                        // previous lerp. If a zero-velocity re-test is clear, the swing continues
                        // with the jump sound as a bounce.
                        if (mSwingLerp < 0.5f)
                        {
                            mSwingDir = THFacingDirs.Left;
                            mSwingLerp = oldSwingLerp;
                            if (ComputeSwingCollision(mSwingLerp, 0.0f, mLastFeetpos, out newLastFeetPos, out results) == false)
                            {
                                mTrace.GetJumpSound().Play(mTrace.GetPosition());
                                return this;
                            }
                        }
                    }
                    else if (mSwingDir == THFacingDirs.Left)
                    {
                        if (mSwingLerp > 0.5f)
                        {
                            mSwingDir = THFacingDirs.Right;
                            mSwingLerp = oldSwingLerp;
                            if (ComputeSwingCollision(mSwingLerp, 0.0f, mLastFeetpos, out newLastFeetPos, out results) == false)
                            {
                                mTrace.GetJumpSound().Play(mTrace.GetPosition());
                                return this;
                            }
                        }
                    }

                    // Otherwise the hero is left at the first collision's resolved position and
                    // drops out of the swing.
                    mTrace.SetPosition(prevPos);
                }

                mTrace.SetVelocity(Vector2.Zero);

                mTrace.mGrapple.GetDetachSound().Play(mTrace.mGrapple.GetLatchPosition());
                return ExitSwing(mTrace, THJumpSubState.FALL, elapsedFrames);
            }
            else
            {
                // Exiting without a collision launches from the unsnapped feet point with the
                // swept velocity, facing the swing direction.
                if (exit)
                {
                    mTrace.mMovingDir = mSwingDir;
                    mTrace.SetVelocity(results.mNewVelocity);
                    mTrace.SetPosition(newLastFeetPos);

                    THJumpSubState subState;

                    if (results.mNewVelocity.Y <= 0)
                    {
                        // A non-positive Y velocity is replaced by |2·lerp - 1| × jump velocity ×
                        // 0.7. Example: lerp 0 gives 0.7 of a jump, lerp 0.5 gives nothing.
                        float v = (float)Math.Abs(mSwingLerp * 2.0f - 1.0f);
                        mTrace.SetVelocity(new Vector2(mTrace.GetVelocity().X, v * mTrace.GetInitialJumpVelocity() * 0.7f));
                        subState = THJumpSubState.MIDJUMP;
                    }
                    else
                        subState = THJumpSubState.FALL;

                    return ExitSwing(mTrace, subState, elapsedFrames);
                }

                // The clear feet point becomes the start of the next frame's sweep.
                mLastFeetpos = newLastFeetPos;
                return this;
            }
        }
    }
}
