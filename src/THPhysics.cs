using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THPhysics
    {
        #region Constants

        public const float TERRAIN_SNAP_FUDGE_FACTOR = 0.0f;

        /// <summary>
        /// If sprites are within this distance to the top of a tile, they will get snapped down to the top.
        /// </summary>
        public const float COLLISION_SNAP_DOWN_DISTANCE = 4f;

        /// <summary>
        /// If sprites are within distance to the bottom of a tile, they will get snapped up to the bottom.
        /// </summary>
        public const float COLLISION_SNAP_UP_DISTANCE = 4f;

        /// <summary>
        /// Characters within this distance of the bottom of a tile will snap to that tile
        /// while going up.
        /// </summary>
        internal const float STAIR_SNAP_RADIUS = 8f;

        /// <summary>
        /// NPCs within this distance to the tile will get pushed down.
        /// </summary>
        public const float GROUND_NPC_SNAP_UP_DISTANCE = COLLISION_SNAP_DOWN_DISTANCE;
        public const float GROUND_NPC_SNAP_DOWN_DISTANCE = 4f;

        public const float COLLISION_TIME_THRESHOLD = 0.004f;

        public const float COLLISION_SURFACE_OFFSET = 0.100f;

        public const int MAX_COLLISIONS_PER_UPDATE = 10;

        #endregion

        #region Methods

        /// <summary>
        ///  Checks to see if the given position overlaps a solid tile
        /// </summary>
        public static bool ComputePointCollision(Vector2 position, THTileMapGroup tileMap, out THCollisionResults results)
        {
            return ComputePointCollision(position, tileMap, true, false, 0, out results);
        }
        public static bool ComputePointCollision(Vector2 position, THTileMapGroup tileMap, bool checkPassability, bool checkFlags, uint typeMask, out THCollisionResults results)
        {
            results = new THCollisionResults(position, Vector2.Zero, 0, THCollisionDirs.None);

            // Tiles are 16 pixels square. The int cast truncates toward zero, so small negative
            // coordinates land in column or row 0 rather than -1.
            int xtile = (int)(position.X) / 16;
            int ytile = (int)(position.Y) / 16;
            // Row-major index, e.g. (40, 20) with mWidthTiles 10 gives tile (2, 1) and index 12.
            int index = tileMap.mWidthTiles * ytile + xtile;

            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            // A point outside the map counts as a collision, so callers treat the map edge as
            // solid.
            if (xtile < 0 || xtile >= tileMap.mWidthTiles || !tileMap.ContainsIndex(index))
            {
                THDebug.PrintVerbose("Tile index out of range!");
                results.mTileIndex = index;
                results.mCollisionPos = position;
                return true;
            }

            THCollisionTile tile = collisionTiles[index];

            // The tile counts if it blocks and passability is checked, or if it can damage
            // typeMask and flags are checked. A passable, non-damaging tile never collides.
            if ((checkPassability && !tile.GetPassable()) || (checkFlags && tile.GetDamageableBy(typeMask))) // if we are checking only for damaging tiles and this tile isn't damaging, then it is not a collision, so continue and return false
            {
                if (tile.CollisionShape == THTileCollisionShape.SQUARE)
                {
                    results.mTileIndex = index;
                    results.mCollisionPos = position;
                    results.mIntersectionPoint = 0;
                    return true;
                }
                else if (tile.CollisionShape == THTileCollisionShape.LINE_FILLED)
                {
                    THLineSegment lineSegment = tileMap.GetLineSegment(index);
                    if (IsOnOrBelowLine(position, ref lineSegment))
                    {
                        results.mIntersectionPoint = 0;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Faster variant that handles only impassable SQUARE tiles and does no range check on the
        /// index, so the position must lie inside the map.
        /// </summary>
        public static bool ComputePointCollisionSimple(Vector2 position, THTileMapGroup tileMap, out THCollisionResults results)
        {
            results = new THCollisionResults(position, Vector2.Zero, 0, THCollisionDirs.None);

            int xtile = (int)(position.X) / 16;
            int ytile = (int)(position.Y) / 16;
            int index = tileMap.mWidthTiles * ytile + xtile;

            THCollisionTile[] collisionTiles = tileMap.GetCollisionTiles();

            THCollisionTile tile = collisionTiles[index];

            if (!tile.GetPassable() && tile.CollisionShape == THTileCollisionShape.SQUARE)
            {
                results.mTileIndex = index;
                results.mCollisionPos = position;
                results.mIntersectionPoint = 0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Casts a ray from position to where it would be after timeInFrames. On a hit, mDeltaT is
        /// the distance to the hit divided by speed, giving frames until contact.
        /// </summary>
        public static bool ComputeMovingPointCollision(Vector2 position, Vector2 velocity, float timeInFrames,
            THTileMapGroup tileMap, bool checkBehind, bool checkPassability, bool checkFlags, uint typeMask, out THCollisionResults results, bool ignorePlatforms = false)
        {
            results = new THCollisionResults();
            // Starts at MaxValue so that any real hit distance found by the deepest-ray search is
            // smaller.
            results.SetDeepestIntersectionPoint(float.MaxValue);
            results.mNewPosition = position + velocity * timeInFrames;
            results.mDeltaT = 0;
            results.mNewVelocity = velocity;
            results.mCollisionDirs = THCollisionDirs.None;

            THRay ray = new THRay(position, results.mNewPosition);
            // A zero-length ray would have a NaN direction, so it returns no collision instead.
            if (THUtil.IsEqualFloat(ray.mLength, 0))
            {
                return false;
            }
            if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, tileMap, checkBehind, checkPassability, checkFlags, typeMask, ref results, false, ignorePlatforms))
            {
                if (velocity.Length() != 0)
                {
                    results.mDeltaT = results.mIntersectionPoint / velocity.Length();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Casts a segment along the velocity direction, starting offset units ahead of position
        /// and length units long, then stretched by this frame's motion. A zero velocity normalizes
        /// to NaN. Unlike the point version, this uses the gameplay's current tile map group, not
        /// tileMap, and leaves mDeltaT at 0.
        /// </summary>
        public static bool ComputeMovingLineCollision(Vector2 position, Vector2 velocity, float offset, float length, float timeInFrames,
            THTileMapGroup tileMap, bool checkBehind, bool checkPassability, bool checkFlags, uint typeMask, out THCollisionResults results, bool ignorePlatforms)
        {
            results = new THCollisionResults();
            results.mNewPosition = position + velocity * timeInFrames;
            results.mDeltaT = 0;
            results.mNewVelocity = velocity;
            results.mCollisionDirs = THCollisionDirs.None;

            Vector2 velNorm = Vector2.Normalize(velocity);
            Vector2 zeroPoint = position + velNorm * offset;
            Vector2 endPoint = zeroPoint + velNorm * length;

            // account for the velocity of this frame
            endPoint += velocity * timeInFrames;

            THRay ray = new THRay(zeroPoint, endPoint);
            if (THRectanglePhysics.ComputeDeepestRayIntersection(ref ray, DalviLin.GetGameplay().GetCurrentTileMapGroup(), checkBehind, checkPassability, checkFlags, typeMask, ref results, false, ignorePlatforms))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Projection parameter of position onto the infinite line through point1 and point2: 0 at
        /// point1, 1 at point2. Coincident points divide by zero.
        /// </summary>
        public static float ComputeClosestPointU(Vector2 position, Vector2 point1, Vector2 point2)
        {
            Vector2 delta = point2 - point1;

            float u = Vector2.Dot((position - point1), delta) / Vector2.Dot(delta, delta);
            return u;
        }

        public static Vector2 ComputeClosestPoint(Vector2 position, ref THLineSegment lineSegment)
        {
            Vector2 delta = lineSegment.mPoint2 - lineSegment.mPoint1;

            float u = ComputeClosestPointU(position, lineSegment.mPoint1, lineSegment.mPoint2);
            // Clamping keeps the result on the segment, so points past either end map to the
            // nearer endpoint.
            u = MathHelper.Clamp(u, 0, 1);

            Vector2 newPoint = lineSegment.mPoint1 + u * delta;
            return newPoint;
        }

        /// <summary>
        /// Returns true if the position is on or below the line.
        /// </summary>
        public static bool IsOnOrBelowLine(Vector2 position, ref THLineSegment lineSegment)
        {
            Vector2 delta = lineSegment.mPoint2 - lineSegment.mPoint1;

            float u = ComputeClosestPointU(position, lineSegment.mPoint1, lineSegment.mPoint2);
            Vector2 point = lineSegment.mPoint1 + u * delta;

            Vector2 dir = position - point;

            if (dir == Vector2.Zero) // if the position lies on the line
            {
                return true;
            }

            dir.Normalize();

            if (Vector2.Dot(dir, lineSegment.mNormal) <= 0)
            {   // if this position is on the line or below the line
                return true;
            }

            return false;
        }

        /// <summary>
        /// Strict version of IsOnOrBelowLine: points exactly on the line return false.
        /// </summary>
        public static bool IsBelowLine(Vector2 position, ref THLineSegment lineSegment)
        {
            Vector2 delta = lineSegment.mPoint2 - lineSegment.mPoint1;

            float u = ComputeClosestPointU(position, lineSegment.mPoint1, lineSegment.mPoint2);
            Vector2 point = lineSegment.mPoint1 + u * delta;

            Vector2 dir = position - point;

            if (dir == Vector2.Zero) // if the position lies on the line
            {
                return false;
            }

            dir.Normalize();

            if (Vector2.Dot(dir, lineSegment.mNormal) < 0)
            {   // if this position is below the line
                return true;
            }
            return false;
        }

        /// <summary>
        /// Computes the y value of a the line at the given x value
        /// </summary>
        public static float ComputeLineY(float x, ref THLineSegment lineSegment)
        {
            Vector2 lineDirection = (lineSegment.mPoint2 - lineSegment.mPoint1);

            // Returns 0 for a vertical line, which is not a real height; callers must expect this.
            if (lineDirection.X == 0) // If the two points are vertical this formula fails
            {
                return 0; // this works for the current use case of a motion collidable and an slanted line, but may not work for other callers
            }

            float yDivX = lineDirection.Y / lineDirection.X;

            // Slope form, e.g. from (0,16) to (16,0) at x=4 gives -1*4+16 = 12.
            float lineY = (x - lineSegment.mPoint1.X) * yDivX;
            lineY = lineY + lineSegment.mPoint1.Y;
            return lineY;
        }

        /// <summary>
        /// Returns false when x is outside the segment's span, leaving lineY unchanged. A vertical
        /// segment gives the larger Y, its lower end in screen coordinates.
        /// </summary>
        public static bool ComputeLineSegmentY(float x, ref THLineSegment lineSegment, ref float lineY)
        {
            if (lineSegment.mPoint1.X < lineSegment.mPoint2.X) // if the line is left to right
            {
                if (x < lineSegment.mPoint1.X || x > lineSegment.mPoint2.X)
                {
                    return false;
                }
            }
            else if (lineSegment.mPoint1.X > lineSegment.mPoint2.X) // if the line is right to left
            {
                if (x < lineSegment.mPoint2.X || x > lineSegment.mPoint1.X)
                {
                    return false;
                }
            }
            else
            {
                lineY = Math.Max(lineSegment.mPoint1.Y, lineSegment.mPoint2.Y);
                return true;
            }

            Vector2 lineDirection = (lineSegment.mPoint2 - lineSegment.mPoint1);
            float yDivX = lineDirection.Y / lineDirection.X;

            float x2 = x - lineSegment.mPoint1.X;
            lineY = x2 * yDivX;
            lineY = lineY + lineSegment.mPoint1.Y;

            return true;
        }

        /// <summary>
        /// Computes the x value of a the line at the given y value
        /// </summary>
        public static float ComputeLineX(float y, ref THLineSegment lineSegment)
        {
            Vector2 lineDirection = (lineSegment.mPoint2 - lineSegment.mPoint1);

            // Returns 0 for a horizontal line, which is not a real X; callers must expect this.
            if (lineDirection.Y == 0) // If the two points are horizontal this formula fails
            {
                return 0; // this works for the current use case of a motion collidable and an slanted line, but may not work for other callers
            }

            float yDivX = lineDirection.X / lineDirection.Y;

            float lineX = (y - lineSegment.mPoint1.Y) * yDivX;
            lineX = lineX + lineSegment.mPoint1.X;
            return lineX;
        }

        /// <summary>
        /// Returns false when y is outside the segment's span, leaving lineX unchanged. A
        /// horizontal segment gives the larger X.
        /// </summary>
        public static bool ComputeLineSegmentX(float y, ref THLineSegment lineSegment, ref float lineX)
        {
            if (lineSegment.mPoint1.Y < lineSegment.mPoint2.Y) // if the line is going down from top to bottom
            {
                if (y < lineSegment.mPoint1.Y || y > lineSegment.mPoint2.Y)
                {
                    return false;
                }
            }
            else if (lineSegment.mPoint1.Y > lineSegment.mPoint2.Y) // if the line is going up from bottom to top
            {
                if (y < lineSegment.mPoint2.Y || y > lineSegment.mPoint1.Y)
                {
                    return false;
                }
            }
            else // if both points are at the same height
            {
                lineX = Math.Max(lineSegment.mPoint1.X, lineSegment.mPoint2.X);
                return true;
            }

            Vector2 lineDirection = (lineSegment.mPoint2 - lineSegment.mPoint1);
            float xDivY = lineDirection.X / lineDirection.Y;

            float y2 = y - lineSegment.mPoint1.Y;
            lineX = y2 * xDivY;
            lineX = lineX + lineSegment.mPoint1.X;

            return true;
        }

        /// <summary>
        /// Solves aA*x^2 + aB*x + aC = 0. Returns false with both roots 0 when aA is 0 or the
        /// discriminant is negative. aResult1 uses +sqrt, so it is the larger root only when aA
        /// &gt; 0.
        /// </summary>
        public static bool QuadraticFormula(float aA, float aB, float aC, out float aResult1, out float aResult2)
        {
            bool result = false;
            aResult1 = 0;
            aResult2 = 0;

            if (aA != 0)
            {
                float discriminant = aB * aB - 4 * aA * aC;
                if (discriminant >= 0)
                {
                    aResult1 = ((-aB + (float)Math.Sqrt(discriminant)) / (2 * aA));
                    aResult2 = ((-aB - (float)Math.Sqrt(discriminant)) / (2 * aA));
                    result = true;
                }
            }
            return result;
        }

        #endregion
    }
}
