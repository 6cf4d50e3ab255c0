/*
 * Keeps the hero hanging on a ledge, which is either a tile or the top corner of an NPC, and moves
 * it through reach, grab, dangle, hang and mantle steps until it leaves for another hero state.
 * Init picks the starting step: it either snaps straight to the ledge or sets up a timed blend
 * toward it. Update then runs once per frame: it reads input, refreshes an NPC ledge's corner, and
 * switches on mSubState. Facing is locked in Init and unlocked on every exit path. SnapToGrabPoint
 * is shared by all steps and places the sprite's "GrabPoint" attachment exactly on mLedgePos.
 */
#pragma warning disable 1591

using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
	internal class THHeroLedgeGrabState : THHeroState
	{
		protected Vector2 mLedgePos; // the position of a block or NPC
		/// <summary>
		/// -1 marks a ledge that is not a tile; DoGrab and every per-frame passability check skip
		/// the tile lookup then.
		/// </summary>
		protected int mLedgeIndex; // the tile index, if it's a tile
		protected THNPC mLedgeNPC; // the NPC, if it's an NPC
		
		/// <summary>
		/// Data for the REACH blend. Frames elapsed so far, frames the blend should take, and the
		/// distance from grab point to ledge when the blend started.
		/// </summary>
		private float mLedgeBlendFrames, mTotalLedgeBlendFrames, mLedgeBlendDistance;
		
		/// <summary>
		/// With ledge hang allowed, DANGLE turns into HANG on its own once mDangleFrames reaches
		/// this, e.g. after 15 updates of one frame each.
		/// </summary>
		private const float MAX_DANGLE_FRAMES = 15.0f;
		private float mDangleFrames;
		
		/// <summary>
		/// A mantle request that stays set across frames. It is set by pressing Up, by lockingUp
		/// while dangling, or by a clear HANG check, and cleared in HANG when the space above the
		/// ledge is blocked.
		/// </summary>
		protected bool mDoMantle;
		
		/// <summary>
		/// Holds a Jump press made during MANTLE until the animation reaches keyframe 2.
		/// </summary>
		protected bool mJumpPressedWhileMantling;
		
		/// <summary>
		/// Compared with its previous-frame value in HANG, so the reach and un-reach animations
		/// start only on the frame the away-press begins or ends.
		/// </summary>
		protected bool mPressingAwayFromLedge;
		
		protected THLedgeGrabSubState mSubState = THLedgeGrabSubState.GRAB;
		
		/// <summary>
		/// The ledge state does not count as grounded.
		/// </summary>
		internal THHeroLedgeGrabState() : base( THHeroStates.LEDGEGRAB )
		{
			mGrounded = false;
		}

		/// <summary>
		/// Replaces the base weapon-exclusion mask check completely: only HACK weapons can fire
		/// while on a ledge.
		/// </summary>
		public override bool CanFire(THWeapon weapon)
		{
			if( weapon.GetWeaponType() != THWeaponType.HACK )
				return false;
			return true;
		}

		/// <summary>
		/// FROMCLIMB and FROMCROUCH snap at once. Any other subState, including an explicit GRAB,
		/// goes through the distance test and ends as either GRAB or REACH.
		/// </summary>
		public virtual THCharacterState Init( THCharacter character, Vector2 ledgePos, int ledgeIndex, THNPC ledgeNPC, THLedgeGrabSubState subState = THLedgeGrabSubState.REACH )
		{
			base.Init( character );
			
			mHero.LockFacing(true);
			
			mLedgePos = ledgePos;
			mLedgeIndex = ledgeIndex;
			mLedgeNPC = ledgeNPC;
			
			mDoMantle = false;
			
			mJumpPressedWhileMantling = false;
			
			mPressingAwayFromLedge = false;
			
			mSubState = subState;
			if( subState == THLedgeGrabSubState.FROMCLIMB )
				SnapToGrabPoint(4);
			else if( subState == THLedgeGrabSubState.FROMCROUCH )
				SnapToGrabPoint(7);
			else
			{
                // Here the distance is measured from the sprite's GrabPoint attachment point,
                // while the per-frame REACH step uses position plus attachment offset.
                Vector2 relGrabPos = mHero.GetSprite().GetAttachmentPoint("GrabPoint");
				Vector2 toLedge = mLedgePos - relGrabPos;
				float dist = toLedge.Length();
				// Closer than 2 units counts as already there.
				if( dist < 2.0f )
					DoGrab();
				else
				{
					mLedgeBlendFrames = 0.0f;
					mLedgeBlendDistance = dist;
					
					Vector2 dir = Vector2.Normalize(toLedge);
					// The hero's current speed along the line to the ledge sets how long the blend
					// lasts.
					float speedTowardLedge = Vector2.Dot(mHero.GetVelocity(), dir);
					
					// For example, a distance of 10 and a speed of 4 gives 2.5 frames. A speed of
					// 1 or less falls back to one unit per frame, so a distance of 10 takes 10
					// frames.
					if( speedTowardLedge > 1.0f )
						mTotalLedgeBlendFrames = dist / speedTowardLedge;
					else
						mTotalLedgeBlendFrames = dist;
					
					mSubState = THLedgeGrabSubState.REACH;
				}

				// Only the grab and reach paths clear velocity; the position is driven by the
				// blend or the snap from here on.
				mHero.SetVelocity( new Vector2(0,0) );
			}
			
			return this;
		}

		public override void OnExit( THCharacterState newState = null )
		{
			// base.OnExit receives no newState here.
			base.OnExit();
			
			mHero.LockFacing( false );
		}
		
		/// <summary>
		/// cameraSmoothFrames is passed to the camera only when the snap moves the hero more than 2
		/// units, so small corrections don't smooth the camera.
		/// </summary>
		internal void SnapToGrabPoint( float cameraSmoothFrames )
		{
			// The NPC's corner is re-read first, because the NPC may have moved since the last
			// frame.
			if( mLedgeNPC != null )
				UpdateLedgeNPC();
				
			Vector2 attachOffset = mHero.mSprite.GetAttachmentOffset("GrabPoint");
			
			Vector2 grabPos = mLedgePos - attachOffset;

			Vector2 vOldPos = mHero.GetPosition();
			mHero.SetPosition( grabPos );

			// for weird Pump behavior
			if( (grabPos - vOldPos).Length() > 2 )
			{
				THCamera cam = DalviLin.GetGameplay().GetCamera();

				cam.SetPositionSmoothing( cameraSmoothFrames );
				cam.SetGradualDisablePositionSmooth( true );
			}
		}
		
		internal void DoGrab()
		{
			// The animation starts before the snap, so the GrabPoint offset used for placement
			// comes from the LedgeGrab pose.
			mHero.mSprite.PlayAnimation("LedgeGrab", true);
			
			SnapToGrabPoint( 5 );
			
			bool roughLanding = false;
			// A tile that handles damage like an NPC is given its tile NPC's OnStoodUpon call. A
			// true result counts as a rough landing and suppresses the landing effect below.
			if( mLedgeIndex != -1 )
			{
				THTileMapGroup tmg = DalviLin.GetGameplay().GetCurrentTileMapGroup();
				if( tmg.GetHandlesDamageAsNPC(mLedgeIndex) )
				{
					Point tileCoords = tmg.GetTileCoords(mLedgeIndex);
					THTileNPC tileNPC = DalviLin.GetGameplay().GetCurrentRoom().GetTileNPC( tileCoords.X, tileCoords.Y);
					if( tileNPC != null )
						roughLanding = tileNPC.OnStoodUpon();
				}
			}
			
			if( mLedgeNPC != null )
				mHero.SetGroundNPC( mLedgeNPC );
				
			// Surface effects are computed before PlayLanding, so the landing uses the ledge's
			// surface rather than the previous one.
			mHero.ComputeFieldAndSurfaceEffects( DalviLin.GetGameplay().GetCurrentRoom(), DalviLin.GetGameplay().GetCurrentTileMapGroup() );
			if( !roughLanding )
				mHero.GetCurrentSurfaceEffect().PlayLanding( mHero.GetPosition() );
			
			mSubState = THLedgeGrabSubState.GRAB;
		}
		
		internal void UpdateLedgeNPC()
		{
            // Picks the corner of the NPC's bounding rect nearest the hero. A hero exactly at the
            // centre X gets the top-left corner.
            RectangleF rectBounds = mLedgeNPC.GetWorldCollisionBounds().CreateBoundingRect();
			
			if( mHero.GetPosition().X <= rectBounds.Center.X )
				mLedgePos = rectBounds.GetTopLeft();
			else
				mLedgePos = rectBounds.GetTopRight();
		}

		public override THCharacterState Update(float elapsedFrames)
		{			
			// Set when Up is held, or the direction the hero faces is held. Both are ignored while
			// LockPosition is down.
			bool lockingUp = false;
			
			bool oldPressingAwayFromLedge = mPressingAwayFromLedge;
			// Cleared every frame and recomputed only inside HANG, so every other substate leaves
			// it false.
			mPressingAwayFromLedge = false;
			
			// A flag in the current save. Without it the hero can't mantle, auto-hang or
			// ledge-jump from GRAB/DANGLE and only drops off.
			bool ledgeHangAllowed = DalviLin.mGame.GetCurrentSave().GetLedgeHang();
			
			if( !mHero.GetInput().ActionDown(THInputActions.LockPosition) )
			{
				if( ledgeHangAllowed && mHero.GetInput().ActionDepressed( THInputActions.Up) )
					mDoMantle = true;
					
				if( mHero.GetInput().ActionDown(THInputActions.Up) || 
				     (mHero.GetInput().ActionDown(THInputActions.Right) && mHero.mFacing == THFacingDirs.Right) ||
				     (mHero.GetInput().ActionDown(THInputActions.Left) && mHero.mFacing == THFacingDirs.Left) )
				{
					lockingUp = true;
				}
			}

			if( mLedgeNPC != null )
				UpdateLedgeNPC();
			
			switch( mSubState )
			{
			case THLedgeGrabSubState.REACH:
				
				// Unlike Init, REACH measures from position plus attachment offset, and the vector
				// points from ledge to grab point.
				Vector2 attachOffset = mHero.mSprite.GetAttachmentOffset("GrabPoint");
				Vector2 curGrabPos = mHero.GetPosition() + attachOffset;
				Vector2 toLedge = curGrabPos - mLedgePos;
				float dist = toLedge.Length();

				if( dist < 2.0f )
				{					
					DoGrab();
				}
				else if( mTotalLedgeBlendFrames > 0.0f )
				{
					mLedgeBlendFrames += elapsedFrames;
					
					// For example, with mLedgeBlendDistance 10 and 2.5 total frames, one elapsed
					// frame gives ratio 0.4 and targetDist 6. The hero is only pulled in, never
					// pushed back out.
					float ratio = mLedgeBlendFrames / mTotalLedgeBlendFrames;
					if( ratio > 1.0f )
					{
						DoGrab();
					}
					else
					{
						float targetDist = (1.0f - ratio) * mLedgeBlendDistance;
						if( dist > targetDist )
						{
							// Places the grab point targetDist from the ledge along its current
							// direction; subtracting the offset converts that to the hero's
							// position.
							Vector2 newPos = mLedgePos + (Vector2.Normalize(toLedge) * targetDist) - attachOffset;
							mHero.SetPosition( newPos );
						}
					}
				}
				break;
				
			case THLedgeGrabSubState.GRAB:
				
				// && binds tighter than ||, so this reads as a dying NPC ledge or a tile ledge
				// that has become passable. The same test opens every substate except REACH and
				// drops the hero into a plain fall.
				if( mLedgeNPC != null && mLedgeNPC.IsDyingOrDead() || 
					(mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex)))
				{
					mHero.LockFacing(false);
					mHero.SetGroundNPC( null );
					return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT );
				}
				else if( mHero.GetInput().ActionDepressed( THInputActions.Jump ) )
				{
					// Facing is read before LockFacing(false) so the direction test compares
					// against the pose held on the ledge.
					THFacingDirs frameStartFacing = mHero.GetFacing();
					
					mHero.LockFacing(false);
					mHero.SetGroundNPC( null );
					
					// Down, or no ledge hang, drops off. Holding away from the wall starts a
					// normal jump, and anything else uses the ledge jump.
					if( ledgeHangAllowed == false || mHero.GetInput().ActionDown( THInputActions.Down ) )
						return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.JUMPING_OFF_LEDGE );
					else if( (mHero.GetInput().ActionDown( THInputActions.Right) && frameStartFacing == THFacingDirs.Left) ||
							 (mHero.GetInput().ActionDown( THInputActions.Left) && frameStartFacing == THFacingDirs.Right) )
						return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.STARTJUMP, THJumpSourceState.JUMPING_OFF_LEDGE );
					else
						return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.LEDGEJUMP, THJumpSourceState.JUMPING_OFF_LEDGE );
				}
				else if( mHero.mSprite.IsFinished() )
				{
					mHero.mSprite.PlayAnimation( "LedgeDangle", true );
					mDangleFrames = 0.0f;
					mSubState = THLedgeGrabSubState.DANGLE;
				}
				break;
				
			case THLedgeGrabSubState.DANGLE:
				
				if( mLedgeNPC != null && mLedgeNPC.IsDyingOrDead() || 
					(mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex)) )
				{
					mHero.LockFacing(false);
					mHero.SetGroundNPC( null );
					return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT );
				}
				else if( !mHero.GetInput().ActionDown(THInputActions.LockPosition) && mHero.GetInput().ActionDepressed( THInputActions.Jump ) )
				{
					THFacingDirs frameStartFacing = mHero.GetFacing();
					
					mHero.LockFacing(false);
					mHero.SetGroundNPC( null );
					
					if( ledgeHangAllowed == false || mHero.GetInput().ActionDown( THInputActions.Down ) )
						return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.JUMPING_OFF_LEDGE );
					else
					{
						THHeroJumpState result = (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState);
						if( (mHero.GetInput().ActionDown( THInputActions.Right) && frameStartFacing == THFacingDirs.Left) ||
							(mHero.GetInput().ActionDown( THInputActions.Left) && frameStartFacing == THFacingDirs.Right))
							result.Init( mHero, THJumpSubState.STARTJUMP, THJumpSourceState.JUMPING_OFF_LEDGE );
						else
							result.Init( mHero, THJumpSubState.LEDGEJUMP, THJumpSourceState.JUMPING_OFF_LEDGE );
						
						// Only the snap's X is kept and the hero's Y is restored, so the jump
						// starts from the current height but lined up horizontally with the ledge.
						Vector2 vOldPosiiton = mHero.GetPosition();
						// now that we've called SetState, we can snap up
						SnapToGrabPoint(3);
						vOldPosiiton.X = mHero.GetPosition().X;
						mHero.SetPosition( vOldPosiiton );

						return result;
					}
				}
				else if( ledgeHangAllowed )
				{
					mDangleFrames += elapsedFrames;

					if( lockingUp )
						mDoMantle = true;

					// Dangling ends early on a mantle request; otherwise it ends when
					// MAX_DANGLE_FRAMES runs out.
					if( mDoMantle || mDangleFrames >= MAX_DANGLE_FRAMES )
					{
						mHero.mSprite.PlayAnimation("LedgeDangleToHang", true);
						SnapToGrabPoint(5);
						mHero.mSprite.QueueAnimation("LedgeHang");
						mSubState = THLedgeGrabSubState.HANG;
					}
				}
				break;
				
			// Init already snapped for these. They wait for the sprite's current animation to
			// finish and then settle into HANG.
			case THLedgeGrabSubState.FROMCLIMB:
			case THLedgeGrabSubState.FROMCROUCH:
				if( mLedgeNPC != null && mLedgeNPC.IsDyingOrDead() || 
					(mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex)) )
				{
					mHero.SetGroundNPC( null );
					mHero.LockFacing(false);
					return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT );
				}
				else if( mHero.mSprite.IsFinished() )
				{
					mHero.mSprite.PlayAnimation( "LedgeHang", true );
					mSubState = THLedgeGrabSubState.HANG;
				}
				break;
				
			case THLedgeGrabSubState.HANG:
				
				if( mLedgeNPC != null && mLedgeNPC.IsDyingOrDead() || 
					(mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex)) )
				{
					mHero.LockFacing(false);
					mHero.SetGroundNPC( null );
					return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT );
				}
				else if( mHero.GetInput().ActionDown(THInputActions.LockPosition) == false )
				{
					if( mHero.GetInput().ActionDepressed( THInputActions.Jump ) )
					{
						THFacingDirs frameStartFacing = mHero.GetFacing();
						
						// Resets any 0.5 time stretch left over from waiting to mantle.
						mHero.mSprite.SetTimeStretch(1);
						mHero.LockFacing(false);
						mHero.SetGroundNPC( null );
						
						// Unlike GRAB and DANGLE, hanging ignores ledgeHangAllowed, so Down is the
						// only way to drop.
						if( mHero.GetInput().ActionDown( THInputActions.Down ) )
							return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.JUMPING_OFF_LEDGE );
						else if ( (mHero.GetInput().ActionDown( THInputActions.Right) &&
								  frameStartFacing == THFacingDirs.Left) ||
								 (mHero.GetInput().ActionDown( THInputActions.Left) &&
								  frameStartFacing == THFacingDirs.Right) )
							return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.STARTJUMP, THJumpSourceState.JUMPING_OFF_LEDGE );
						return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.LEDGEJUMP, THJumpSourceState.JUMPING_OFF_LEDGE );
					}
					
					THTileMapGroup tmg = DalviLin.GetGameplay().GetCurrentTileMapGroup();

					if( (mHero.GetInput().ActionDown( THInputActions.Right) && mHero.mFacing == THFacingDirs.Left) ||
						(mHero.GetInput().ActionDown( THInputActions.Left) && mHero.mFacing == THFacingDirs.Right) )
					{
						mPressingAwayFromLedge = true;
						
					}
					
					if( mPressingAwayFromLedge && !oldPressingAwayFromLedge )
                        mHero.mSprite.QueueAnimation("LedgeHangToReach");
                    else if( !mPressingAwayFromLedge && oldPressingAwayFromLedge )
					{
                        mHero.mSprite.PlayAnimation("LedgeReachToHang", true);
                        mHero.mSprite.QueueAnimation("LedgeHang");
					}

					bool wantingClimb = false;
					// Climbing down from a ledge is offered only on tile ledges and only when the
					// tile map says the wall is climbable.
					if( mHero.GetInput().ActionDepressed( THInputActions.Down ) && mLedgeNPC == null )
					{
						if( tmg.CanClimbWall( mHero.GetFacing(), mHero.GetWorldCollisionBounds().CreateBoundingRect() ) )
							wantingClimb = true;
					}
					
					if( lockingUp || mDoMantle )
					{
						// Converts the ledge's world position to tile coordinates by dividing by
						// 16. For example, (40, 96) becomes (2, 6), and with the hero facing left
						// it becomes (1, 6).
						Point positionInTileSpace = new Point( (int)mLedgePos.X, (int)mLedgePos.Y );
                        positionInTileSpace.X /= 16;
                        positionInTileSpace.Y /= 16;
						
						// because tile coords rely on the lower edge, and this position is on the top edge, we'l need
						// to prevent ourselves from looking to the right when on the left side of a ledge
						if( mHero.GetFacing() == THFacingDirs.Left )
							positionInTileSpace.X -= 1;

						// A mantle needs the two tiles above that column to be passable or
						// platforms. NPC ledges skip the check.
						if( mLedgeNPC != null ||
							(tmg.GetTilePassableOrPlatform( positionInTileSpace.X, (positionInTileSpace.Y-1) ) &&
							 tmg.GetTilePassableOrPlatform( positionInTileSpace.X, (positionInTileSpace.Y-2) )) )
						{
							// mantle!
							mDoMantle = true;
							
							// While the dangle-to-hang animation is still playing, the mantle is
							// put off and the time stretch is set to 0.5. mDoMantle stays true, so
							// the mantle is retried each frame until that animation finishes.
							if( !mHero.mSprite.IsFinished() && mHero.mSprite.GetCurrentAnimationName() == "LedgeDangleToHang" )
							{
								mHero.mSprite.SetTimeStretch(0.5f);
							}
							else
							{
								mHero.mSprite.SetTimeStretch(1);
								mHero.mSprite.PlayAnimation("LedgeHangToMantle", true);
								SnapToGrabPoint( 7 );
								mSubState = THLedgeGrabSubState.MANTLE;
							}
						}
						else
						{
							// When a mantle is blocked, pressing Up may turn into a wall climb,
							// and the request is dropped so it isn't retried.
							if( mLedgeNPC == null && mHero.GetInput().ActionDepressed( THInputActions.Up ) )
							{
								if( tmg.CanClimbWall( mHero.GetFacing(), mHero.GetWorldCollisionBounds().CreateBoundingRect() ) )
									wantingClimb = true;
							}
							
							mDoMantle = false;
						}
					}
					
					// Climbing needs the save's climb-walls flag and stamina above zero. Otherwise
					// wantingClimb is discarded.
					if( wantingClimb && DalviLin.mGame.GetCurrentSave().GetClimbWalls() && mHero.GetStaminaPoints() > 0.0f )
					{
						mHero.mSprite.PlayAnimation("LedgeHangToClimb", true);
						SnapToGrabPoint( 5 );
						
						return (mHero.SetState( THHeroStates.WALLCLIMB ) as THHeroWallClimbState).Init( mHero, true );
					}
				}
				break;
				
			case THLedgeGrabSubState.MANTLE:
				
				if( mLedgeNPC != null && mLedgeNPC.IsDyingOrDead() || 
					(mLedgeIndex != -1 && DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPassable(mLedgeIndex)) )
				{
					mHero.LockFacing(false);
					mHero.SetGroundNPC( null );
					return (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState).Init( mHero, THJumpSubState.FALL, THJumpSourceState.DEFAULT );
				}
				else 
				{
					if( mHero.GetInput().ActionDown(THInputActions.LockPosition) == false && mHero.GetInput().ActionDepressed( THInputActions.Jump ) )
						mJumpPressedWhileMantling = true;
					// A buffered jump fires from keyframe 2 onward. The jump state's Update runs
					// in the same frame, so the jump takes effect without a one-frame gap.
					if( mHero.mSprite.GetKeyFrameIndex() >= 2 && mJumpPressedWhileMantling == true )
					{
						mHero.LockFacing(false);
						mHero.SetGroundNPC( null );
						THHeroJumpState newState = (mHero.SetState( THHeroStates.JUMP ) as THHeroJumpState);
						newState.Init( mHero, THJumpSubState.STARTJUMP, THJumpSourceState.DEFAULT );
						return newState.Update( elapsedFrames );
					}
					
					if( mHero.mSprite.IsFinished() ) // it should mostly finish in the pose we want
					{
						mHero.LockFacing(false);
						// Moving heroes go to CROUCHWALK or RUN and update this frame. Standing
						// heroes go to CROUCH or IDLE with a transition animation queued, without
						// an extra update.
						if( mHero.mMovingDir != 0 )
						{
							if( mHero.GetInput().ActionDown(THInputActions.Down) && mHero.HasState( THHeroStates.CROUCHWALK ) )
							{
								mHero.mSprite.PlayAnimation("CrouchWalk", true);
								return mHero.SetState( THHeroStates.CROUCHWALK ).Update( elapsedFrames );
							}
							else
							{
								mHero.mSprite.PlayAnimation("Ambulate", true);
								return mHero.SetState( THHeroStates.RUN ).Update( elapsedFrames );
							}
						}
						else
						{
							if( mHero.GetInput().ActionDown(THInputActions.Down) && mHero.HasState( THHeroStates.CROUCH ) )
							{
								mHero.mSprite.PlayAnimation("LedgeMantleToCrouch", true);
								mHero.mSprite.QueueAnimation("Crouch");
								return mHero.SetState( THHeroStates.CROUCH );
							}
							else
							{
								mHero.mSprite.PlayAnimation("LedgeMantleToIdle", true);
								mHero.mSprite.QueueAnimation("Idle");
								return mHero.SetState( THHeroStates.IDLE );
							}
						}
					}
				}
				break;
			} // end switch substate
			
			return this;
		}
		
	}
}
