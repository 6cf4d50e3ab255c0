/*
 * Keeps the hero standing still and chooses what comes next. Init stores the drill-jump and
 * ground-pound flags and picks a starting animation. While the ground-pound flag is set, attacks
 * can't be interrupted and state changes are blocked until OnAttackAnimFinished clears it. Each
 * Update keeps the hero grounded or starts a fall, then maps input to JUMP, RUN, CROUCHWALK or
 * CROUCH, and otherwise toggles the LockPosition standing animation.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THHeroIdleState : THHeroState
    {
        /// <summary>
        /// Set when idle is entered from a drill jump; while it is set, holding Down doesn't
        /// crouch. Cleared on the first grounded update of a THIndra.
        /// </summary>
        bool mDrillJump;
        /// <summary>
        /// Set when idle is entered from a ground pound; it blocks interrupting attacks and
        /// changing state until the attack animation finishes.
        /// </summary>
        bool mGroundPound;

        internal THHeroIdleState() : base(THHeroStates.IDLE) { }

        public override THCharacterState Init(THCharacter character)
        {
            // The base-class entry point enters idle with both flags off.
            return Init(character, false, false);
        }

        public THCharacterState Init(THCharacter character, bool drillJump = false, bool groundPound = false)
        {
            base.Init(character);
            mHero.SetVelocity(new Vector2(0, 0));

            mDrillJump = drillJump;
            mGroundPound = groundPound;

            THWeapon weapon = mHero.GetMostRecentlyUsedItem();

            // After a ground pound the current animation is left alone. Otherwise an ongoing
            // attack switches to the weapon's standing variant, or a held LockPosition shows the
            // lock-position pose when the sprite has it.
            if (!groundPound)
            {
                if (mHero.IsInAttackAnim(weapon))
                {
                    mHero.mSprite.PlayAnimation(weapon.GetCharacterStandingAnimation(), false);
                }
                else if (mHero.GetInput().ActionDown(THInputActions.LockPosition) && mHero.GetSprite().HasAnimation("LockPositionStanding"))
                {
                    mHero.GetSprite().PlayAnimation("LockPositionStanding", false);
                }
            }

            mHero.RefillStamina();

            return this;
        }

        internal override void OnAttackAnimFinished()
        {
            mHero.PlayIdleAnim(true);
            mGroundPound = false;
        }

        public override void OnExit(THCharacterState newState = null)
        {
            base.OnExit(newState);
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            // Stair status before UpdateOnStairsState; it is compared later to detect stepping
            // onto stairs this frame.
            bool isOnStairs = mHero.IsOnStairs();
            bool canInterruptAttack = mHero.CanInterruptAttack() && !mGroundPound;
            bool canChangeState = mHero.CanChangeState() && !mGroundPound;

            if (canInterruptAttack)
            {
                mHero.UpdateOnStairsState(elapsedFrames);
            }

            if (!mHero.IsOnStairs())
            {
                if (mHero is THIndra)
                {
                    if (mDrillJump)
                    {
                        mDrillJump = false;
                    }

                    // Only THIndra gets the horizontal push step: a push with Y zero and X
                    // non-zero is resolved as one frame of collision movement.
                    if (THUtil.IsEqualFloat(mHero.mPushVector.Y, 0) && !THUtil.IsEqualFloat(mHero.mPushVector.X, 0))
                    {
                        Vector2 pushVector = new Vector2(mHero.mPushVector.X, 0);
                        THCollisionResults collisionResults;

                        THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(), mHero.GetPosition(), mHero.GetLocalCollisionBounds(), pushVector, 1, true, out collisionResults);
                        mHero.SetPosition(collisionResults.mNewPosition);
                    }
                }

                int elevateResult;
                THNPC prevGroundNPC = mHero.GetGroundNPC();
                Vector2 position = mHero.GetPosition();

                // With no floor under the collision box, the hero takes the adjusted position and
                // falls through the JUMP state's FALL substate.
                if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref position, mHero.GetLocalCollisionBounds().CreateBoundingRect(), true, true, out elevateResult, mHero))
                {
                    mHero.SetPosition(position);
                    return ((THHeroJumpState)mHero.SetState(THHeroStates.JUMP)).Init(mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
                }

                // The ground NPC read before ElevateToTerrain is written back, replacing whatever
                // value the hero holds after that call.
                mHero.SetGroundNPC(prevGroundNPC);
            }

            // Jump is handled before movement. With Down held over a platform the hero can drop
            // through it; otherwise a jump starts and is updated in this frame.
            if (canChangeState && mHero.GetInput().ActionDepressed(THInputActions.Jump))
            {
                if (mHero.GetInput().ActionDown(THInputActions.Down))
                {
                    if (DalviLin.GetGameplay().GetCurrentTileMapGroup().CanFallThroughPlatform(mHero.GetWorldCollisionBounds().CreateBoundingRect()))
                    {
                        return ((THHeroJumpState)mHero.SetState(THHeroStates.JUMP)).Init(mHero, THJumpSubState.FALL, THJumpSourceState.FALLING_THROUGH_PLATFORM);
                    }
                }

                return ((THHeroJumpState)mHero.SetState(THHeroStates.JUMP)).Init(mHero, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT).Update(elapsedFrames);

            }
            else if (canChangeState && !mHero.GetInput().ActionDown(THInputActions.LockPosition))
            {
                if (canInterruptAttack && mHero.mMovingDir != THFacingDirs.None)
                {
                    bool canMoveImmediately = false;
                    
                    // If the hero stepped onto stairs during this frame's stair update, it runs
                    // even with Down held.
                    if (!isOnStairs && mHero.IsOnStairs())
                        canMoveImmediately = true;

                    // Moving without Down, or just after reaching stairs, breaks into a run.
                    // Moving with Down held goes to CROUCHWALK instead, unless a door entered from
                    // above takes the frame.
                    if (!mHero.GetInput().ActionDown(THInputActions.Down) || canMoveImmediately)
                    {
                        mHero.InterruptAttack();

                        if (mHero.mSprite.HasAnimation("ToRun"))
                        {
                            mHero.mSprite.PlayAnimation("ToAmbulate", true);
                            mHero.mSprite.QueueAnimation("Ambulate", 0);
                        }
                        else
                        {
                            mHero.mSprite.PlayAnimation("Ambulate", true);
                        }
                        return mHero.SetState(THHeroStates.RUN).Update(elapsedFrames);
                    }
                    else
                    {
                        THRoom rm = DalviLin.GetGameplay().GetCurrentRoom();
                        if (rm.EnteredDoorFromAbove(mHero))
                        {
                            return this;
                        }

                        if (mHero.HasState(THHeroStates.CROUCHWALK))
                        {
                            mHero.InterruptAttack();
                            mHero.mSprite.PlayAnimation("CrouchWalk", true);
                            return mHero.SetState(THHeroStates.CROUCHWALK).Update(elapsedFrames);
                        }
                    }
                }

                if (mHero.GetInput().ActionDown(THInputActions.Down))
                {
                    if (canInterruptAttack)
                    {
                        THRoom rm = DalviLin.GetGameplay().GetCurrentRoom();
                        if (rm.EnteredDoorFromAbove(mHero))
                        {
                            return this;
                        }
                    }

                    // Holding Down crouches only when the hero isn't coming from a drill jump and
                    // has a CROUCH state. The ToCrouch transition plays only if the attack could
                    // be interrupted, and Crouch is queued either way.
                    if (!mDrillJump)
                    {
                        if (mHero.HasState(THHeroStates.CROUCH))
                        {
                            if (canInterruptAttack)
                            {
                                mHero.InterruptAttack();
                                mHero.mSprite.PlayAnimation("ToCrouch", true);
                            }

                            mHero.mSprite.QueueAnimation("Crouch", 0);

                            return mHero.SetState(THHeroStates.CROUCH).Update(elapsedFrames);
                        }
                    }
                }
            }

            THWeapon currentWeapon = mHero.GetMostRecentlyUsedItem();


            // Outside attack animations, pressing LockPosition switches to the lock-position pose
            // and releasing it returns to Idle, each only when the sprite has
            // LockPositionStanding.
            if (!mHero.IsInAttackAnim(currentWeapon))
            {
                if (mHero.GetInput().ActionDepressed(THInputActions.LockPosition) && mHero.GetSprite().HasAnimation("LockPositionStanding"))
                {
                    mHero.GetSprite().PlayAnimation("LockPositionStanding", true);
                }
                else if (mHero.GetInput().ActionReleased(THInputActions.LockPosition) && mHero.GetSprite().HasAnimation("LockPositionStanding"))
                {
                    mHero.GetSprite().PlayAnimation("Idle", true);
                }
            }

            return this;
        }
    }
}
