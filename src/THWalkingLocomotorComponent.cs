/*
 * Moves a ground-bound AI NPC over a 16-unit tile grid along an A* path. RequestLocomote computes
 * the path and the target position and flags a new path. StartNextPath consumes that flag inside
 * Update, which calls it both before and after the per-state step, so a request made during the
 * step starts in the same frame. The step snaps idle or walking NPCs to terrain and walks them
 * horizontally. It integrates jumps and falls under the path graph's gravity, and HandleNextLink
 * picks the motion for each link as nodes are reached. Every step writes position and velocity
 * back to the NPC.
 */
using System;
using System.Xml.Serialization;

using log4net;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THWalkingLocomotorComponent : THLocomotorComponent
    {
        /// <summary>
        /// Taken from the path params and added to vertical velocity every jump frame; positive Y
        /// points down.
        /// </summary>
        float mGravity;
        /// <summary>
        /// Y where the current jump or fall began; used to end platform pass-through after a
        /// 16-unit drop.
        /// </summary>
        float mJumpStartY;
        /// <summary>
        /// Horizontal speed held for the whole jump; 0 means the JUMP step steers toward
        /// mNextPathPosition at walking speed instead.
        /// </summary>
        float mJumpXSpeed;
        /// <summary>
        /// Passed to jump collision so platforms are ignored until the NPC has dropped 16 units.
        /// </summary>
        bool mFallingThroughPlatform;
        /// <summary>
        /// True while moving upward; the JUMP step clears it on the first frame with downward
        /// velocity.
        /// </summary>
        bool mRising;
        THTileMapGroup mTileMapGroup;

        internal THWalkingLocomotorComponent(THAINPC npc, THMapObject mapObject,
            THLocomotorData locomotorData, ContentManager content, Vector2 position)
            : base(npc, mapObject, locomotorData, content, position)
        {
            // The path graph's params must be THWalkingPathParams, or the `as` cast yields null
            // and GetGravity throws.
            var walkingParams = mPathGraph.GetParams() as THWalkingPathParams;
            mGravity = walkingParams.GetGravity();
            mTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
        }

        internal override THPathFindingResults RequestLocomote(Vector2 locomoteTarget, out Vector2 closestPosition)
        {
            // Any previous locomotion is cancelled before the fields below are reset for the new
            // request.
            CancelLocomote();

            mIsLocomoting = true;
            mReachedTarget = false;
            mRequestedPosition = locomoteTarget;
            // Tile from position by dividing by 16 and truncating, e.g. (40, 70) gives (2.5,
            // 4.375), then tile (2, 4).
            mRequestedTile = (locomoteTarget / 16f).ToPoint();

            THPathFindingResults results;

            Vector2 sourcePosition = mNPC.GetPosition();
            Point sourceTile = (sourcePosition / 16f).ToPoint();

            // The NPC position may sit in open air above the ground, so the start tile moves down
            // to the first non-passable tile, which is the ground the path graph starts from. If no
            // filled tile lies below, it stops at the map's bottom row.
            while (sourceTile.Y < mTileMapGroup.mHeightTiles - 1 && mTileMapGroup.GetPassable(sourceTile.X, sourceTile.Y)) // Advance until the tile is filled
                sourceTile.Y++;

            // Seeds the start link with the ground tile so the search begins from it.
            mStartLink.mDestPoint = sourceTile;

            // The path finder fills mTargetTile and mPath; when the goal is not found, the target
            // position comes from mTargetTile.
            results = DalviLin.GetGameplay().GetPathManager().GetPathFinder().ComputeAStarPath(
                mPathGraph, mStartLink, mRequestedTile, out mTargetTile, ref mPath);

            if (!results.HasFlag(THPathFindingResults.GOAL_FOUND))
            {
                mPathFound = false;
                // E.g. tile (5, 3) gives (80, 48), and the line below moves it to (88, 48): the
                // tile's horizontal centre at its top edge.
                mTargetPosition = mTargetTile.ToVector2() * 16f;
                // Put it in the middle of the tile width
                mTargetPosition.X += 8f;
            }
            else
            {
                var locomoteBoundingRectangle = mNPC.GetLocalCollisionBounds().CreateBoundingRect();

                // The exact requested point is kept only when the NPC's local collision rectangle
                // can stand there; otherwise the target tile's centre is used.
                if (mTileMapGroup.GetStandable(mRequestedPosition, locomoteBoundingRectangle))
                    mTargetPosition = mRequestedPosition;
                else
                {
                    mTargetPosition = mTargetTile.ToVector2() * 16f;
                    // Put it in the middle of the tile width
                    mTargetPosition.X += 8f;
                }

                mPathFound = true;
            }

            mPath.Pop(); // First link is irrelevant
            mNewPathRequested = true;
            // Reports the chosen target, which can differ from the requested position.
            closestPosition = mTargetPosition;

            THDebug.Print("Requested locomote; sourcePos:" + sourcePosition + ", sourceTile:" + sourceTile +
                ", targetTile: " + mTargetTile);

            return results;
        }

        /// <summary>
        /// Runs only for a fresh request and restarts from the start link's tile. With links left,
        /// it takes the next link, except during a jump, where landing takes over. With no links
        /// and the NPC already at the requested X, locomotion ends. Otherwise the NPC walks
        /// straight toward the requested X at the start tile's height.
        /// </summary>
        protected override void StartNextPath()
        {
            if (mNewPathRequested)
            {
                mIsLocomoting = true;

                mNextPathTile = mStartLink.mDestPoint;
                mNextPathPosition = TilePositionToPixelPosition(mStartLink.mDestPoint);

                if (mPath.Count > 0)
                {
                    if (mNPC.GetState() != THAINPCState.JUMP)
                        HandleNextLink();
                }
                else if (THUtil.IsEqualFloat(mRequestedPosition.X, mNPC.GetPosition().X))
                {
                    mReachedTarget = true;
                    mIsLocomoting = false;

                    // A jumping NPC is not forced idle here; the landing code in the JUMP step
                    // handles it.
                    if (mNPC.GetState() != THAINPCState.JUMP)
                        EnterIdle();
                }
                else
                {
                    // Hero is above, try walking.
                    // No need to handle walking out of bounds, this specific
                    // situation is handled in THMoveToAction, after
                    // calling RequestLocomote() to a position above

                    mNextActualPosition = new Vector2(mRequestedPosition.X, mNextPathPosition.Y);
                    mTargetPosition = mNextActualPosition;

                    if (mNPC.GetState() != THAINPCState.JUMP)
                        EnterWalk();
                }

                // Cleared so the second StartNextPath call in Update does not restart the same
                // path.
                mNewPathRequested = false;
            }
        }

        /// <summary>
        /// Negative ySpeed means upward and triggers OnJump; zero or positive counts as a fall and
        /// triggers OnFall. Calls with (0, 0) are how walking off a ledge becomes a fall.
        /// </summary>
        void EnterJump(float xSpeed, float ySpeed, bool fallingThroughPlatform)
        {
            mFallingThroughPlatform = fallingThroughPlatform;

            mJumpStartY = mPosition.Y;

            mJumpXSpeed = xSpeed;
            mVelocity.X = xSpeed;

            mVelocity.Y = ySpeed;

            if (ySpeed < 0)
            {
                mRising = true;
                mNPC.OnJump();
            }
            else
            {
                mRising = false;
                mNPC.OnFall();
            }
        }

        void EnterWalk()
        {
            mNPC.OnWalk();
        }

        void EnterIdle()
        {
            mNPC.EnterIdle();
        }

        /// <summary>
        /// When the base accepts a next link, this chooses the motion for that link's type and
        /// returns true; otherwise it returns false and changes nothing here.
        /// </summary>
        protected override bool HandleNextLink()
        {
			if (base.HandleNextLink())
			{
				switch (mNextPathLink.mType)
				{
					case THPathLinkType.WALK:
						EnterWalk();
						break;

					case THPathLinkType.JUMP:

						var jump = mNextPathLink.mJumpTrajectory;

						var position = mNextPathPosition;

                        float time = 0;

						// Get Time

                        if (jump.mXSpeed != 0 &&
                            position.X != mPreviousPathPosition.X)
                        {
                            // Flight time from horizontal distance, e.g. 48 units at an xSpeed of
                            // 2 takes 24 frames.
                            time = (position.X - mPreviousPathPosition.X) / jump.mXSpeed;
                        }
                        else 
                        {
                            // For vertical-only jumps, flight time is the time to the apex (tTop)
                            // plus the free-fall time from the apex down to the target (tDrop =
                            // sqrt(2d/g)). E.g. start Y 100, height 18, target Y 96, start speed
                            // -3, gravity 0.25: tTop 12, apex 82, overshoot 14, tDrop about 10.6,
                            // time about 22.6.
                            float tTop = -jump.mStartYSpeed / mGravity;

                            float max = mPreviousPathPosition.Y - jump.mHeight;

                            float overShoot = position.Y - max;

                            float tDrop = 0;

                            // A target above the apex gives a negative overshoot, so no drop time
                            // is added.
                            if (overShoot >= 0)
                                tDrop = (float)Math.Sqrt(2 * overShoot / mGravity);

                            time = tTop + tDrop;
                        }

						// Check end position

                        var nextPathTile = mNextPathTile;

                        var collisionShape =
							mTileMapGroup.GetCollisionShape(nextPathTile.X, nextPathTile.Y);

                        // Landing height: the tile's Y, or for sloped LINE_FILLED tiles the
                        // segment's Y at the landing X.
                        float block = position.Y;

                        if (collisionShape == THTileCollisionShape.LINE_FILLED)
                        {
							var lineSegment =
								mTileMapGroup.GetLineSegment(nextPathTile.X, nextPathTile.Y);

                            THPhysics.ComputeLineSegmentY(
                                mNextActualPosition.X, ref lineSegment, ref block);
                        }

                        // Aims one unit above the surface.
                        block -= 1;

						// Solves y(t) = y0 + v·t + ½·g·t² for v. E.g. a rise of 20 units (block -
						// y0 = -20) over 20 frames with gravity 0.25 gives -1 - 2.5 = -3.5.
						float ySpeed = (block - mPosition.Y) / time - 0.5f * mGravity * time;

                        // Horizontal speed that covers the horizontal distance in the same flight
                        // time.
                        float xSpeed = (mNextActualPosition.X - mPreviousPathPosition.X) / time;

                        // A zero flight time produces infinite or NaN speeds; this is only logged,
                        // and the jump is still entered.
                        if (float.IsInfinity(xSpeed) || float.IsNaN(xSpeed) ||
                            float.IsInfinity(ySpeed) || float.IsNaN(ySpeed))
                        {
                            THDebug.Print("Bad speed");
                        }

                        EnterJump(xSpeed, ySpeed, false);

						// Forces the rising state whatever the sign of ySpeed, so the JUMP step's
						// apex check runs for this jump.
						mRising = true;

						break;

					case THPathLinkType.FALL_THROUGH_PLATFORM:

						mNextActualPosition = mNextPathPosition;

						// Drops from rest with platform pass-through on, so the NPC sinks through
						// the platform it stands on.
						EnterJump(0, 0, true);

						break;

					case THPathLinkType.FALL_OFF_EDGE:

						mNextActualPosition = mNextPathPosition;

						// No jump is entered; the WALK step finds no terrain past the edge and
						// starts the fall itself.
						EnterWalk();

						break;
				}

				return true;
			}
            else
            {
                return false;
            }
        }

        internal override void Update(float elapsedFrames)
        {
            // Re-reads the NPC position because other code may have moved the NPC since the last
            // step.
            mPosition = mNPC.GetPosition();

            if (mNewPathRequested)
                StartNextPath();

            UpdateInternal(elapsedFrames);

            if (mNewPathRequested)
                StartNextPath();
        }

        void UpdateInternal(float elapsedFrames)
        {
            // During knockback the NPC moves itself, and no locomotion runs.
            if (mNPC.IsInKnockback())
            {
                var knockbackState = mNPC.GetState();

                mNPC.UpdateWalkingKnockback(elapsedFrames, false);
            }
            else
            {
            // Get next position if needed

			switch (mNPC.GetState())
			{
				case THAINPCState.IDLE:
				case THAINPCState.ACTION:

                    // If the NPC is idle elevate until we hit something

                    var collidable = mNPC.GetLocalCollisionBounds();

                    var boundingRectangle = collidable.CreateBoundingRect();

                    int direction;

                    // When no terrain is found under the NPC, it falls from rest, and the step
                    // re-runs so the fall is processed this frame if OnFall switched the NPC to
                    // JUMP.
                    bool hitSomething =
                        THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),
                            ref mPosition, boundingRectangle, true, true,
                            out direction);

                    if(!hitSomething)
                    {
                        EnterJump(0, 0, false);
                        UpdateInternal(elapsedFrames);
                        return;
                    }

					break;

				case THAINPCState.WALK:

					// Stopping locomotion goes idle, but the rest of the walk step still runs this
					// frame.
					if (!mIsLocomoting)
					{
						EnterIdle();
					}

					// The tolerance is the distance covered this frame, e.g. speed 1.5 over 2
					// frames counts anything within 3 units as reaching the node.
					if ((THUtil.IsEqualFloat(mNextActualPosition.X, mPosition.X, mCurrentSpeed * elapsedFrames)))
					{
						// Got the node position
                        if ((mNextActualPosition.Y - mPosition.Y < 16f) && HandleNextLink())
						{
							// Handled the node started to walk over onto the next node
							UpdateInternal(elapsedFrames);
							// The node is only taken while it lies less than one tile below; the
							// step re-runs so the new link's motion starts this frame.
							break;
						}
					}

                    collidable = mNPC.GetLocalCollisionBounds();
                    var selfRectangle = collidable.CreateBoundingRect();

                    // Walking off a ledge: with no terrain under the NPC, it falls from rest.
                    if (!THRectanglePhysics.ElevateToTerrain(DalviLin.GetGameplay().GetCurrentRoom(),
                        ref mPosition, selfRectangle, true, true,
                        out direction))
                    {
                        EnterJump(0, 0, false);
                        UpdateInternal(elapsedFrames);
                        return;
                    }
                    else
                    {
                        // Grounded, so vertical velocity is cleared before the horizontal move.
                        mVelocity.Y = 0;

                        // At exactly the node's X, the previous horizontal velocity is kept.
                        if (mNextActualPosition.X > mPosition.X)
                        {
                            mNPC.SetFacing(THFacingDirs.Right);
                            mVelocity.X = mCurrentSpeed;
                        }
                        else if (mNextActualPosition.X < mPosition.X)
                        {
                            mNPC.SetFacing(THFacingDirs.Left);
                            mVelocity.X = -mCurrentSpeed;
                        }

                        THCollisionResults results;

                        // Resolves the horizontal move against the tile map, and the resolved
                        // position and velocity replace the intended ones.
                        THRectanglePhysics.ComputeCollision(
                            DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                mPosition, selfRectangle,
                                mVelocity, elapsedFrames, true,
                                out results);

                        mPosition = results.mNewPosition;
                        mVelocity = results.mNewVelocity;
                    }

                    // Both are written back to the NPC, which is the source read at the start of
                    // the next Update.
                    mNPC.SetPosition(mPosition);
                    mNPC.SetVelocity(mVelocity);


					break;

				case THAINPCState.JUMP:

					if (mRising)
					{
						// Apex: the first frame with downward velocity ends rising and restarts
						// the fall from zero vertical speed.
						if (mVelocity.Y > 0)
						{
							// Stop rising
							mNPC.OnFall();
							mRising = false;
							mVelocity.Y = 0;
						}
					}

					// Update Gravity
					mVelocity.Y += mGravity * elapsedFrames;

					// Update Motion		
					mVelocity.X = mJumpXSpeed;

					// Jumps without a set horizontal speed steer toward the next path node at
					// walking speed and stop within one frame's travel plus 0.5.
					if (mJumpXSpeed == 0)
					{
						if ((THUtil.IsEqualFloat(mNextPathPosition.X, mPosition.X, mCurrentSpeed * elapsedFrames + 0.5f)))
						{
							mVelocity.X = 0;
						}
						else
						{
							if (mNextPathPosition.X > mPosition.X)
							{
								mVelocity.X = mCurrentSpeed;
							}
							else
							{
								mVelocity.X = -mCurrentSpeed;
							}
						}
					}
                    
					// Caps falling speed at 5 units per frame.
					if (mVelocity.Y > 5)
                        mVelocity.Y = 5;

					// Update Facing Direction
					if (mVelocity.X > 0)
					{
						mNPC.SetFacing(THFacingDirs.Right);
					}
					else if (mVelocity.X < 0)
					{
						mNPC.SetFacing(THFacingDirs.Left);
					}


					// Do Collision
					THCollisionResults collisionResult;
					// Saved so a blocked move can be retried from the starting Y.
					Vector2 old = mPosition;
					Vector2 oldVelocity = mVelocity;

					var cachedCollidable = mNPC.GetLocalCollisionBounds();

					THRectanglePhysics.ComputeCollision(
							DalviLin.GetGameplay().GetCurrentTileMapGroup(),
							mPosition,
							cachedCollidable.CreateBoundingRect(),
							oldVelocity,
							elapsedFrames,
							false,
							mFallingThroughPlatform,
							out collisionResult);
						
					mPosition = collisionResult.mNewPosition;
					mVelocity = collisionResult.mNewVelocity;

					// When the NPC hits a ceiling and a wall at once, it retries from the old Y
					// with no horizontal velocity. It keeps the X from the first pass, so it moves
					// only vertically instead of sticking.
					if (((collisionResult.mCollisionDirs & THCollisionDirs.Top) != 0) 
					    && ((collisionResult.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0))
					{
						// Hit head and something else

						// Try part in x then in y
						oldVelocity.X = 0;

						mPosition.Y = old.Y;

						THRectanglePhysics.ComputeCollision(
							DalviLin.GetGameplay().GetCurrentTileMapGroup(),
							mPosition,
							cachedCollidable.CreateBoundingRect(),
								oldVelocity, elapsedFrames, false,
							mFallingThroughPlatform,
							out collisionResult);						

						mPosition = collisionResult.mNewPosition;
						mVelocity = collisionResult.mNewVelocity;
					}

					mNPC.SetPosition(mPosition);
					mNPC.SetVelocity(mVelocity);

					if (mFallingThroughPlatform)
					{
                        // After dropping one tile (16 units) below the jump start, platforms
                        // become solid again.
                        if (mPosition.Y - mJumpStartY >= 16f)      
						{
							mFallingThroughPlatform = false;
						}
					}

					// Landing checks horizontal arrival with a tolerance of this frame's
					// horizontal travel plus 0.5. At the node, a locomoting NPC takes the next
					// link and re-runs the step, while a finished NPC goes idle. Short of the
					// node, the NPC resumes walking.
					if ((collisionResult.mCollisionDirs & THCollisionDirs.Bottom) != 0)
					{
						// Landed
						mNPC.OnLand();

						float absoluteMomentum = Math.Abs(mVelocity.X);

						
						if ((THUtil.IsEqualFloat(mNextActualPosition.X, mPosition.X, absoluteMomentum * elapsedFrames + 0.5f)))
						{
							if (mIsLocomoting)
							{
								// If locomoting call next link
								if (HandleNextLink())
								{
									UpdateInternal(elapsedFrames);
								}
							}
							else
							{
								// When done locomoting
								EnterIdle();                                
							}
						}
						else
						{
							// If not locomoting keep walking
							EnterWalk();
						}
					}
					break;

				// Flying NPCs get no movement from this component.
				case THAINPCState.FLY:

					break;
            }
            }
        }
    }
}
