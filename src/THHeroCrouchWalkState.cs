/*
 * Moves the hero along the ground while crouched. Init slows the sprite by the reciprocal of the
 * save's crawl multiplier, and OnExit resets it to 1. Each Update hands off to CROUCH if the hero
 * is attacking, keeps the hero grounded and records the floor normal of a sloped line tile. It
 * then stands up (IDLE or RUN when there is headroom), stops (CROUCH), jumps, or builds a movement
 * vector from speed, slope, drag and push, which it resolves against the room or along the stairs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THHeroCrouchWalkState : THHeroState
    {
        /// <summary>
        /// Base crawl step per frame, before the crawl multiplier and field drag are applied.
        /// </summary>
        protected float mSpeed;

        internal THHeroCrouchWalkState(float speed) : base(THHeroStates.CROUCHWALK)
        {
            mSpeed = speed;
        }

        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);
            // E.g. a crawl multiplier of 2 gives a time stretch of 0.5, paired with the doubled
            // movement speed applied in Update.
            mHero.mSprite.SetTimeStretch(1f / mHero.GetSaveData().GetCrawlMultiplier());
            mHero.RefillStamina();

            return this;
        }

        public override THAimingDirs GetAimingDirOverride()
        {
            return THAimingDirs.H;
        }

        public override void OnExit(THCharacterState newState = null)
        {
            base.OnExit(null);
            mHero.mSprite.SetTimeStretch(1f);
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            // Attacks are handled by the CROUCH state, so an attack begun mid-crawl switches there
            // and updates it this frame.
            if (mHero.IsAttacking())
            {
                return mHero.SetState(THHeroStates.CROUCH).Update(elapsedFrames);
            }

            THTileMapGroup tilemapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

            // Defaults to a flat floor's normal (pointing up, Y = -1). Only a LINE_FILLED tile
            // found under the hero replaces it with that tile's line normal.
            Vector2 floorNormal = -Vector2.UnitY;
            mHero.UpdateOnStairsState(elapsedFrames);

            if (!mHero.IsOnStairs())
            {
                int elevateResult;
                Vector2 position = mHero.GetPosition();

                if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(), ref position, mHero.GetLocalCollisionBounds().CreateBoundingRect(), true, true, out elevateResult, mHero))
                {               
                    mHero.SetPosition(position);
                    return ((THHeroJumpState)mHero.SetState(THHeroStates.JUMP)).Init(mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT);
                }
                else if(elevateResult != -1 && tilemapGroup.GetCollisionShape(elevateResult) == THTileCollisionShape.LINE_FILLED)
                {
                    floorNormal = tilemapGroup.GetLineSegment(elevateResult).mNormal;
                }

                // ElevateToTerrain works on position by ref, and the adjusted value is applied on
                // every grounded frame.
                mHero.SetPosition(position);
            }
            
            // Releasing Down without LockPosition tries to stand. The Idle collision box is tested
            // at the current position with the current velocity for a Top hit; with headroom, the
            // hero goes to IDLE if not moving, or to RUN if moving.
            if (!mHero.GetInput().ActionDown(THInputActions.LockPosition) && mHero.GetInput().ActionUp(THInputActions.Down))
            {
                THCollidable origin = mHero.GetSprite().GetAnimation("Idle").GetLocalCollisionBounds();
                THCollisionResults collisionResults;
                THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(), mHero.GetPosition(), origin, mHero.GetVelocity(), elapsedFrames, true, out collisionResults);

                if ((collisionResults.mCollisionDirs & THCollisionDirs.Top) == 0)
                {
                    if (mHero.mMovingDir == THFacingDirs.None)
                    {
                        mHero.mSprite.PlayAnimation("FromCrouch", true);

                        if (mHero.GetInput().ActionDown(THInputActions.LockPosition) && mHero.GetSprite().HasAnimation("LockPositionStanding"))
                        {
                            mHero.GetSprite().QueueAnimation("LockPositionStanding", 0);
                        }
                        else
                        {
                            mHero.mSprite.QueueAnimation("Idle", 0);
                        }

                        return mHero.SetState(THHeroStates.IDLE).Update(elapsedFrames);
                    }
                    else
                    {
                        mHero.mSprite.PlayAnimation("Ambulate", true);
                        return mHero.SetState(THHeroStates.RUN).Update(elapsedFrames);
                    }
                }                
            }
            else if (mHero.GetInput().ActionDown(THInputActions.LockPosition) || mHero.mMovingDir == THFacingDirs.None)
            {
                THRoom rm = DalviLin.GetGameplay().GetCurrentRoom();
                if (rm.EnteredDoorFromAbove(mHero))
                {
                    return this;
                }

                if (mHero.HasState(THHeroStates.CROUCH))
                {
                    mHero.mSprite.PlayAnimation("Crouch", true);
                    return mHero.SetState(THHeroStates.CROUCH).Update(elapsedFrames);
                }
            }
            else
            {
                // Otherwise the hero is moving sideways without LockPosition; this branch handles
                // jumping and the crawl movement itself.
                THRoom rm = DalviLin.GetGameplay().GetCurrentRoom();
                if (rm.EnteredDoorFromAbove(mHero))
                {
                    return this;
                }

                if (mHero.GetInput().ActionDepressed(THInputActions.Jump))
                {
                    if (mHero.GetInput().ActionDown(THInputActions.Down))
                    {
                        // Jump with Down drops through the platform if the tile map allows it for
                        // the hero's box; otherwise a normal jump starts and is updated at once.
                        if (DalviLin.GetGameplay().GetCurrentTileMapGroup().CanFallThroughPlatform(mHero.GetWorldCollisionBounds().CreateBoundingRect()))
                        {
                            return ((THHeroJumpState)mHero.SetState(THHeroStates.JUMP)).Init(mHero, THJumpSubState.FALL, THJumpSourceState.FALLING_THROUGH_PLATFORM);
                        }
                    }

                    THHeroJumpState jumpState = (THHeroJumpState)mHero.SetState(THHeroStates.JUMP);

                    jumpState.Init(mHero, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT);
                    return jumpState.Update(elapsedFrames);
                }

                Vector2 acceleration;
                float speed = mSpeed;
                float direction;

                // Any moving direction other than Left counts as right (+1).
                if (mHero.mMovingDir == THFacingDirs.Left)
                {
                    direction = -1.0f;
                }
                else
                {
                    direction = +1.0f;
                }

                speed *= mHero.GetSaveData().GetCrawlMultiplier();

                // On stairs, movement follows the stair slope at 1.1 times the speed.
                if (mHero.IsOnStairs())
                {
                    acceleration = mHero.GetStairSlope() * direction;
                    acceleration *= 1.1f;
                }
                else
                {
                    acceleration = new Vector2(direction, 0.0f);

                    // Only uphill movement is changed; downhill movement stays horizontal. The
                    // ratio normal.X / normal.Y is positive when walking right into a slope whose
                    // normal leans left, and negative in the mirror case. Beyond 3 in size,
                    // movement stops. E.g. normal (-0.707, -0.707) gives ratio 1, so acceleration
                    // becomes the right-hand normal scaled by 0.707, while (-0.95, -0.31) gives
                    // about 3.06 and stops the hero.
                    if (floorNormal.Y > -1f) // if not standing on a flat surface
                    {
                        float yxFloorquotient = floorNormal.X / floorNormal.Y;
                        float slopeMultiplier = Math.Abs(floorNormal.Y);

                        if (acceleration.X > 0.0f && floorNormal.X < 0.0f) // walking right, slope to the left
                        {
                            if (yxFloorquotient > 3.0f)
                            {
                                acceleration = Vector2.Zero;
                            }
                            else
                            {
                                acceleration = THUtil.GetRightHandNormal(floorNormal) * slopeMultiplier;
                            }
                        }
                        else if (acceleration.X < 0.0f && floorNormal.X > 0.0f) // walking left, slope to the right
                        {
                            if (yxFloorquotient < -3.0f)
                            {
                                acceleration = Vector2.Zero;
                            }
                            else
                            {
                                acceleration = THUtil.GetLeftHandNormal(floorNormal) * slopeMultiplier;
                            }
                        }
                    }
                }

                // E.g. mSpeed 1.5 with crawl multiplier 2 and drag 0.5 gives a horizontal step of
                // 1.5 per frame on flat ground.
                acceleration *= speed;
                acceleration *= mHero.GetCurrentFieldEffect().GetDrag();

                // If ExitRoom reports a room exit for this movement, the hero isn't moved here
                // this frame.
                if (DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().ExitRoom(mHero, acceleration, elapsedFrames))
                {
                    return this;
                }

                if (!mHero.IsOnStairs())
                {
                    THCollisionResults collisionResults;

                    if (mHero is THTrace)
                    {
                        THTrace trace = mHero as THTrace;

                        // At the Overclock glitch level, and only if the last teleport didn't
                        // fail, horizontal speed is blended toward double by the overclock
                        // percent; e.g. 0.5 gives 1.5 times the speed.
                        if (trace.GetGlitchTeleportLevel() == THGlitchTeleportLevel.Overclock &&
                            !trace.LastTeleportFailed())
                        {
                            float overclockPercent = trace.GetOverclockPercent();
                            acceleration.X = MathHelper.Lerp(acceleration.X, acceleration.X * 2.0f, overclockPercent);
                        }
                    }

                    // The push is added only when its sign differs from the movement's, which
                    // includes zero movement. E.g. moving at -1.5 with a push of 0.4 gives -1.1,
                    // while a push in the same direction is ignored.
                    if (Math.Sign(acceleration.X) != Math.Sign(mHero.mPushVector.X)) //Accounts for kickback when moving in the opposite direction when on a slope
                    {
                        acceleration.X += mHero.mPushVector.X;
                    }

                    THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(), mHero.GetPosition(), mHero.GetLocalCollisionBounds(), acceleration, elapsedFrames, true, out collisionResults);

                    mHero.SetPosition(collisionResults.mNewPosition);
                    mHero.SetVelocity(collisionResults.mNewVelocity);
                }
                else
                {
                    // On stairs no room collision runs; the hero moves straight along the scaled
                    // stair slope.
                    mHero.SetPosition(mHero.GetPosition() + acceleration * elapsedFrames);
                    mHero.SetVelocity(acceleration);

                    // When AttemptStairExit reports leaving the stairs, a second, horizontal-only
                    // collision step is applied from the new position.
                    if (mHero.AttemptStairExit() == true)
                    {
                        acceleration.Y = 0.0f;

                        THCollisionResults collisionResults;

                        THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(), mHero.GetPosition(), mHero.GetLocalCollisionBounds(), acceleration, elapsedFrames, true, out collisionResults);

                        mHero.SetPosition(collisionResults.mNewPosition);
                        mHero.SetVelocity(collisionResults.mNewVelocity);
                    }
                }
            }

            return this;
        }
    }
}
