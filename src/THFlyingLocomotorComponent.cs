/*
 * Moves a flying NPC along Theta* paths through the room's path graph. It steers in straight lines
 * between tile centres and resolves each step against tile collision. RequestLocomote computes the
 * path and the final target, but only sets mNewPathRequested, so waypoint setup happens later in
 * StartNextPath during Update. Update runs StartNextPath, then UpdateInternal, which moves the NPC
 * only in the FLY state and calls HandleNextLink as each waypoint comes within one frame's travel,
 * then StartNextPath again. Position is read from the NPC at the start of each update and written
 * back after each move.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THFlyingLocomotorComponent : THLocomotorComponent
    {
        /// <summary>
        /// The tile map group current at construction. RequestLocomote uses it for flyability
        /// checks, while the per-frame collision query fetches the current group afresh.
        /// </summary>
        private THTileMapGroup mTileMapGroup;

		internal THFlyingLocomotorComponent(THAINPC npc, THMapObject mapObject, THLocomotorData locomotorData,
            ContentManager content, Vector2 position)
            : base(npc, mapObject, locomotorData, content, position)
        {
            // Flying NPCs spawn at the centre of their map object's bounds rather than at the
            // passed position, and the NPC is moved there to match.
            mPosition = mapObject.GetBounds().Center;
            npc.SetPosition(mPosition);
			mPathGraph.GetParams();

			mTileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
        }

		internal override THPathFindingResults RequestLocomote(Vector2 locomoteTarget, out Vector2 closestPosition)
		{
            // Any path in progress is dropped first, so a new request always replaces the old one.
            CancelLocomote();
            mIsLocomoting = true;
            
            mReachedTarget = false;
            mRequestedPosition = locomoteTarget;
            // Tile coordinates are pixel coordinates divided by the 16-pixel tile size, then
            // converted to integers; for example, (70, 33) gives tile (4, 2).
            mRequestedTile = (locomoteTarget / 16f).ToPoint();

            THPathFindingResults pathFindingResult;

            Vector2 sourcePos = mNPC.GetPosition();
			Point sourceTile = (sourcePos / 16f).ToPoint();
            RectangleF charBounds = mNPC.GetLocalCollisionBounds().CreateBoundingRect();

			// If the NPC's own tile isn't in the graph, or its collision box can't fly there, the
			// search starts from a neighbouring flyable tile instead.
			if (!mPathGraph.Contains(sourceTile) || !mTileMapGroup.GetFlyable(sourcePos, charBounds))
            {
                THDebug.Print("RequestLocomote:  Starting position " + sourcePos + " is not in the graph or is not flyable.");
                sourceTile = mPathGraph.FindAdjacentFlyableTile(sourceTile);
                THDebug.Print("RequestLocomote:  Moved over to " + sourceTile);
            }
            
            // The shared start link carries the source tile into the path finder and later seeds
            // the first waypoint in StartNextPath.
            mStartLink.mDestPoint = sourceTile;

			// Fills mPath with the links to follow and writes the tile the search could reach into
			// mTargetTile.
			pathFindingResult = DalviLin.GetGameplay().GetPathManager().GetPathFinder().ComputeThetaStarPath(mPathGraph, mStartLink, mRequestedTile,  out mTargetTile, ref mPath, mPathGraph.GetCharTileBounds());

		    if (pathFindingResult.HasFlag(THPathFindingResults.GOAL_FOUND))
		    {
		        // When the goal is reachable, the NPC aims at the exact requested pixel if its box
		        // fits there; otherwise it aims at the centre of the reached tile.
		        if (mTileMapGroup.GetFlyable(mRequestedPosition, charBounds))
		        {
		            mTargetPosition = mRequestedPosition;
                    THDebug.Print("Goal found and requested position is flyable.  Setting target position to requested position, " + mTargetPosition);
		        }
		        else
		        {
            		mTargetPosition = TilePositionToPixelPosition(mTargetTile);
                    THDebug.Print("Goal found and requested position not flyable.  Setting target tile to " + mTargetTile + ", target position to " + mTargetPosition);
		        }
       
                mPathFound = true;
            }
			else
			{
                mPathFound = false;

                // Without a full path, the target is the centre of the tile the path finder
                // reports, and that point is what the caller receives as the closest position.
                mTargetPosition = TilePositionToPixelPosition(mTargetTile);
                THDebug.Print("Goal not found.  Setting target tile to " + mTargetTile + ", target position to " + mTargetPosition);
			}
            
            // The top link is discarded here; StartNextPath takes the first waypoint from
            // mStartLink's tile instead.
            mPath.Pop();

            // Waypoint setup is deferred to StartNextPath on the next Update.
            mNewPathRequested = true;

			closestPosition = mTargetPosition;
            THDebug.Print("FlyingLocomotor.Requested locomote; sourcePos:" + sourcePos + ", sourceTile:" + sourceTile+ ", requestedTile: " + mRequestedTile + ", targetTile: " + mTargetTile );
            return pathFindingResult;
        }

        protected override void StartNextPath()
        {
            // Acts once per request: the flag is cleared at the end, so later calls do nothing
            // until RequestLocomote sets it again.
            if (mNewPathRequested)
            {
                mIsLocomoting = true;
                mNextPathTile = mStartLink.mDestPoint;
                mNextPathPosition = TilePositionToPixelPosition(mStartLink.mDestPoint);

                // With links left, HandleNextLink pops the next one as the first waypoint to steer
                // to.
                if (mPath.Count > 0)
                {
                    HandleNextLink();
                }
                else
                {
                    // An empty path with the NPC already on the requested spot ends locomotion
                    // immediately.
                    if(THUtil.IsEqualVector2(mRequestedPosition, mNPC.GetPosition()))
                    {
                        mReachedTarget = true;
                        mIsLocomoting = false;
                        EnterIdle();
                    }
                    else
                    {
                        // Otherwise the NPC flies straight at the requested position, with no
                        // intermediate waypoints.
                        mNextActualPosition = new Vector2(mRequestedPosition.X, mRequestedPosition.Y);
                        mTargetPosition = mNextActualPosition;

						EnterFly();                        
                    }
                }

                mNewPathRequested = false;
            }
        }

		private void EnterFly()
		{
            mNPC.OnFly();
		}

		private void EnterIdle()
		{
            mNPC.EnterIdle();
		}

		/// <summary>
		/// Extends the base step: a newly taken FLY link puts the NPC into its flying state. The
		/// return value is the base's, true only when a link was taken.
		/// </summary>
		protected override bool HandleNextLink()
        {
            if (base.HandleNextLink())
            {
                THPathLinkType pathType = mNextPathLink.mType;

                if(pathType == THPathLinkType.FLY)
                {
                    EnterFly();
                }
                
                return true;
            }
            else
            {
                return false;
            }
        }

		/// <summary>
		/// Uses the tile centre on both axes, whereas the base uses the tile's top edge for Y. Tile
		/// (3, 5) maps to (56, 88).
		/// </summary>
		internal override Vector2 TilePositionToPixelPosition(Point tilePos)
		{
			return new Vector2((float)(tilePos.X * 16 + 8), (float)(tilePos.Y * 16 + 8));
        }

		internal override void Update(float elapsedFrames)
        {
            mPosition = mNPC.GetPosition();

            // StartNextPath runs both before and after movement, so a request made during
            // UpdateInternal is set up within the same frame instead of waiting for the next one.
            if( mNewPathRequested )
            {                
                StartNextPath();
            }
            UpdateInternal(elapsedFrames);
            if( mNewPathRequested )
            {                
                StartNextPath();
            }
        }

        private void UpdateInternal(float elapsedFrames)
        {
			// While the NPC is stunned by damage, it moves only by knockback and no path steering
			// happens.
			if (mNPC.GetDamageStunFrames() > 0)
			{
                mNPC.UpdateFlyingKnockback(elapsedFrames, false, false);
				return;
			}
            
            THAINPCState state = mNPC.GetState();
			switch (state)
			{
                // Only FLY moves the NPC here; the other listed states leave position alone.
                case THAINPCState.IDLE:
                case THAINPCState.WALK:
                case THAINPCState.ACTION:
                    break;
                case THAINPCState.FLY:
				{
                    if(mIsLocomoting == false)
                    {
                        EnterIdle();
                    }

					Vector2 toNext = mNextActualPosition - mPosition;
					float toNextLength = toNext.Length();
					
                    // Coming within one frame's travel of the waypoint counts as arriving. If
                    // another link was taken, the update repeats toward the new waypoint, so
                    // several short links can be consumed in a single frame.
                    if(toNextLength <= mCurrentSpeed && HandleNextLink())
                    {
                        // Continue updating node traversal, this frame may have enough time
                        // to turn toward a new one.
						UpdateInternal(elapsedFrames);
						return;
                    }

                    // Facing is re-evaluated at most once per BASE_TURN_FRAMES (20) elapsed
                    // frames, and stays unchanged when the waypoint is directly above or below.
                    mTurnFrames -= elapsedFrames;
                    if( mTurnFrames < 0f )
                    {
                        mTurnFrames = BASE_TURN_FRAMES;
                        if( toNext.X > 0 )
                        {
                            mNPC.SetFacing(THFacingDirs.Right);
                        }
                        else if( toNext.X < 0 )
                        {
                            mNPC.SetFacing(THFacingDirs.Left);
                        }
                    }

                    // A zero distance would divide by zero when normalising, so the NPC doesn't
                    // move that frame.
                    if( toNextLength != 0 )
                    {
                        Vector2 unitDir = toNext / toNextLength;
					    RectangleF collisionRect = mNPC.GetLocalCollisionBounds().CreateBoundingRect();

                        mVelocity = unitDir * mCurrentSpeed;

						THCollisionResults collisionResults;
                        bool checkDownFirst = false;
						bool checkUpLast = true;
                        // The collision query moves the box by the velocity over the elapsed
                        // frames against the current tile map, and returns an adjusted position
                        // and velocity that are written back to the NPC.
                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition, collisionRect, mVelocity, elapsedFrames, checkDownFirst, checkUpLast, out collisionResults);

					    mPosition = collisionResults.mNewPosition;
					    mVelocity = collisionResults.mNewVelocity;
                        
					    mNPC.SetPosition(mPosition);
                        mNPC.SetVelocity(mVelocity);
                    }
				}break;
			}
        }

        /// <summary>
        /// Debug drawing of the remaining path. Each link becomes a blue line from the previous
        /// link's tile point, made from a blank texture stretched to the segment length and one
        /// pixel thick, with a red 4x4 square at the segment start. Points are offset by 8 on both
        /// axes to match this class's tile centres.
        /// </summary>
        internal override void DrawPath(SpriteBatch spriteBatch)
        {
            Texture2D blankTex = DalviLin.mGraphics.GetBlankTexture();
            if( mPath.Count == 0 )
            {
                return;
            }
            Point lastPoint = mPath.Peek().mDestPoint;
            foreach( THPathLink pathLink in mPath )
            {
                Point thisPoint = pathLink.mDestPoint;
                Vector2 end = thisPoint.ToVector2() * 16.0f;
                end.X += 8;
                end.Y += 8;
                Vector2 start = lastPoint.ToVector2() * 16.0f;
                start.X += 8;
                start.Y += 8;
                Vector2 vec = end - start;
                Vector2 mid = start + vec * 0.5f;
                float distance = vec.Length();
                float angle = THUtil.GetAngleFromVector( vec / distance );
                Vector2 origin = blankTex.Bounds.Center.ToVector2();
                Vector2 scale = new Vector2( distance / blankTex.Bounds.Width, 1.0f / blankTex.Bounds.Height ) ;
                spriteBatch.Draw( blankTex, mid, null, Color.Blue, angle, origin, scale, SpriteEffects.None, 0.0f );
                Rectangle r = new Rectangle( (int)start.X - 2, (int)start.Y - 2, 4, 4 );
                spriteBatch.Draw( blankTex, r, null, Color.Red );
                lastPoint = thisPoint;
            }
        }
    }
}
