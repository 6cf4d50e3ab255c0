/*
 * Builds and maintains, for one room and one character's size and jump ability, a map from each
 * standable tile to the links a character can follow from it. Links cover walking to adjacent
 * tiles, falling off edges or through platforms, and jumps taken from the lookup table in the
 * params. The constructor converts the character's local bounds into tile bounds and then fills in
 * every standable tile of the room. OnCollisionChanged rebuilds only the tiles whose links could
 * reach a changed area. ComputeNeighbors combines walk and fall links with jump links, checking
 * each candidate arc against the room's tiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    // this class is for managing character specific pathfinding information in relation to a specific room.
    class THWalkingPathGraph : THPathGraph
    {
        #region Type Declarations

        /// <summary>
        /// Result of checking the tile beside a standing tile. NOT_WALKABLE blocks movement, and
        /// TILE_ABOVE_IS_SLOPE means stepping up one row onto a gentle slope. WALKABLE means the
        /// solid tile itself can be stood on, and OPEN means the tile is passable, so the character
        /// falls from there.
        /// </summary>
        internal enum THWalkability
        {
            NOT_WALKABLE,
            TILE_ABOVE_IS_SLOPE,
            WALKABLE,
            OPEN,
        }

        #endregion

        /// <summary>
        /// Same object as the base params, kept with its walking type for jump table access.
        /// </summary>
        protected THWalkingPathParams mWalkingPathParams;

        // extents in which jumps can affect pathfinding
        protected int mJumpWidthTilesAffected;
        /// <summary>
        /// Upward reach of a jump in tiles, used to widen the rebuild region when collision
        /// changes.
        /// </summary>
        protected int mJumpHeightTilesAffected;
        /// <summary>
        /// Deepest fall, in tiles, that the downward search for a landing will follow.
        /// </summary>
        protected int mMaxFallTiles;

        internal THWalkingPathGraph(THWalkingPathParams pathParams, THRoom room) :
            base(pathParams, room)
        {
            mWalkingPathParams = pathParams;

            Rectangle collisionBounds = pathParams.GetLocalCharBounds();
            // The bounds are shifted right by 8 pixels before conversion. With 16-pixel tiles, an
            // X of -8 becomes 0 and floors to tile 0 instead of -1.
            collisionBounds.X += 8;

            // Floor, rather than a cast, makes negative local offsets round down instead of toward
            // zero.
            int left = (int)Math.Floor(collisionBounds.X / (float)THConstants.TILE_SIZE);
            int right = (int)Math.Floor(collisionBounds.Right / (float)THConstants.TILE_SIZE);
            int top = (int)Math.Floor(collisionBounds.Top / (float)THConstants.TILE_SIZE);
            int bottom = (int)Math.Floor(collisionBounds.Bottom / (float)THConstants.TILE_SIZE);
            // Width and height are differences of floored edges. Left 0 and right 1 give a width
            // of 1 tile.
            mCharTileBounds = new Rectangle(left, top, right - left, bottom - top);

            // this number was arbitrarily chosen
            mMaxFallTiles = 12;
            mJumpWidthTilesAffected = mWalkingPathParams.GetJumpWidthTilesAffected();
            mJumpHeightTilesAffected = mWalkingPathParams.GetJumpHeightTilesAffected();

            // Must run after mCharTileBounds and the jump extents are set, because
            // ComputeNeighbors and the rebuild code read them.
            CreateAllNeighborLinks(mRoomBounds, mOriginToNeighbors);
        }

        void CreateAllNeighborLinks(Rectangle roomBounds, Dictionary<Point, List<THPathLink>> originToNeighbors)
        {
            // for profiling purposes
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            for (int row = roomBounds.Top; row < roomBounds.Bottom; ++row)
            {
                for (int col = roomBounds.Left; col < roomBounds.Right; ++col)
                {
                    // Only standable tiles get an entry. A tile with no entry has no outgoing
                    // links.
                    if (mTileMapGroup.GetStandable(col, row, mCharTileBounds))
                    {
                        Point worldPoint = new Point(col, row);
                        List<THPathLink> neighbors = ComputeNeighbors(worldPoint, mTileMapGroup, roomBounds);
                        // ComputeNeighbors returns null only for points outside roomBounds, and
                        // this loop stays inside them, so each standable tile gets a list, which
                        // may be empty.
                        if (neighbors != null)
                        {
                            originToNeighbors[worldPoint] = neighbors;
                        }
                    }
                }
            }

            stopwatch.Stop();
            THDebug.Print(THLogPriority.DEBUG, "WalkingPathGraph.CreateAllNeighborLinks() took " + stopwatch.ElapsedMilliseconds + " ms");
        }

        // recalculates the graph the instant the collision of a room has changed
        // returns the spatial bounds that were affected by the change
        internal override Rectangle OnCollisionChanged(Rectangle roomBounds, Rectangle changedBounds)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // find the source tiles that could have been affected
            int left = changedBounds.X - mJumpWidthTilesAffected;
            int right = changedBounds.Right + mJumpWidthTilesAffected;
            int top = changedBounds.Y - Math.Max(mMaxFallTiles, mJumpHeightTilesAffected);
            int bottom = changedBounds.Bottom + mJumpHeightTilesAffected;
            Rectangle affectedTiles = new Rectangle(left, top, (right - left), (bottom - top));
            // Clipped to the room, so no entries are created or removed outside it.
            Rectangle linkBounds = Rectangle.Intersect(roomBounds, affectedTiles);

            // for each affected tile, compute the neighbors from scratch
            for (int row = linkBounds.Top; row < linkBounds.Bottom; ++row)
            {
                for (int col = linkBounds.Left; col < linkBounds.Right; ++col)
                {
                    Point worldPoint = new Point(col, row);
                    if (mTileMapGroup.GetStandable(col, row, mCharTileBounds))
                    {
                        List<THPathLink> neighbors = ComputeNeighbors(worldPoint, mTileMapGroup, roomBounds);
                        if (neighbors != null)
                        {
                            mOriginToNeighbors[worldPoint] = neighbors;
                        }
                        else
                        {
                            // A tile whose neighbor search fails loses its old links instead of
                            // keeping stale ones.
                            mOriginToNeighbors.Remove(worldPoint);
                        }
                    }
                    else
                    {
                        // A tile that is no longer standable must lose any links computed before
                        // the change.
                        mOriginToNeighbors.Remove(worldPoint);
                    }
                }
            }

            stopwatch.Stop();
            THDebug.Print(THLogPriority.DEBUG, "OnCollisionChanged() took " + stopwatch.ElapsedMilliseconds + " ms");

            // Returns the clipped region, so callers know exactly which source tiles were
            // recomputed.
            return linkBounds;
        }

        // for checking the 2 tiles around the standable tile for being walkable
        internal THWalkability GetWalkability(int x, int y, Rectangle charTileBounds)
        {
            // Row-major index into the collision tiles. Callers pass tiles already checked against
            // pathBounds.
            int index = y * mMapWidthTiles + x;
            // A passable tile returns OPEN, so the caller searches downward for a landing. A solid
            // tile leads to a check of the tile above it, where the character would step.
            if (!mCollisionTiles[index].GetPassable()) // if the tile is over a filled tile, check the one above it
            {
                index -= mMapWidthTiles;
                if (mCollisionTiles[index].CollisionShape == THTileCollisionShape.LINE_FILLED)
                {
                    // if this tile contains a steep surface
                    if (Math.Abs(mTileMapGroup.GetLineSegment(index).GetSlope()) > 1)
                    {
                        return THWalkability.NOT_WALKABLE;
                    }
                    else
                    {
                        return THWalkability.TILE_ABOVE_IS_SLOPE;
                    }
                }
                else if (mTileMapGroup.GetStandable(x, y, charTileBounds))
                {
                    return THWalkability.WALKABLE;
                }
            }
            else // allow directly walking into an empty tile
            {
                return THWalkability.OPEN;
            }

            // Reached when the tile is solid, has no slope above it, and cannot be stood on.
            return THWalkability.NOT_WALKABLE;
        }

        // only called for tiles that are standable, check here if the character can fit on top of the tile
        void AddWalkableNeighbor(Point sourcePoint, int x, int y, List<THPathLink> neighbors, THTileMapGroup tileMapGroup, Rectangle pathBounds)
        {
            Point destPoint = new Point(x, y);

            // Targets outside pathBounds are dropped, so links never leave the room area being
            // built.
            if (!pathBounds.Contains(destPoint))
            {
                return;
            }

            int index = tileMapGroup.GetTileIndex(x, y);
            THWalkability walkability = GetWalkability(x, y, mCharTileBounds);
            switch (walkability)
            {
                case THWalkability.WALKABLE:
                    // A plain step costs 1, the cheapest kind of link.
                    neighbors.Add(new THPathLink(sourcePoint, destPoint, THPathLinkType.WALK, 1));
                    break;
                case THWalkability.TILE_ABOVE_IS_SLOPE:
                    // The target moves up a row onto the slope tile. The link is kept only if that
                    // tile is standable and still inside the bounds.
                    --destPoint.Y;
                    if (mTileMapGroup.GetStandable(destPoint.X, destPoint.Y, mCharTileBounds) && pathBounds.Contains(destPoint))
                    {
                        neighbors.Add(new THPathLink(sourcePoint, destPoint, THPathLinkType.WALK, 1));
                    }
                    break;
                case THWalkability.OPEN:
                    // An open side tile becomes a fall from that column, linking to the first
                    // landing below it.
                    AddFallOntoableNeighbor(sourcePoint, destPoint, neighbors, tileMapGroup, pathBounds, THPathLinkType.FALL_OFF_EDGE);
                    break;
                default:
                    break;
            }
        }

        // don't look for surfaces you can only fall through, like platforms
        void AddFallOntoableNeighbor(Point sourcePoint, Point destPoint, List<THPathLink> neighbors, THTileMapGroup tileMapGroup, Rectangle pathBounds, THPathLinkType pathLinkType)
        {
            // The index starts at the given point. The do-while always moves down at least one
            // row, so a platform source, where dest equals source, begins its search beneath the
            // platform.
            int index = destPoint.Y * mMapWidthTiles + destPoint.X;

            int fallTileCount = 0;
            do
            {
                ++destPoint.Y;
                ++fallTileCount;
                index += mMapWidthTiles;
            } while (fallTileCount < mMaxFallTiles && destPoint.Y < pathBounds.Bottom && mCollisionTiles[index].GetPassable());

            if (pathBounds.Contains(destPoint) && mTileMapGroup.GetStandable(destPoint.X, destPoint.Y, mCharTileBounds))
            {
                // Falls cost 4 per tile against 1 per walk step, so a 3-tile drop costs 12.
                float jumpCost = fallTileCount * 4;
                neighbors.Add(new THPathLink(sourcePoint, destPoint, pathLinkType, jumpCost));
            }
        }

        // finds the neighbors of a point where its character can walk to
        void ComputeWalkableNeighbors(Point point, THTileMapGroup tileMapGroup, Rectangle pathBounds, List<THPathLink> neighbors)
        {
            int index = tileMapGroup.GetTileIndex(point.X, point.Y);
            // The shape of the tile being stood on decides which walk and fall links apply.
            THTileCollisionShape shape = tileMapGroup.GetCollisionShape(index);

            switch (shape)
            {
                // for squares:
                // you can walk to the 2 tiles adjacent to you
                // you can walk to the first passable tile in the direction of any fall

                // for platforms:
                // the same as for squares, and you can also fall through the platform

                case THTileCollisionShape.SQUARE:
                    AddWalkableNeighbor(point, point.X - 1, point.Y, neighbors, tileMapGroup, pathBounds);
                    AddWalkableNeighbor(point, point.X + 1, point.Y, neighbors, tileMapGroup, pathBounds);
                    break;
                case THTileCollisionShape.PLATFORM:
                    AddWalkableNeighbor(point, point.X - 1, point.Y, neighbors, tileMapGroup, pathBounds);
                    AddWalkableNeighbor(point, point.X + 1, point.Y, neighbors, tileMapGroup, pathBounds);
                    AddFallOntoableNeighbor(point, point, neighbors, tileMapGroup, pathBounds, THPathLinkType.FALL_THROUGH_PLATFORM);
                    break;
                case THTileCollisionShape.LINE_FILLED:
                    // assume the sprite is in its default, non XFlipped state
                    THLineSegment lineSegment = mTileMapGroup.GetLineSegment(index);

                    // On a steep line, only the side the normal faces is offered. If the line's
                    // endpoint on that side lies exactly on a tile edge, the character walks
                    // sideways to the next tile. Otherwise the link goes straight down one row,
                    // still at walk cost 1.
                    if (Math.Abs(lineSegment.GetSlope()) > 1)
                    {
                        if (lineSegment.mNormal.X > 0)
                        {
                            if (lineSegment.mPoint2.X % THConstants.TILE_SIZE == 0)
                            {
                                AddWalkableNeighbor(point, point.X + 1, point.Y, neighbors, tileMapGroup, pathBounds);
                            }
                            else
                            {
                                Point lowerPoint = new Point(point.X, point.Y + 1);
                                if (pathBounds.Contains(lowerPoint))
                                {
                                    neighbors.Add(new THPathLink(point, lowerPoint, THPathLinkType.WALK, 1));
                                }
                            }
                        }
                        else
                        {
                            if (lineSegment.mPoint1.X % THConstants.TILE_SIZE == 0)
                            {
                                AddWalkableNeighbor(point, point.X - 1, point.Y, neighbors, tileMapGroup, pathBounds);
                            }
                            else
                            {
                                Point lowerPoint = new Point(point.X, point.Y + 1);
                                if (pathBounds.Contains(lowerPoint))
                                {
                                    neighbors.Add(new THPathLink(point, lowerPoint, THPathLinkType.WALK, 1));
                                }
                            }
                        }
                    }
                    else
                    {
                        AddWalkableNeighbor(point, point.X - 1, point.Y, neighbors, tileMapGroup, pathBounds);
                        AddWalkableNeighbor(point, point.X + 1, point.Y, neighbors, tileMapGroup, pathBounds);
                    }
                    break;
                // Other shapes give no walk or fall links. Only jump links can still be added for
                // them.
                default:
                    break;
            }
        }

        // given a LUT starting tile, return all the jumpable neighbors on that starting tile
        void ComputeJumpableNeighbors(Point startingPoint, THTileMapGroup tileMapGroup, Rectangle pathBounds, List<THPathLink> neighbors)
        {
            // The table is placed so that its origin tile sits on the starting point. Intersecting
            // it with pathBounds keeps only targets inside the area.
            Rectangle jumpLUTWorldBounds = mWalkingPathParams.GetWorldLUTBounds(startingPoint);
            Rectangle intersectedBounds = Rectangle.Intersect(pathBounds, jumpLUTWorldBounds);

            for (int row = intersectedBounds.Y; row < intersectedBounds.Bottom; ++row)
            {
                for (int col = intersectedBounds.X; col < intersectedBounds.Right; ++col)
                {
                    Point localPoint = new Point(col, row);
                    // Turns the world target into table coordinates so the per-offset arc list can
                    // be read.
                    Point jumpLUTIndexPoint = localPoint - jumpLUTWorldBounds.Location;
                    List<THJumpTrajectory> jumpList = mWalkingPathParams.GetJumpTrajectories(jumpLUTIndexPoint.X, jumpLUTIndexPoint.Y);

                    // Only targets that have candidate arcs and can be stood on are tested.
                    if (jumpList != null && mTileMapGroup.GetStandable(localPoint.X, localPoint.Y, mCharTileBounds))
                    {
                        bool assigned = false;
                        foreach (THJumpTrajectory jumpTrajectory in jumpList)
                        {
                            bool passable = true;
                            int tileCounter = 0;
                            // Every rising tile must be passable or a platform, which lets jumps
                            // rise up through platforms. tileCounter counts the tiles checked and
                            // becomes the link cost.
                            for (int ii = 0; ii < jumpTrajectory.mTilesJumpingUpThrough.Count; ++ii)
                            {
                                ++tileCounter;
                                Point checkTile = startingPoint + jumpTrajectory.mTilesJumpingUpThrough[ii];
                                if (!tileMapGroup.GetPassableOrPlatform(checkTile.X, checkTile.Y))
                                {
                                    passable = false;
                                    break;
                                }
                            }

                            if (passable)
                            {
                                for (int ii = 0; ii < jumpTrajectory.mTilesFallingDownThrough.Count; ++ii)
                                {
                                    ++tileCounter;
                                    Point checkTile = startingPoint + jumpTrajectory.mTilesFallingDownThrough[ii];
                                    // On the landing row, only the exact target tile matters.
                                    // Other tiles in that row are skipped without a passability
                                    // check, while a solid tile in any other row ends this arc.
                                    if (checkTile.Y == localPoint.Y)
                                    {
                                        if (checkTile == localPoint)
                                        {
                                            neighbors.Add(new THPathLink(startingPoint, localPoint, THPathLinkType.JUMP, tileCounter, jumpTrajectory));
                                            assigned = true;
                                            // The first matching arc wins, so each target gets at
                                            // most one jump link. Three rising tiles plus a
                                            // landing at the fifth falling tile cost 8.
                                            break;
                                        }
                                    }
                                    else if (!tileMapGroup.GetPassable(checkTile.X, checkTile.Y))
                                    {
                                        break;
                                    }
                                }
                            }
                            if (assigned)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        // finds the neighbors of a point where its character can get to using a limited jump
        List<THPathLink> ComputeNeighbors(Point point, THTileMapGroup tileMapGroup, Rectangle pathBounds)
        {
            // Returns null outside the bounds. Walk and fall links are added before jump links in
            // the same list.
            if (pathBounds.Contains(point))
            {
                List<THPathLink> result = new List<THPathLink>();
                ComputeWalkableNeighbors(point, tileMapGroup, pathBounds, result);
                ComputeJumpableNeighbors(point, tileMapGroup, pathBounds, result);
                return result;
            }
            return null;
        }
    }
}
