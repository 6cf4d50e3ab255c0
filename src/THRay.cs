/*
 * Represents a ray as a start point, a unit direction and a length, with the end point kept equal
 * to start plus direction times length. The constructors and setters recompute whichever of these
 * the caller did not supply. Intersection tests return distances or parameters measured along that
 * direction, so a rectangle hit at 10 means 10 units from the start.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public struct THRay
    {
        public Vector2 mStartPoint;
        public Vector2 mEndPoint;
        public Vector2 mDirection;
        public float mLength;

        /// <summary>
        /// The direction is stored as given, not normalized, so the caller must pass a unit vector
        /// for mLength and the intersection distances to be real distances.
        /// </summary>
        public THRay(Vector2 start, Vector2 direction, float length)
        {
            mStartPoint = start;
            mDirection = direction;
            mLength = length;

            mEndPoint = start + direction * length;
        }

        /// <summary>
        /// Derives length from the two points and divides the difference by it to get a unit
        /// direction.
        /// </summary>
        public THRay(Vector2 start, Vector2 end)
        {
            mStartPoint = start;
            mEndPoint = end;
            mDirection = end - start;
            mLength = mDirection.Length();
            mDirection = mDirection / mLength;
        }

        public THRay(THLineSegment lineSegment)
            : this(lineSegment.mPoint1, lineSegment.mPoint2)
        {

        }

        /// <summary>
        /// Keeps the current length and moves the end point to match the new direction.
        /// </summary>
        internal void SetDirection(Vector2 direction)
        {
            mDirection = direction;
            mEndPoint = mStartPoint + direction * mLength;
        }

        /// <summary>
        /// Keeps the start point, then recomputes length and re-normalizes the direction from the
        /// new end.
        /// </summary>
        internal void SetEndPoint(Vector2 endPoint)
        {
            mEndPoint = endPoint;
            mDirection = endPoint - mStartPoint;
            mLength = mDirection.Length();
            mDirection.Normalize();
        }

        /// <summary>
        /// Interpolates the two endpoints separately and rebuilds the ray from them, so length and
        /// direction follow from the blended points.
        /// </summary>
        internal static THRay Lerp(ref THRay ray1, ref THRay ray2, float lerpVal)
        {
            Vector2 newStart = Vector2.Lerp(ray1.mStartPoint, ray2.mStartPoint, lerpVal);
            Vector2 newEnd = Vector2.Lerp(ray1.mEndPoint, ray2.mEndPoint, lerpVal);
            return new THRay(newStart, newEnd);
        }

        #region Intersection functions

        public float? Intersects(RectangleF rectangle, bool checkBehindRay, out Vector2 normal)
        {
            normal = Vector2.Zero;
            return this.IntersectsAny(rectangle, checkBehindRay, out normal);
        }

        /// <summary>
        /// Checks this ray against the rectangle using the slab method
        /// </summary>
        public float? IntersectsAny(RectangleF rectangle, bool checkBehindRay, out Vector2 normal)
        {
            normal = Vector2.Zero;
            float epsilon = 0.000001f;
            float tmin;
            if (checkBehindRay)
            {
                tmin = float.MinValue;
            }
            else
            {
                tmin = 0;
            }
            // Limiting tmax to the length restricts hits to the segment between start and end.
            float tmax = this.mLength;

            //// When ray direction is parallel to the axis, no intersection if ray origin is ouside the slab's planes.
            if (Math.Abs(this.mDirection.X) < epsilon)
            {
                if (this.mStartPoint.X < rectangle.Left ||
                        this.mStartPoint.X > rectangle.Right)
                {
                    return null;
                }
            }
            else
            {
                float t1 = (rectangle.Left - this.mStartPoint.X) / this.mDirection.X;
                float t2 = (rectangle.Right - this.mStartPoint.X) / this.mDirection.X;

                // Left should be intersected first and Right second
                if (t1 > t2)
                {
                    float temp = t1;
                    t1 = t2;
                    t2 = temp;

                    // A negative X direction reaches the right face first, so the entry normal
                    // points right.
                    normal = new Vector2(1.0f, 0);
                }
                else
                {
                    normal = new Vector2(-1.0f, 0);
                }

                // tmin only grows and tmax only shrinks; when they meet or cross the slabs do not
                // overlap, so even a touch at a single parameter is rejected.
                tmin = MathHelper.Max(t1, tmin);
                tmax = MathHelper.Min(t2, tmax);

                if (tmin >= tmax)
                {
                    return null;
                }
            }

            //// Same procedure for Y axis.
            if (Math.Abs(this.mDirection.Y) < epsilon)
            {
                if (this.mStartPoint.Y < rectangle.Top || mStartPoint.Y > rectangle.Bottom)
                {
                    return null;
                }
            }
            else
            {
                float t1 = (rectangle.Top - this.mStartPoint.Y) / this.mDirection.Y;
                float t2 = (rectangle.Bottom - this.mStartPoint.Y) / this.mDirection.Y;

                // Up should be intersected first and Bottom second
                Vector2 normal2;
                if (t1 > t2)
                {
                    float temp = t1;
                    t1 = t2;
                    t2 = temp;

                    normal2 = new Vector2(0, 1.0f);
                }
                else
                {
                    normal2 = new Vector2(0, -1.0f);
                }

                // The Y face replaces the X normal only when it is entered later, so the normal
                // belongs to the face that the ray enters last. Example: start (0,5), direction
                // (1,0), length 20, rectangle from x 10 to 14 and y 0 to 16 gives X entry 10, Y is
                // parallel and inside, so 10 is returned with normal (-1,0).
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = normal2;
                }

                tmax = MathHelper.Min(t2, tmax);

                if (tmin >= tmax)
                {
                    return null;
                }
            }

            //// Passes all the slabs' origin tests. It implies that
            //// the ray origin or partial ray overlap both
            //// spaces between each pair of planes.
            return tmin;
        }

        /// <summary>
        /// ua is the parameter along this ray (0 at start, 1 at end) and ub the parameter along the
        /// segment; denom is zero when the two lines are parallel or collinear.
        /// </summary>
        public bool Intersects(ref THLineSegment other, bool checkBehindRay, out float ua, out float ub)
        {
            Vector2 endPoint = mStartPoint + mDirection * mLength;

            float denom = (other.mPoint2.Y - other.mPoint1.Y) * (endPoint.X - mStartPoint.X) - (other.mPoint2.X - other.mPoint1.X) * (endPoint.Y - mStartPoint.Y);

            if (denom == 0)
            {
                ua = 0;
                ub = 0;
                return false;
            }

            float invDenom = 1 / denom;

            ua = ((other.mPoint2.X - other.mPoint1.X) * (mStartPoint.Y - other.mPoint1.Y) - (other.mPoint2.Y - other.mPoint1.Y) * (mStartPoint.X - other.mPoint1.X)) * invDenom;
            ub = ((endPoint.X - mStartPoint.X) * (mStartPoint.Y - other.mPoint1.Y) - (endPoint.Y - mStartPoint.Y) * (mStartPoint.X - other.mPoint1.X)) * invDenom;

            if (checkBehindRay)
            {
                // With checkBehindRay, hits before the start (negative ua) are accepted, but the
                // hit must still not lie past the end and must lie within the segment.
                if (ub < 0 || ua > 1 || ub > 1) // we need to check to test if it is behind the ray, so only ub is kept positive
                {
                    return false;
                }
            }
            else
            {
                if (ua < 0 || ub < 0 || ua > 1 || ub > 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Treats this ray as a line extending both ways and only checks that the hit lies within
        /// the segment; here ua is the parameter along the segment.
        /// </summary>
        public bool IntersectsEver(ref THLineSegment other, out Vector2 position)
        {
            float denom = (other.mPoint2.Y - other.mPoint1.Y) * mDirection.X - (other.mPoint2.X - other.mPoint1.X) * mDirection.Y;

            if (denom == 0)
            {
                position = Vector2.Zero;
                return false;
            }

            float invDenom = 1 / denom;

            float ua = (mDirection.X * (mStartPoint.Y - other.mPoint1.Y) - mDirection.Y * (mStartPoint.X - other.mPoint1.X)) * invDenom;
            // The position is filled in before the range check, so on a false return caused by ua
            // it still holds where the infinite lines cross.
            position = other.mPoint1 + (other.mPoint2 - other.mPoint1) * ua;

            if (ua < 0 || ua > 1)
            {
                return false;
            }

            return true;
        }

        #endregion


    }
}
