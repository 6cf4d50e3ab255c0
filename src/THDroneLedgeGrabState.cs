/*
 * Runs the drone's ledge hang and its climb over the ledge, replacing the hero version's behaviour
 * with the drone's own animations. Init attaches the drone to a ledge given by a tile index and/or
 * a ledge NPC, then snaps and stops it. Each Update runs one of three sub-states: HANG waits for a
 * jump or a climb request, MANTLE plays the climb and then hands off to run, idle or jump, and
 * FROMCLIMB/FROMCROUCH fall back to HANG. Every sub-state first drops the drone into a falling
 * jump if its ledge has gone. OnExit undoes the facing lock and ground NPC that Init set.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace WelveRex
{
	internal class THDroneLedgeGrabState : THHeroLedgeGrabState
    {
        /// <summary>
        /// The character passed to Init, cast to a drone; Init requires a THDrone, because every
        /// later call goes through this field.
        /// </summary>
        private THDrone mDrone;
        // Use Init() instead.
        internal THDroneLedgeGrabState() : base()
        {
            // These defaults hold until Init overwrites the sub-state, and a hanging drone never
            // counts as grounded.
            mSubState = THLedgeGrabSubState.HANG;
            mGrounded = false;
        }

        public override bool CanFire(THWeapon weapon) {
            // The drone may fire any weapon while hanging or climbing.
            return true;
        }

        public override THCharacterState Init(THCharacter character, Vector2 ledgePos, int ledgeIndex, THNPC ledgeNPC, THLedgeGrabSubState subState = THLedgeGrabSubState.HANG) {
            base.Init(character);
            mDrone = character as THDrone;

            mDrone.mSprite.PlayAnimation("WallCling", true);
            mDrone.LockFacing(true);

            mLedgePos = ledgePos;
            mLedgeIndex = ledgeIndex;
            mLedgeNPC = ledgeNPC;
            mDoMantle = false;
            mJumpPressedWhileMantling = false;

            bool stoppedUponDamaging = false;
            // An index of -1 means the grab has no tile, only an NPC. Otherwise a ledge tile that
            // takes damage like an NPC is told it was stood upon, and its result decides whether
            // the landing effect below is skipped.
            if(mLedgeIndex != -1) {
                THTileMapGroup m = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                if(m.GetHandlesDamageAsNPC(mLedgeIndex)) {
                    Point c = m.GetTileCoords(mLedgeIndex);
                    THTileNPC npc = DalviLin.GetGameplay().GetCurrentRoom().GetTileNPC(c.X, c.Y);
                    if(npc != null) {
                        stoppedUponDamaging = npc.OnStoodUpon();
                    }
                }
            }

            if(mLedgeNPC != null) {
                // Treating the ledge NPC as ground lets the drone follow it; OnExit clears this.
                mDrone.SetGroundNPC(mLedgeNPC);               
            }

            mDrone.ComputeFieldAndSurfaceEffects(DalviLin.GetGameplay().GetCurrentRoom(), DalviLin.GetGameplay().GetCurrentTileMapGroup());
            if(!stoppedUponDamaging) {
                mDrone.GetCurrentSurfaceEffect().PlayLanding(mDrone.GetPosition());
            }

            // Entering from a climb or crouch is folded into a plain hang, so Update starts in
            // HANG for those cases.
            switch(subState) {
            case THLedgeGrabSubState.FROMCLIMB:
            case THLedgeGrabSubState.FROMCROUCH:
                mSubState = THLedgeGrabSubState.HANG;
                break;
            default:
                mSubState = subState;
                break;
            }

            // Snaps the drone to the ledge and zeroes its velocity so no leftover motion pulls it
            // off the grab point.
            SnapToGrabPoint(5.0f);
            mDrone.SetVelocity(new Vector2(0,0));
            
            return this;
        }

        public override void OnExit(THCharacterState newState = null) {
            // Releases what Init took: the facing lock and the ground NPC link.
            base.OnExit(null);
            mDrone.LockFacing(false);
            mDrone.SetGroundNPC(null);       
        }

        public override THCharacterState Update(float elapsedFrames) {
            // Climb intent is latched here before the sub-state switch, so HANG can act on it in
            // the same frame. Pressing Up, or the direction the drone faces, sets the latch, while
            // pressing away from the wall does not. Holding LockPosition blocks the latch.
            if(!mDrone.GetInput().ActionDown(THInputActions.LockPosition)) {
                if(mDrone.GetInput().ActionDepressed(THInputActions.Up)                                                 || 
                    mDrone.GetInput().ActionDepressed(THInputActions.Right) && mDrone.mFacing == THFacingDirs.Right     ||
                    mDrone.GetInput().ActionDepressed(THInputActions.Left)  && mDrone.mFacing == THFacingDirs.Left ) {
                    mDoMantle = true;
                }
            }

            if(mLedgeNPC != null) {
                UpdateLedgeNPC();
            }

            switch(mSubState) {
            case THLedgeGrabSubState.FROMCLIMB:
            case THLedgeGrabSubState.FROMCROUCH:
                // The ledge is gone if its NPC is dying or its tile has become passable, and then
                // the drone falls.
                if( (mLedgeNPC != null && mLedgeNPC.IsDyingOrDead()) || 
                    (mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex))) {
                    THHeroJumpState jumpState = (THHeroJumpState)mDrone.SetState(THHeroStates.JUMP);
                    return jumpState.Init(mDrone, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
                }
                if(mDrone.mSprite.IsFinished() == true) {
                    // Angel doesn't have a "ledge climb finishing" anim
                    mDrone.mSprite.PlayAnimation("WallCling", true);
                    mSubState = THLedgeGrabSubState.HANG;
                }
                break;
            case THLedgeGrabSubState.HANG:
                if( (mLedgeNPC != null && mLedgeNPC.IsDyingOrDead()) || 
                    (mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex))) {
                    THHeroJumpState jumpState = (THHeroJumpState)mDrone.SetState(THHeroStates.JUMP);
                    return jumpState.Init(mDrone, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
                }
                if(!mDrone.GetInput().ActionDown(THInputActions.LockPosition)) {
                    // Jump with Down held drops the drone off the ledge; jump alone starts a
                    // normal jump. Both are tagged as leaving a ledge.
                    if(mDrone.GetInput().ActionDepressed(THInputActions.Jump)) {
                        THFacingDirs facing = mDrone.GetFacing();                        
                        mDrone.mSprite.SetTimeStretch(1.0f);
                        if(mDrone.GetInput().ActionDown(THInputActions.Down)) {
                            THHeroJumpState jumpState = (THHeroJumpState)mDrone.SetState(THHeroStates.JUMP);
                            return jumpState.Init(mDrone, THJumpSubState.FALL, THJumpSourceState.JUMPING_OFF_LEDGE);
                        } else {
                            THHeroJumpState jumpState = (THHeroJumpState)mDrone.SetState(THHeroStates.JUMP);
                            return jumpState.Init(mDrone, THJumpSubState.STARTJUMP, THJumpSourceState.JUMPING_OFF_LEDGE);
                        }
                    }

                    // Do we have a place to mantle to?
                    THTileMapGroup tileMap = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                    if(mDoMantle == true) {
                        // So we attempt to mantle when standing on a platform with something closer (right foot at least)
                        // the left foot fails the check at around 22:24.
                        //
                        // Hack fix because this is an insane number of hours of debugging
                        var tileBoundsModPush = new Point((int)mLedgePos.X, (int)mLedgePos.Y);
                        // Ledge pixels are divided by 16 to get tile coordinates. For example, a
                        // ledge at (40, 100) gives tile (2, 6); facing left moves it to (1, 6),
                        // and tiles (1, 5) and (1, 4) above it must be passable or platforms.
                        tileBoundsModPush.X /= 16;
                        tileBoundsModPush.Y /= 16;
                        if(mDrone.GetFacing() == THFacingDirs.Left)
                        {
                            tileBoundsModPush.X -= 1; // because it breaks at exactly 16 pixels from the edge
                        }
                        // A ledge NPC always allows the climb. A tile ledge needs two clear tiles
                        // above it.
                        if(mLedgeNPC != null || (tileMap.GetTilePassableOrPlatform(tileBoundsModPush.X, tileBoundsModPush.Y - 1) &&
                            tileMap.GetTilePassableOrPlatform(tileBoundsModPush.X, tileBoundsModPush.Y - 2))) {
                            
                            mDoMantle = true;
                            mDrone.mSprite.SetTimeStretch(1.0f);
                            mDrone.mSprite.PlayAnimation("LedgeHangToMantle", true);
                            SnapToGrabPoint(7.0f);
                            mSubState = THLedgeGrabSubState.MANTLE;
                        } else {
                            // A blocked climb clears the latch, so the player must press again.
                            mDoMantle = false;
                        }
                    }
                }
                break;
            case THLedgeGrabSubState.MANTLE:
                if( (mLedgeNPC != null && mLedgeNPC.IsDyingOrDead()) || 
                    (mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex)) ) {
                    THHeroJumpState jumpState = (THHeroJumpState)mDrone.SetState(THHeroStates.JUMP);
                    return jumpState.Init(mDrone, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
                } 
                if(!mDrone.GetInput().ActionDown(THInputActions.LockPosition)) {
                    if(mDrone.GetInput().ActionDepressed(THInputActions.Jump)) {
                        // A jump press during the climb is latched and only acts once the
                        // animation reaches key frame 2.
                        mJumpPressedWhileMantling = true;
                    }
                }

                if(mDrone.mSprite.GetKeyFrameIndex() >= 2 && mJumpPressedWhileMantling) {
                    THHeroJumpState jumpState = (THHeroJumpState)mDrone.SetState(THHeroStates.JUMP);
                    jumpState.Init(mDrone, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT);
                    // The jump state is started and updated in this same frame, so the jump has no
                    // one-frame delay.
                    return jumpState.Update(elapsedFrames);
                }
                                    
                if(mDrone.mSprite.IsFinished() == true) {
                    // When the climb ends, the drone runs if movement input is held and otherwise
                    // goes idle; run is also updated in this frame.
                    if(mDrone.mMovingDir != THFacingDirs.None) {                     
                        mDrone.mSprite.PlayAnimation("Ambulate", true);
                        return mDrone.SetState(THHeroStates.RUN).Update(elapsedFrames);
                    } else {
                        mDrone.PlayIdleAnim(true);                        
                        return mDrone.SetState(THHeroStates.IDLE);
                    }
                }
                break;
            }           
            return this;
        }
    }
}
