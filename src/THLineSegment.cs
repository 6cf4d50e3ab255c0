/*
 * Represents a 2D line segment with a unit normal, and supports binary save and load, intersection
 * with another segment, and cropping to a rectangle. Write stores only the two endpoints, so Read
 * calls ComputeNormal to rebuild the normal. Crop builds THRay objects from the endpoints and
 * moves an endpoint to where THRay.IntersectsAny reports a hit along the ray.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace WelveRex
{
	public struct THLineSegment
	{
		public Vector2 mPoint1;
        public Vector2 mPoint2;
        public Vector2 mNormal;

		public THLineSegment(Vector2 point1, Vector2 point2, Vector2 normal)
		{
			this.mPoint1 = point1;
			this.mPoint2 = point2;
			this.mNormal = normal;
		}

		public THLineSegment(Vector2 point1, Vector2 point2)
		{
			this.mPoint1 = point1;
			this.mPoint2 = point2;
			Vector2 direction = this.mPoint2 - this.mPoint1;
			direction.Normalize();
			// The normal is the unit direction (x, y) turned to (y, -x); for example, (0,0) to
			// (2,0) gives the direction (1,0) and the normal (0,-1).
			this.mNormal = new Vector2(direction.Y, -direction.X);
		}

		public void ComputeNormal()
		{
			Vector2 direction = this.mPoint2 - this.mPoint1;
			direction.Normalize();
			this.mNormal = new Vector2(direction.Y, -direction.X);
		}

		public Vector2 GetDirectionVector()
		{
			return Vector2.Normalize(this.mPoint2 - this.mPoint1);
		}

		public float GetSlope()
		{
			Vector2 delta = this.mPoint2 - this.mPoint1;
			// For example, (0,0) to (2,4) gives a slope of 2; a vertical segment divides by zero
			// under float rules.
			return delta.Y / delta.X;
		}

		public float GetLength()
		{
			return (this.mPoint2 - this.mPoint1).Length();
		}

		public override bool Equals(object obj)
		{
			return obj is THLineSegment && this.Equals((THLineSegment)obj);
		}

		public bool Equals(THLineSegment other)
		{
			// Only the endpoints are compared, each coordinate with THUtil.IsEqualFloat, so the
			// normal plays no part in equality.
			return THUtil.IsEqualFloat(this.mPoint1.X, other.mPoint1.X) && THUtil.IsEqualFloat(this.mPoint1.Y, other.mPoint1.Y) && THUtil.IsEqualFloat(this.mPoint2.X, other.mPoint2.X) && THUtil.IsEqualFloat(this.mPoint2.Y, other.mPoint2.Y);
		}

		public override int GetHashCode()
		{
			return (this.mPoint1.GetHashCode() * 397 ^ this.mPoint2.GetHashCode()) * 397 ^ this.mNormal.GetHashCode();
		}

        /// <summary>
        /// The order is X then Y for mPoint1, then for mPoint2, and it must match Read; the normal
        /// is not written.
        /// </summary>
        public void Write(BinaryWriter output)
        {
            output.Write(mPoint1.X);
            output.Write(mPoint1.Y);
            output.Write(mPoint2.X);
            output.Write(mPoint2.Y);
        }

        public void Read(BinaryReader input)
        {
            mPoint1.X = input.ReadSingle();
            mPoint1.Y = input.ReadSingle();
            mPoint2.X = input.ReadSingle();
            mPoint2.Y = input.ReadSingle();
            // The normal is rebuilt because the stream holds only the endpoints.
            ComputeNormal();
        }

        public bool Intersects(ref THLineSegment other, out float ua, out float ub)
		{
            // This is the 2D cross product of the two direction vectors; zero means the segments
            // are parallel or collinear, and that is reported as no hit.
            float denominator = (other.mPoint2.Y - other.mPoint1.Y) * (this.mPoint2.X - this.mPoint1.X) - (other.mPoint2.X - other.mPoint1.X) * (this.mPoint2.Y - this.mPoint1.Y);
			if (denominator == 0f)
			{
				ua = 0f;
				ub = 0f;
				return false;
			}
			float inverseDenominator = 1f / denominator;
            // ua and ub are the hit parameters along this segment and along other. For example,
            // this (0,0)-(2,0) and other (1,-1)-(1,1) give a denominator of 4 and ua = ub = 0.5,
            // which is the point (1,0).
            ua = ((other.mPoint2.X - other.mPoint1.X) * (this.mPoint1.Y - other.mPoint1.Y) - (other.mPoint2.Y - other.mPoint1.Y) * (this.mPoint1.X - other.mPoint1.X)) * inverseDenominator;
            ub = ((this.mPoint2.X - this.mPoint1.X) * (this.mPoint1.Y - other.mPoint1.Y) - (this.mPoint2.Y - this.mPoint1.Y) * (this.mPoint1.X - other.mPoint1.X)) * inverseDenominator;
            // Both parameters must lie in [0,1] with the ends included, so touching at an endpoint
            // counts as a hit.
            return !(ua < 0f || ub < 0f || ua > 1f || ub > 1f);
		}

		public bool GetIntersectionPoint(ref THLineSegment other, out Vector2 point)
		{
			float ua;
			float ub;
			if (this.Intersects(ref other, out ua, out ub))
			{
                point = this.mPoint1 + (this.mPoint2 - this.mPoint1) * ua;
				return true;
			}
            point = Vector2.Zero;
			return false;
		}

        public bool Crop(RectangleF rectangle, out THLineSegment croppedSegment)
		{
			// The copy carries this segment's normal, and the normal is not recomputed after an
			// endpoint moves.
			croppedSegment = this;
            if (rectangle.ContainsMore(this.mPoint1))
			{
                croppedSegment.mPoint1 = this.mPoint1;
                if (rectangle.ContainsMore(this.mPoint2))
				{
                    croppedSegment.mPoint2 = this.mPoint2;
					return true;
				}
                // The second endpoint fails ContainsMore, so it is moved to the ray's hit
                // distance.
                THRay ray = new THRay(this.mPoint2, this.mPoint1);
                Vector2 hitNormal = Vector2.Zero;
				float? distance = ray.IntersectsAny(rectangle, false, out hitNormal);
				if (distance != null)
				{
					croppedSegment.mPoint2 = ray.mStartPoint + ray.mDirection * distance.Value;
					return true;
				}
                
			}
            else if (rectangle.ContainsMore(this.mPoint2))
			{
                croppedSegment.mPoint2 = this.mPoint2;
                THRay ray2 = new THRay(this.mPoint1, this.mPoint2);
                Vector2 hitNormal = Vector2.Zero;
				float? distance = ray2.IntersectsAny(rectangle, false, out hitNormal);
				if (distance != null)
				{
					croppedSegment.mPoint1 = ray2.mStartPoint + ray2.mDirection * distance.Value;
					return true;
				}
                
			}
			else
			{
                // When neither endpoint passes ContainsMore, both ends are replaced by rays cast
                // from each end, and a miss on either ray returns false.
                THRay ray3 = new THRay(this.mPoint1, this.mPoint2);
                Vector2 hitNormal = Vector2.Zero;
				float? distance = ray3.IntersectsAny(rectangle, false, out hitNormal);
				if (distance != null)
				{
					croppedSegment.mPoint1 = ray3.mStartPoint + ray3.mDirection * distance.Value;
				}
				else
				{
					return false;
				}
                THRay ray4 = new THRay(this.mPoint2, this.mPoint1);
				distance = ray4.IntersectsAny(rectangle, false, out hitNormal);
				if (distance != null)
				{
					croppedSegment.mPoint2 = ray4.mStartPoint + ray4.mDirection * distance.Value;
					return true;
				}
				return false;
			}
			// This is reached when a single-endpoint case finds no hit.
			return false;
		}
	}
}
