/*
 * Base locomotion state for AI NPCs. It holds the path graph for the NPC's locomotor data, the
 * stack of path links still to follow, the current and previous waypoints, and the current speed.
 * Subclasses override RequestLocomote to fill mPath and set mNewPathRequested, StartNextPath to
 * consume that request, and Update to move the NPC; the base versions do nothing. HandleNextLink
 * is the shared step that pops the next link when a waypoint is reached and notifies the NPC when
 * none remain. The class also offers tile searches for standable, flyable and firing positions,
 * all on 16-pixel tiles using the character's tile bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THLocomotorComponent
    {
        protected THAINPC mNPC;
        /// <summary>
        /// Graph matching this locomotor's data, taken from the room current at construction.
        /// </summary>
        protected THPathGraph mPathGraph;
        protected THLocomotorData mLocomotorData;

        protected Vector2 mPosition;
        protected Vector2 mVelocity;
        /// <summary>
        /// mRequestedPosition is what the caller asked for; mTargetPosition is where the NPC will
        /// really stop, which differs when the requested spot isn't usable or reachable.
        /// </summary>
        protected Vector2 mRequestedPosition;
        protected Point mRequestedTile;
        protected Point mTargetTile;
        protected Vector2 mTargetPosition;
       
        protected THPathLink mNextPathLink;
        protected THPathLink mPreviousPathLink;

        /// <summary>
        /// The point actually steered to. It is the next link's tile position, except on the last
        /// link, where it is mTargetPosition.
        /// </summary>
        protected Vector2 mNextActualPosition;
        protected Vector2 mNextPathPosition;
        protected Point mNextPathTile;
        
        protected Vector2 mPreviousPathPosition;
        protected Point mPreviousPathTile;

        protected float mCurrentSpeed;
        protected THLocomotorSpeedCategory mSpeedCategory;

        /// <summary>
        /// A reused START link whose destination RequestLocomote overwrites with the source tile on
        /// each request.
        /// </summary>
        protected THPathLink mStartLink;

        protected bool mReachedTarget;
        protected bool mIsLocomoting;
        protected bool mNewPathRequested;

        /// <summary>
        /// The top of the stack is the next link to follow.
        /// </summary>
        protected Stack<THPathLink> mPath = new Stack<THPathLink>(40);
        protected bool mPathFound = true;

        /// <summary>
        /// Countdown length between facing updates, used by subclasses through mTurnFrames.
        /// </summary>
        protected const float BASE_TURN_FRAMES = 20;
        protected float mTurnFrames;

		internal THLocomotorComponent(THAINPC npc, THMapObject mapObject, THLocomotorData locomotorData,
            ContentManager content, Vector2 position)
        {
            mNPC = npc;

            mLocomotorData = locomotorData;
            mPosition = position;
			mPathGraph = DalviLin.GetGameplay().GetCurrentRoom().GetPathGraph(locomotorData);
            mStartLink = new THPathLink(Point.Zero, Point.Zero, THPathLinkType.START, 0);

            SetSpeed(locomotorData.mBaseSpeed);
            // A null map object leaves facing unchanged; otherwise, a horizontal flip means facing
            // left.
            if (mapObject != null)
            {
				if (mapObject.mFlipH)
                {
                    npc.SetFacing(THFacingDirs.Left);
				}
				else
				{
					npc.SetFacing(THFacingDirs.Right);
				}
            }
        }

		internal THPathGraph GetPathGraph()
		{
			return mPathGraph;
		}
        
        /// <summary>
        /// Default for locomotors without path finding: reports NONE and a zero closest position,
        /// and nothing moves.
        /// </summary>
        internal virtual THPathFindingResults RequestLocomote(Vector2 locomoteTarget, out Vector2 closestPosition)
        {
			closestPosition = Vector2.Zero;
			return THPathFindingResults.NONE;
        }

		internal virtual void OnCollisionChanged()
	    {
	    }

        /// <summary>
        /// Stops motion and clears any pending request, so StartNextPath won't restart it. The
        /// abandoned link is kept as the previous link.
        /// </summary>
        internal void CancelLocomote()
        {
            mIsLocomoting = false;
            mPath.Clear();
            mPreviousPathLink = mNextPathLink;
            mNextPathLink = null;
            mNewPathRequested = false;
        }

        protected virtual void StartNextPath()
        {
            
        }

        protected virtual bool HandleNextLink()
        {
            // Does nothing unless locomoting, so a cancelled path is never advanced.
            if( mIsLocomoting == false )
            {
                return false;
            }

            // The waypoint just reached becomes the previous one before the next is chosen.
            mPreviousPathPosition = mNextPathPosition;
            mPreviousPathTile = mNextPathTile;

            if (mPath.Count > 0)
            {
                mPreviousPathLink = mNextPathLink;
                mNextPathLink = mPath.Pop();
				mNextPathTile = mNextPathLink.mDestPoint;
				mNextPathPosition = TilePositionToPixelPosition(mNextPathLink.mDestPoint);

                if (mNextPathTile == mPreviousPathTile)
                {
                    THDebug.Print("Next node == previous; bad.");
                }

                // On the final link, the NPC steers to mTargetPosition, which may be an exact
                // pixel position rather than the link's tile position.
                if( mPath.Count == 0 )
                {
                    mNextActualPosition = mTargetPosition;
                }
                else
                {
                    mNextActualPosition = mNextPathPosition;
                }
            }
            else
            {
                // No links are left, so the journey is over and the NPC is told the target
                // position.
                mPreviousPathLink = mNextPathLink;
                mNextPathLink = null;

                mReachedTarget = true;
                mNPC.OnReachedLocomoteTarget(mTargetPosition);
            }

            // True only when a new link was taken, so callers can keep stepping while it returns
            // true.
            return mNextPathLink != null;
        }

		/// <summary>
		/// Uses the horizontal centre and the top edge of the tile; for example, tile (3, 5) gives
		/// (56, 80).
		/// </summary>
		internal virtual Vector2 TilePositionToPixelPosition(Point tilePos)
        {
			return new Vector2((float)(tilePos.X * 16 + 8), 
                               (float)(tilePos.Y * 16));
        }

        internal virtual Vector2 TilePositionToPixelPosition(int x, int y)
        {
            return new Vector2((float)(x * 16 + 8),
                               (float)(y * 16));
        }
    
        internal void SetSpeed( float speed )
        {
            mCurrentSpeed = speed;
        }

        internal float GetSpeed()
        {
            return mCurrentSpeed;
        }

        /// <summary>
        /// A category outside the three listed leaves the speed unchanged, but is still stored.
        /// </summary>
        internal void SetSpeedCategory(THLocomotorSpeedCategory speed)
        {
            switch(speed)
            {
                case THLocomotorSpeedCategory.BASE:
                    SetSpeed( mLocomotorData.mBaseSpeed );
                break;
                case THLocomotorSpeedCategory.MAX:
                    SetSpeed( mLocomotorData.mMaxSpeed );
                break;
                case THLocomotorSpeedCategory.SNEAK:
                    SetSpeed( mLocomotorData.mSneakSpeed );
                break;
            }
            mSpeedCategory = speed;
        }
        
        internal THLocomotorSpeedCategory GetSpeedCategory()
        {
            return mSpeedCategory;
        }

        /// <summary>
        /// If the tile under position isn't standable for the character's tile bounds, tries tiles
        /// 1 to range below and above, checking below first at each distance. A hit moves Y to that
        /// tile's top edge and keeps X. If nothing is found, or the start is already standable,
        /// position is returned unchanged. For example, (40, 100) is tile (2, 6); if (2, 7) is
        /// standable, the result is (40, 112).
        /// </summary>
        internal Vector2 FindFirstStandablePositionAboveOrBelow(Vector2 position, int range)
        {
			Point tilePos = (position / 16f).ToPoint();
			Rectangle charTileBounds = mPathGraph.GetCharTileBounds();
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

            if( tileMapGroup.GetStandable( tilePos.X, tilePos.Y, charTileBounds) == false )
            {
                for( int i = 1; i <= range; ++i )
                {
					if (tileMapGroup.GetStandable(tilePos.X, tilePos.Y + i, charTileBounds))
					{
						tilePos.Y += i;
                        position.Y = tilePos.Y * 16;
                        break;
					}
					else if (tileMapGroup.GetStandable(tilePos.X, tilePos.Y - i, charTileBounds))
                    {
                        tilePos.Y -= i;
                        position.Y = tilePos.Y * 16;
                        break;
                    }

                }
            }

            return position;
        }

		/// <summary>
		/// The same search, but downward only, so it never lifts the position.
		/// </summary>
		internal Vector2 FindFirstStandablePositionAtOrBelow(Vector2 position, int range)
		{
			Point tilePos = (position / 16f).ToPoint();
			Rectangle charTileBounds = mPathGraph.GetCharTileBounds();
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

			if (tileMapGroup.GetStandable(tilePos.X, tilePos.Y, charTileBounds) == false)
			{
				for (int i = 1; i <= range; ++i)
				{
					if (tileMapGroup.GetStandable(tilePos.X, tilePos.Y + i, charTileBounds))
					{
						tilePos.Y += i;
						position.Y = tilePos.Y * 16;
						break;
					}
				}
			}

			return position;
		}

		/// <summary>
		/// Looks for a standable point inside searchBounds from which the ranged-attack range check
		/// passes. The starting position is accepted as is when it qualifies. Otherwise every tile
		/// in the bounds is tested, and the qualifying tile nearest in tile distance wins. Returns
		/// false, with result left at position, when nothing qualifies.
		/// </summary>
		internal bool FindNearestStandablePositionInRange(Vector2 position, RectangleF searchBounds, Vector2 localMuzzlePos, float minRange, float maxRange, float minTurretAngle, float maxTurretAngle, THFacingDirs facing, out Vector2 result)
		{
            result = position;
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
			Point tilePos = (position / 16f).ToPoint();
			Rectangle charTileBounds = mPathGraph.GetCharTileBounds();

			if (searchBounds.Contains(position) &&
			    tileMapGroup.GetStandable(tilePos.X, tilePos.Y, charTileBounds) &&
                THAIRangedAttackAction.IsInRange(mNPC, position, localMuzzlePos, minRange, maxRange, minTurretAngle, maxTurretAngle, facing))
            {
                return true;
            }
            
			Rectangle searchTileBounds = THUtil.PixelBoundsToTileBounds((Rectangle)searchBounds);

			float bestDistSquared = float.MaxValue;

			int xStart;
			int xEnd;
            int xAdv;
			// The scan starts from the side of the bounds nearer the start tile, and since only
			// strictly closer tiles replace the best, ties go to the tile met first. For example,
			// with tile columns 10 to 19 and start column 18, x runs from 19 down to 10.
			if (tilePos.X <= searchTileBounds.Center.X)
			{
				xStart = searchTileBounds.Left;
				xEnd = searchTileBounds.Right;
                xAdv = 1;
			}
			else
			{
                xStart = searchTileBounds.Right - 1;
                xEnd = searchTileBounds.Left - 1;
                xAdv = -1;
			}

			int yStart;
			int yEnd;
            int yAdv;
			if (tilePos.Y <= searchTileBounds.Center.Y)
			{
                yStart = searchTileBounds.Top;
				yEnd = searchTileBounds.Bottom;
                yAdv = 1;
			}
			else
			{
				yStart = searchTileBounds.Bottom - 1;
                yEnd = searchTileBounds.Top - 1;
                yAdv = -1;
			}

			bool result_is_new = false;
            for( int y = yStart; y != yEnd; y+= yAdv )
            {
                for (int x = xStart; x != xEnd; x += xAdv)
                {
                    float dx = x - tilePos.X;
                    float dy = y - tilePos.Y;
                    float distSquared = dx * dx + dy * dy;
                    // Distance is compared before the costlier standable and range checks, so
                    // tiles no closer than the current best are skipped.
                    if (distSquared < bestDistSquared)
                    {
						if (tileMapGroup.GetStandable(x, y, charTileBounds))
						{
							// Candidates use the same convention as TilePositionToPixelPosition:
							// tile X centre and tile top edge.
							Vector2 pos = TilePositionToPixelPosition(x, y);
                            if (searchBounds.Contains(pos) &&
                                THAIRangedAttackAction.IsInRange(mNPC, pos, localMuzzlePos, minRange, maxRange, minTurretAngle, maxTurretAngle, facing))
                            {
                                bestDistSquared = distSquared;
                                result = pos;
								result_is_new = true;
							}
						}
                    }
                }
            }
			return result_is_new;
		}

		/// <summary>
		/// Checks flyability for the tile containing position, using the character's tile bounds.
		/// </summary>
		internal bool GetFlyable(Vector2 position)
		{
			Point tilePos = (position / 16f).ToPoint();
			Rectangle charTileBounds = mPathGraph.GetCharTileBounds();
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

			return tileMapGroup.GetFlyable(tilePos.X, tilePos.Y, charTileBounds);
		}

		/// <summary>
		/// The same below-then-above search as the standable version, but for flyable tiles; on a
		/// hit, Y snaps to the tile's top edge.
		/// </summary>
		internal Vector2 FindFirstFlyablePositionAboveOrBelow(Vector2 position, int range)
		{
			Point tilePos = (position / 16f).ToPoint();
			Rectangle charTileBounds = mPathGraph.GetCharTileBounds();
			THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

			if (tileMapGroup.GetFlyable(tilePos.X, tilePos.Y, charTileBounds) == false)
			{
				for (int i = 1; i <= range; ++i)
				{
					if (tileMapGroup.GetFlyable(tilePos.X, tilePos.Y + i, charTileBounds))
					{
						tilePos.Y += i;
						position.Y = tilePos.Y * 16;
						break;
					}
					else if (tileMapGroup.GetFlyable(tilePos.X, tilePos.Y - i, charTileBounds))
					{
						tilePos.Y -= i;
						position.Y = tilePos.Y * 16;
						break;
					}

				}
			}

			return position;
		}

		internal virtual void Update(float elapsedFrames)
        {
        }

        internal void Draw(SpriteBatch spriteBatch, THCamera camera)
        {
        }

        /// <summary>
        /// Debug drawing of the remaining path as blue segments with a red square at each start. X
        /// is offset by 8 and Y stays at the tile top, matching the base tile-to-pixel conversion.
        /// </summary>
        internal virtual void DrawPath(SpriteBatch spriteBatch)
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
                Vector2 start = lastPoint.ToVector2() * 16.0f;
                start.X += 8;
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
