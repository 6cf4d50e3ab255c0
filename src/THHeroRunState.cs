#pragma warning disable 1591

using Microsoft.Xna.Framework;
using System;

namespace WelveRex
{
	/// <summary>
	/// Hero state for walking on ground, slopes and stairs; it handles jumping, dropping through
	/// platforms, falling off edges, room exits and turning idle.
	/// </summary>
	internal class THHeroRunState : THHeroState
	{
		public THHeroRunState() : base(THHeroStates.RUN)
		{
		}

		public override THCharacterState Init(THCharacter character)
		{
			base.Init(character);
			
			// Stamina for wall climbing is refilled whenever the hero is back on the ground.
			mHero.RefillStamina();
			return this;
		}
		
		public override THCharacterState Update(float elapsedFrames)
		{
			if( mHero.IsAttacking() )
			{
				return mHero.SetState(THHeroStates.IDLE).Update(elapsedFrames);
			}
			
			THTileMapGroup tmg = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			
			// Jump with Down held drops through a platform only if one is under the hero;
			// otherwise it is a normal jump.
			if( mHero.GetInput().ActionDepressed(THInputActions.Jump) )
			{
				if( mHero.GetInput().ActionDown(THInputActions.Down) &&
					tmg.CanFallThroughPlatform( mHero.GetWorldCollisionBounds().CreateBoundingRect() ))
				{
					return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.FALLING_THROUGH_PLATFORM );
				}
				else
				{
					THHeroJumpState jump = (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState);
					jump.Init( mHero, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT );
					return jump.Update(elapsedFrames);
				}
			}
			
			Vector2 downVec = -Vector2.UnitY;
			
			mHero.UpdateOnStairsState(elapsedFrames);

