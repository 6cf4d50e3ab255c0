/*
 * Builds and maintains a tile-level navigation graph for flying characters, and can draw it for
 * debugging. The constructor turns the character's local pixel bounds into a tile footprint.
 * CreateAllNeighborLinks then fills mOriginToNeighbors with an entry for each flyable room tile,
 * holding FLY links to its flyable neighbours among the eight around it. When collision changes,
 * OnCollisionChanged rebuilds only the entries near the changed area and returns that area.
 * GetFlyable is always called with mCharTileBounds, so it must be set before any links are built.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THFlyingPathGraph : THPathGraph
    {
        /// <summary>
        /// Same object passed to the base constructor, kept with its flying-specific type.
        /// </summary>
        private THFlyingPathParams mFlyingPathParams;

        internal THFlyingPathGraph(THFlyingPathParams pathParams, THRoom room) :
            base(pathParams, room)
        {
            mFlyingPathParams = pathParams;
            
            // Pixel bounds of the character relative to its origin, converted below into a tile
            // footprint using 16-pixel tiles.
            Rectangle charLocalBounds = pathParams.GetLocalCharBounds();

            // Shift char bounds by 1/2 tile, because pathfinding gets problematic on the edges of ground
            //  tiles.
            charLocalBounds.X += 8;
            charLocalBounds.Y += 8;

            // Setup some other local bounds things
            int charLocalTileBoundsLeft = (int)Math.Floor(charLocalBounds.X / 16.0f);
            int charLocalTileBoundsRight = (int)Math.Floor(charLocalBounds.Right / 16.0f);
            int charLocalTileBoundsTop = (int)Math.Floor(charLocalBounds.Top / 16.0f);
            int charLocalTileBoundsBottom = (int)Math.Floor(charLocalBounds.Bottom / 16.0f);

            // Store char tile bounds
            mCharTileBounds = new Rectangle(charLocalTileBoundsLeft,
                                            charLocalTileBoundsTop,
                                            charLocalTileBoundsRight - charLocalTileBoundsLeft,
                                            charLocalTileBoundsBottom - charLocalTileBoundsTop);

            // Compute all link simultaneously
            CreateAllNeighborLinks(mRoomBounds, mOriginToNeighbors);
        }

        /// <summary>
        /// Scans every tile of roomBounds row by row and records a list of flyable neighbour links
        /// for each tile that GetFlyable accepts for the character footprint. A flyable tile with
        /// no flyable neighbours still gets an entry with an empty list; tiles that are not flyable
        /// get no entry. The time taken is logged at DEBUG priority.
        /// </summary>
        private void CreateAllNeighborLinks(
            Rectangle roomBounds,
            Dictionary<Point, List<THPathLink>> originToNeighbors)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            int yBegin = roomBounds.Top;
            int yEnd = roomBounds.Bottom;
            for (int y = yBegin; y < yEnd; ++y)
            {
                int xBegin = roomBounds.Left;
                int xEnd = roomBounds.Right;
                for (int x = xBegin; x < xEnd; ++x)
                {
                    bool charCanStandOnTile = mTileMapGroup.GetFlyable(x, y, mCharTileBounds);
                    if (charCanStandOnTile)
                    {
                        Point standingPoint = new Point(x, y);
                        // Links are limited to roomBounds, so tiles on the room edge only link to
                        // in-room neighbours.
                        List<THPathLink> neighbors = ComputeNeighbors(standingPoint, mTileMapGroup, roomBounds);
                        if (neighbors != null)
                        {
                            originToNeighbors[standingPoint] = neighbors;
                        }
                    }
                }
            }

            timer.Stop();
            THDebug.Print(THLogPriority.DEBUG, "FlyingPathGraph.CreateAllNeighborLinks() took " + timer.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Rebuilds graph entries near changedBounds and returns the rebuilt region, which is
        /// roomBounds intersected with the expanded area; the result is empty when they do not
        /// overlap. Inside that region, each flyable tile gets a freshly computed link list and
        /// every other tile loses its entry, so links from tiles that became blocked disappear.
        /// </summary>
        internal override Rectangle OnCollisionChanged(Rectangle roomBounds, Rectangle changedBounds)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            // Simulation passability of changedBounds outside of the tile map can change the
            //  path bounds under certain circumstances (for example, normally a character wants
            //  to move around in side a tight corridor instead of directly; but if we blocked
            //  everything outside of the visible room, the most efficent route might be the
            //  direct route, causing the character to go off the screen)
            // Thus, we expand and then intersect with the path bounds
            int changedBoundsLeft = changedBounds.X - 1 - mCharTileBounds.Right;
            int changedBoundsRight = changedBounds.Right + 1 - mCharTileBounds.Left;
            int changedBoundsTop = changedBounds.Y - 1 - mCharTileBounds.Bottom;
            int changedBoundsBottom = changedBounds.Bottom + 1 - mCharTileBounds.Top;

            Rectangle simulationBounds = new Rectangle(changedBoundsLeft, 
                                                       changedBoundsTop, 
                                                       changedBoundsRight - changedBoundsLeft, 
                                                       changedBoundsBottom - changedBoundsTop);

            Rectangle pathBounds = Rectangle.Intersect(roomBounds, simulationBounds);

            int yBegin = pathBounds.Top;
            int yEnd = pathBounds.Bottom;
            for (int y = yBegin; y < yEnd; ++y)
            {
                int xBegin = pathBounds.Left;
                int xEnd = pathBounds.Right;
                for (int x = xBegin; x < xEnd; ++x)
                {
                    Point standingPoint = new Point(x, y);

                    bool charCanStandOnTile = mTileMapGroup.GetFlyable(x, y, mCharTileBounds);
                    if (charCanStandOnTile)
                    {
                        // Links are bounded by roomBounds rather than pathBounds, so a rebuilt
                        // tile can still link to neighbours outside the rebuilt region.
                        List<THPathLink> neighbors = ComputeNeighbors(standingPoint, mTileMapGroup, roomBounds);
                        if (neighbors != null)
                        {
                            mOriginToNeighbors[standingPoint] = neighbors;
                        }
                        else
                        {
                            mOriginToNeighbors.Remove(standingPoint);
                        }
                    }
                    else
                    {
                        mOriginToNeighbors.Remove(standingPoint);
                    }
                }
            }

            timer.Stop();
            THDebug.Print(THLogPriority.DEBUG, "FlyingPathGraph.OnCollisionChanged() took " + timer.ElapsedMilliseconds + " ms");

            return pathBounds;
        }

        /// <summary>
        /// Appends a FLY link from sourcePoint to (x, y) when that tile lies inside pathBounds and
        /// is flyable for the character footprint; otherwise the list is left unchanged. The link
        /// cost is the Euclidean step length: 1 for orthogonal moves and about 1.414 for diagonal
        /// ones.
        /// </summary>
        private void AddFlyableNeighbor(Point sourcePoint,
                                        int x, 
                                        int y, 
                                        List<THPathLink> neighbors, 
                                        THTileMapGroup tileMapGroup, 
                                        Rectangle pathBounds)
        {
            Point neighborPoint = new Point(x, y);

            if (!pathBounds.Contains(neighborPoint))
            {
                return;
            }

            bool canMoveThere = mTileMapGroup.GetFlyable(x, y, mCharTileBounds);

            if (canMoveThere)
            {
                Vector2 vec = (neighborPoint - sourcePoint).ToVector2();
                neighbors.Add(new THPathLink(sourcePoint, neighborPoint, THPathLinkType.FLY, vec.Length()));
            }
        }

        /// <summary>
        /// Returns null when point is outside pathBounds. Otherwise it returns a new list with a
        /// link to each of the eight surrounding tiles that AddFlyableNeighbor accepts, and that
        /// list may be empty.
        /// </summary>
        private List<THPathLink> ComputeNeighbors(Point point,
                                                  THTileMapGroup tileMapGroup,
                                                  Rectangle pathBounds)
        {
            if (pathBounds.Contains(point))
            {
                List<THPathLink> neighbors = new List<THPathLink>();

                AddFlyableNeighbor(point, point.X - 1, point.Y, neighbors, tileMapGroup, pathBounds);
                AddFlyableNeighbor(point, point.X - 1, point.Y - 1, neighbors, tileMapGroup, pathBounds);
                AddFlyableNeighbor(point, point.X - 1, point.Y + 1, neighbors, tileMapGroup, pathBounds);
                AddFlyableNeighbor(point, point.X + 1, point.Y, neighbors, tileMapGroup, pathBounds);
                AddFlyableNeighbor(point, point.X + 1, point.Y - 1, neighbors, tileMapGroup, pathBounds);
                AddFlyableNeighbor(point, point.X + 1, point.Y + 1, neighbors, tileMapGroup, pathBounds);
                AddFlyableNeighbor(point, point.X, point.Y - 1, neighbors, tileMapGroup, pathBounds);
                AddFlyableNeighbor(point, point.X, point.Y + 1, neighbors, tileMapGroup, pathBounds);

                return neighbors;
            }

            return null;
        }

        /// <summary>
        /// Debug view of the graph, limited to tiles in both the room and the camera. For each
        /// origin it draws a grey line from the origin's tile centre to each linked tile's centre,
        /// plus a 4x4 dark grey square on the origin. Tile centres are at tile*16+8 pixels, so a
        /// link from (3,4) to (4,4) runs from (56,72) to (72,72): a 16-pixel line centred at
        /// (64,72).
        /// </summary>
        internal override void Draw(SpriteBatch spriteBatch, THCamera camera)
        {
            Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
            spriteEffect.CurrentTechnique = spriteEffect.Techniques["DefaultTechnique"];
            Texture2D blankTexture = DalviLin.mGraphics.GetBlankTexture();

            spriteBatch.Begin(SpriteSortMode.Deferred,
                                BlendState.NonPremultiplied,
                                SamplerState.PointClamp,
                                DepthStencilState.None,
                                RasterizerState.CullNone,
                                spriteEffect);

            Rectangle cameraBounds = camera.GetTileBounds();

            Rectangle yoyoBounds;
            Rectangle.Intersect(ref mRoomBounds, ref cameraBounds, out yoyoBounds);
            int yBegin = yoyoBounds.Y;
            int yEnd = yoyoBounds.Bottom;
            for (int y = yBegin; y < yEnd; ++y)
            {
                int xBegin = yoyoBounds.X;
                int xEnd = yoyoBounds.Right;
                for (int x = xBegin; x < xEnd; ++x)
                {
                    Point cursorPoint = new Point(x, y);
                    if (mOriginToNeighbors.ContainsKey(cursorPoint))
                    {
                        foreach (THPathLink link in mOriginToNeighbors[cursorPoint])
                        {
                            Point destPoint = link.mDestPoint;

                            Vector2 worldDestPoint = new Vector2(destPoint.X * 16.0f, destPoint.Y * 16.0f);
                            worldDestPoint.X += 8.0f;
                            worldDestPoint.Y += 8.0f;

                            Vector2 worldCursorPoint = new Vector2(cursorPoint.X * 16.0f, cursorPoint.Y * 16.0f);
                            worldCursorPoint.X += 8.0f;
                            worldCursorPoint.Y += 8.0f;

                            Vector2 vec = worldDestPoint - worldCursorPoint;
                            Vector2 center = worldCursorPoint + vec * 0.5f;
                            
                            float vecLen = vec.Length();
                            float angle = THUtil.GetAngleFromVector(vec / vecLen);
                            
                            Vector2 origin = blankTexture.Bounds.Center.ToVector2();
                            // The blank texture is stretched to vecLen pixels long and 1 pixel
                            // thick, rotated by angle about its centre and placed at the midpoint,
                            // so it spans the two tile centres.
                            Vector2 scale = new Vector2(vecLen / blankTexture.Bounds.Width, 1.0f / blankTexture.Bounds.Height);

                            spriteBatch.Draw(blankTexture, center, null, Color.Gray, angle, origin, scale, SpriteEffects.None, 0);

                            Rectangle cursorPointRect = new Rectangle((int)worldCursorPoint.X - 2,
                                                                      (int)worldCursorPoint.Y - 2, 4, 4);

                            spriteBatch.Draw(blankTexture, cursorPointRect, null, Color.DarkGray);

                        }
                    }
                }
            }

            spriteBatch.End();
        }
    }
}
