/*
 * Drives the hero while crouched. Each Update first keeps the hero grounded, applying a horizontal
 * push or dropping into a falling jump when ElevateToTerrain finds no floor. Then, when
 * CanChangeState allows, it reads input to pick the next state: releasing Down stands up to IDLE
 * if there is headroom, Jump leads to a platform fall-through, a ledge hang or a normal jump, and
 * sideways input leads to CROUCHWALK. Transitions call SetState on the hero and return the new
 * state's Init or Update result, so the caller receives the state that is active after this frame.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THHeroCrouchState : THHeroState
    {
        internal THHeroCrouchState() : base(THHeroStates.CROUCH) { }

        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);
            // Crouching starts at rest, so any carried velocity is cleared before animations are
            // chosen.
            mHero.SetVelocity(new Vector2(0, 0));

            THWeapon weapon = mHero.GetMostRecentlyUsedItem();
            // An attack in progress with the last used weapon switches to that weapon's crouching
            // variant of the attack animation.
            if (mHero.IsInAttackAnim(weapon))
            {
                mHero.mSprite.PlayAnimation(weapon.GetCharacterCrouchingAnimation(), false);
            }

            mHero.RefillStamina();

            return this;
        }

        /// <summary>
        /// Holding LockPosition lifts the aiming restriction (NONE); otherwise aiming is forced to
        /// H while crouched.
        /// </summary>
        public override THAimingDirs GetAimingDirOverride()
        {
            if (mHero.GetInput().ActionDown(THInputActions.LockPosition))
            {
                return THAimingDirs.NONE;
            }

            return THAimingDirs.H;
        }

        /// <summary>
        /// Once an attack animation ends, the sprite goes back to the plain Crouch animation.
        /// </summary>
        internal override void OnAttackAnimFinished()
        {
            mHero.mSprite.PlayAnimation("Crouch", true);
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            // Both flags are read once at the start, so an InterruptAttack later in this frame
            // doesn't change which branches run.
            bool canInterruptAttack = mHero.CanInterruptAttack();
            bool canChangeState = mHero.CanChangeState();

            if (!canInterruptAttack)
            {
                mHero.UpdateOnStairsState(elapsedFrames);
            }

            if (!mHero.IsOnStairs())
            {
                // A purely horizontal push (Y zero, X non-zero) is resolved as one frame of
                // collision movement; e.g. a push of (2, 0) moves the hero up to 2 units sideways,
                // stopped by room geometry.
                if (THUtil.IsEqualFloat(mHero.mPushVector.Y, 0) && !THUtil.IsEqualFloat(mHero.mPushVector.X, 0))
                {
                    Vector2 pushVector = new Vector2(mHero.mPushVector.X, 0);
                    THCollisionResults collisionResults;

                    THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(), mHero.GetPosition(), mHero.GetLocalCollisionBounds(), pushVector, 1, true, out collisionResults);
                    mHero.SetPosition(collisionResults.mNewPosition);
                }

                int elevateResult;
                Vector2 position = mHero.GetPosition();

                // When ElevateToTerrain returns false, no floor was found under the collision box,
                // so the hero takes the adjusted position and falls through the JUMP state's FALL
                // substate.
                if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref position, mHero.GetLocalCollisionBounds().CreateBoundingRect(), true, true, out elevateResult, mHero))
                {
                    mHero.SetPosition(position);
                    return ((THHeroJumpState)mHero.SetState(THHeroStates.JUMP)).Init(mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
                }
            }

            // While CanChangeState is false, input is ignored and the hero stays crouched; the
            // grounding above has already run for this frame.
            if (!canChangeState)
            {
                return this;
            }

            // Holding LockPosition keeps the hero crouched and skips every input branch below.
            if (!mHero.GetInput().ActionDown(THInputActions.LockPosition))
            {
                if (mHero.GetInput().ActionUp(THInputActions.Down))
                {
                    bool topFree;
                    if (!mHero.IsOnStairs())
                    {
                        // ok, but is the top free?
                        Vector2 position = mHero.GetPosition();
                        // Headroom test: the standing (Idle) collision box is checked at the
                        // current position with zero motion. Any Top contact means standing would
                        // overlap the ceiling, so the hero stays crouched.
                        THCollidable localCollisionBounds = mHero.GetSprite().GetAnimation("Idle").GetLocalCollisionBounds();
                        THCollisionResults collisionResults;
                        THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(), position, localCollisionBounds, new Vector2(0), 0, true, out collisionResults);

                        topFree = (collisionResults.mCollisionDirs & THCollisionDirs.Top) == 0;
                    }
                    else
                    {
                        // On stairs the headroom test is skipped and standing up is allowed.
                        topFree = true;
                    }

                    if (topFree)
                    {
                        if (canInterruptAttack)
                        {
                            mHero.InterruptAttack();
                            mHero.mSprite.PlayAnimation("FromCrouch", true);
                        }

                        if (mHero.GetInput().ActionDown(THInputActions.LockPosition) && mHero.GetSprite().HasAnimation("LockPositionStanding"))
                        {
                            mHero.GetSprite().QueueAnimation("LockPositionStanding", 0);
                        }
                        else
                        {
                            mHero.mSprite.QueueAnimation("Idle", 0);
                        }

                        // The IDLE state is updated in the same frame, so standing up doesn't lose
                        // a frame of input.
                        return mHero.SetState(THHeroStates.IDLE).Update(elapsedFrames);
                    }
                }

                if (canInterruptAttack)
                {
                    THRoom rm = DalviLin.GetGameplay().GetCurrentRoom();
                    // Entering a door from above uses up this frame: the attack is interrupted and
                    // the hero stays crouched, without jumping or walking.
                    if (rm.EnteredDoorFromAbove(mHero))
                    {
                        mHero.InterruptAttack();
                        return this;
                    }
                }

                if (mHero.GetInput().ActionDepressed(THInputActions.Jump))
                {
                    if (mHero.GetInput().ActionDown(THInputActions.Down))
                    {
                        THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                        THRoom rm = DalviLin.GetGameplay().GetCurrentRoom();

                        // Falling through a platform is only tried when the hero isn't standing on
                        // an NPC and the tile map allows it for the hero's world bounding box.
                        if (mHero.GetGroundNPC() == null)
                        {
                            if (tileMapGroup.CanFallThroughPlatform(mHero.GetWorldCollisionBounds().CreateBoundingRect()))
                            {
                                return ((THHeroJumpState)mHero.SetState(THHeroStates.JUMP)).Init(mHero, THJumpSubState.FALL, THJumpSourceState.FALLING_THROUGH_PLATFORM);
                            }
                        }

                        if (canInterruptAttack)
                        {
                            Vector2 heroPos = mHero.GetPosition();
                            RectangleF grabBounds;
                            THFacingDirs facingDir = mHero.GetFacing();

                            // The search point is 16 units out on the facing side, and the grab
                            // band is 24 wide and 2 tall around the hero's Y. E.g. facing left
                            // from (100, 50) searches from X=84 with a band covering X 84 to 108
                            // and Y 49 to 51. The reversed facing is what both the ledge search
                            // and the hang state receive.
                            if (facingDir == THFacingDirs.Left)
                            {
                                facingDir = THFacingDirs.Right;
                                heroPos.X -= 16;
                                grabBounds = new RectangleF(heroPos.X, heroPos.Y - 1, 24, 2);
                            }
                            else
                            {
                                facingDir = THFacingDirs.Left;
                                heroPos.X += 16;
                                grabBounds = new RectangleF(heroPos.X - 24, heroPos.Y - 1, 24, 2);
                            }

                            // Ledge hanging needs the current save's ledge-hang flag; without it,
                            // Jump+Down goes on to the normal jump below.
                            if (DalviLin.mGame.GetCurrentSave().GetLedgeHang())
                            {
                                THNPC groundNPC;
                                Vector2 intersectPoint;
                                int ledgeIndex;

                                if (rm.GetNearestLedge(heroPos, facingDir, grabBounds, out intersectPoint, out ledgeIndex, out groundNPC, 3, false, 512))
                                {
                                    mHero.InterruptAttack();

                                    // The sprite is unpaused and the mantle-to-hang animation is
                                    // started before Init, with the new facing applied to both the
                                    // hero and its sprite.
                                    THHeroLedgeGrabState ledgeGrabState = (THHeroLedgeGrabState)mHero.SetState(THHeroStates.LEDGEGRAB);
                                    mHero.mSprite.SetPaused(false);

                                    mHero.mSprite.PlayAnimation("LedgeMantleToHang", true);
                                    mHero.SetFacing(facingDir);
                                    mHero.GetSprite().SetFacing(facingDir);
                                    return ledgeGrabState.Init(mHero, intersectPoint, ledgeIndex, groundNPC, THLedgeGrabSubState.FROMCROUCH);
                                }
                            }
                        }
                    }

                    // Fallback for Jump, including Jump+Down when neither fall-through nor ledge
                    // hang applied: start a jump and update it at once.
                    THHeroJumpState jumpState = (THHeroJumpState)mHero.SetState(THHeroStates.JUMP);

                    jumpState.Init(mHero, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT);
                    return jumpState.Update(elapsedFrames);
                }
                else if (canInterruptAttack && mHero.mMovingDir != THFacingDirs.None && mHero.HasState(THHeroStates.CROUCHWALK))
                {
                    mHero.InterruptAttack();
                    mHero.mSprite.PlayAnimation("CrouchWalk", true);
                    return mHero.SetState(THHeroStates.CROUCHWALK).Update(elapsedFrames);
                }
            }


            return this;
        }
    }
}