			if( !mHero.IsOnStairs() )
			{
				Vector2 newPos = mHero.GetPosition();
				
				int collidedIndex;
				// if there is no terrain to elevate to, either we are falling, or there is a wall in our way
				if( !THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),
														 ref newPos,
														 mHero.GetLocalCollisionBounds().CreateBoundingRect(),
														 true, true, out collidedIndex, mHero) )
				{
					mHero.SetPosition( newPos );
					
					float attachmentOffset;
					// Falling from a crumbled block uses no attachment offset, any other edge uses
					// 4.
					if( mHero.GetGroundCrumbled() ) // crumbling block
						attachmentOffset = 0;
					else
						attachmentOffset = 4;
						
					return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, attachmentOffset, THJumpSourceState.DEFAULT );
				}
				
				if( collidedIndex != -1 &&
					tmg.GetCollisionShape(collidedIndex) == THTileCollisionShape.LINE_FILLED )
				{
					// A filled line tile supplies its surface normal so movement follows the
					// slope.
					downVec = tmg.GetLineSegment( collidedIndex ).mNormal;
				}

				mHero.SetPosition( newPos );
			}

			// if not trying to move or attack, go to the IdleState
			if( mHero.GetInput().ActionDown(THInputActions.LockPosition) == true || mHero.mMovingDir == 0 )
			{
				if( mHero.GetInput().ActionDown(THInputActions.LockPosition) == true && mHero.GetSprite().HasAnimation("LockPositionStanding") )
				{
					mHero.mSprite.PlayAnimation("LockPositionStanding", true);
				}
				else if( mHero.mSprite.HasAnimation("FromRun") )
				{
					mHero.mSprite.PlayAnimation("FromAmbulate", true);
					mHero.mSprite.QueueAnimation("Idle");
				}
				else
				{
					mHero.mSprite.PlayAnimation("Idle", true);
				}
					
				return mHero.SetState( THHeroStates.IDLE ).Update(elapsedFrames);
			}
			
			if( mHero.GetInput().ActionDown(THInputActions.Down) && mHero.IsOnStairs() == false )
			{
				// entering through a top door
				if( DalviLin.GetGameplay().GetCurrentRoom().EnteredDoorFromAbove( mHero ) )
					return this;
				
				if( mHero.HasState( THHeroStates.CROUCHWALK ) )
				{
					mHero.mSprite.PlayAnimation("CrouchWalk", true);
					return mHero.SetState( THHeroStates.CROUCHWALK ).Update( elapsedFrames );
				}
			}
			
			// need to flip our speed based on our direction of movement
			Vector2 myVelocity;
			
			float ambulationSpeed = mHero.GetAmbulationSpeed();
			float dir;
			if( mHero.mMovingDir == THFacingDirs.Left )
				dir = -1;
			else
				dir = 1;
				
			if( mHero.IsOnStairs() )
			{
				myVelocity = mHero.GetStairSlope() * dir;
				// Stair speed is raised by 10 percent so rounding never leaves the hero behind the
				// interact position.
				myVelocity *= 1.1f; // so we never fall behind interact position because of rounding errors
			}
			else
			{
				myVelocity = new Vector2(dir, 0);
			
				// to figure out how fast we actually slide down a wall, we compute how much of our scrolling velocity affected on the downward
				// axis
				if( downVec.Y > -(1) )
				{
					// Moving uphill follows the slope tangent; a slope steeper than 3 to 1 stops
					// the hero instead.
					float steepness = downVec.X / downVec.Y;
					float speedDownSlope = Math.Abs(downVec.Y);
					if( myVelocity.X > 0 && downVec.X < 0 )
					{
						if( steepness > 3 ) // this can create a Jedi Cliff-Grab from the bottom cliff in Mt. Alxn
							myVelocity = Vector2.Zero;
						else
							// the 1.1 makes sure we don't slide down, even at a 45 degree angle
							myVelocity = THUtil.GetRightHandNormal(downVec) * speedDownSlope * 1.1f;
					}
					else if( myVelocity.X < 0 && downVec.X > 0 )
					{
						if( steepness < -3 ) // this can create a Jedi Cliff-Grab from the bottom cliff in Mt. Alxn
							myVelocity = Vector2.Zero;
						else
							// the 1.1 makes sure we don't slide down, even at a 45 degree angle
							myVelocity = THUtil.GetLeftHandNormal(downVec) * speedDownSlope * 1.1f;
					}
				}
			}
			
			myVelocity *= ambulationSpeed;
			
			myVelocity *= mHero.GetCurrentFieldEffect().GetDrag();
			
			// A room exit takes over the frame, so no movement is applied here afterward.
			if( DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().ExitRoom( mHero, myVelocity, elapsedFrames ) )
				return this;

			if( mHero.IsOnStairs() == false )
			{
				// Trace-specific Glitch Teleport code
				if( mHero is THTrace )
				{
					THTrace traceBiped = mHero as THTrace;
					if( traceBiped.GetGlitchTeleportLevel() == THGlitchTeleportLevel.Overclock && !traceBiped.LastTeleportFailed() )
					{
						float overclockPercent = traceBiped.GetOverclockPercent();
						
						// At overclock, horizontal speed rises toward double as the overclock
						// percent goes from 0 to 1.
						myVelocity.X = MathHelper.Lerp(myVelocity.X,myVelocity.X*2,overclockPercent);
					}
				}

				// The push is added only when it is not already in the walking direction, so a
				// push can slow or reverse the hero but never adds to their walking speed.
				if( Math.Sign(myVelocity.X) != Math.Sign(mHero.mPushVector.X) )
					myVelocity.X += mHero.mPushVector.X;
				
				THCollisionResults results;
                THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(),
																		mHero.GetPosition(), mHero.GetLocalCollisionBounds(),
																		myVelocity, elapsedFrames, true, out results);
				
				mHero.SetPosition( results.mNewPosition );
				mHero.SetVelocity( results.mNewVelocity );

			}
			else // on stairs
			{
				mHero.SetPosition( mHero.GetPosition() + myVelocity * elapsedFrames );
                mHero.SetVelocity(myVelocity);
				if( mHero.AttemptStairExit() )
				{
					// Leaving the stairs drops the vertical part so the hero exits level and
					// collides with the room.
					myVelocity.Y = 0;
					THCollisionResults results;
                    THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero, DalviLin.GetGameplay().GetCurrentRoom(),
																			mHero.GetPosition(), mHero.GetLocalCollisionBounds(),
																			myVelocity, elapsedFrames, true, out results);
					
					mHero.SetPosition( results.mNewPosition );
                    mHero.SetVelocity(results.mNewVelocity);
				}
			}
			mHero.UpdateFootsteps();
			return this;
		}
		
	}
}
