using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


using MathUtil = Microsoft.Xna.Framework.MathHelper;


namespace WelveRex
{
	/// <summary>
	/// Outcome of one collision test: where and how fast the circle ends up, the time into the
	/// segment the contact took, and what was hit.
	/// </summary>
	public struct THCircleCollisionResults
	{
		public Vector2 mNewPosition;
		public Vector2 mNewVelocity;
		public float   mDeltaT;
		public Vector2 mContactPoint;
		public THCollisionReactionType mReactionType;
        public THCollidableType mCollidableType;

        /// <summary>
        /// The collision direction argument is not stored.
        /// </summary>
        public THCircleCollisionResults(Vector2 position, Vector2 velocity, float deltaT, uint aCollisionDirs)
        {
            this.mNewPosition = position;
            this.mNewVelocity = velocity;
            this.mDeltaT = deltaT;
            this.mContactPoint = new Vector2(0, 0);
            this.mReactionType = THCollisionReactionType.None;
            mCollidableType = THCollidableType.LINESEGMENT;
        }
	}

	/// <summary>
	/// Swept-circle collision against line segments and points, with reflect or slide reactions.
	/// </summary>
	class THCirclePhysics : THRectanglePhysics
	{
        #region Multiple Collision Routines

        // Computes if circle point collides/intersects with any of the entries in collision list.
		// aCollisionResults contains distance to collidable from current position subtract radius
        // for position, e.g. if distance was 20 and radius = 6, position will be 20 - radius = 14
		public static bool ComputeCircleListMultipleCollision(Vector2 aCurrentPosition, float aRadius,
			Vector2 velocity, float timeSegment, float aCircleBounciness, List<THLineSegment> aCollidableList,
			out THCircleCollisionResults aCollisionResults)
		{
			aCollisionResults = new THCircleCollisionResults();

			THCircleCollisionResults localCollisionResults = new THCircleCollisionResults();

			// Caps the resolve loop so a circle wedged between surfaces cannot loop forever within
			// one frame.
			int collisionTestLimit = 10;				// Max number of tests to perform per call

			float deltaT = timeSegment;					// How much time is left for this particular segment
            Vector2 newPosition = aCurrentPosition;
            Vector2 newVelocity = velocity;

            bool bCollided = false;

			while(deltaT > 0.0f && ComputeCircleListCollision(newPosition, aRadius, newVelocity, deltaT,
				aCircleBounciness, aCollidableList, out aCollisionResults))
			{
                bCollided = true;
				newPosition = aCollisionResults.mNewPosition;
				newVelocity = aCollisionResults.mNewVelocity;
				// Each pass consumes the time up to contact; e.g. 1/60 s with contact at 0.01 s
				// leaves about 0.0067 s to move along the new velocity.
				deltaT -= aCollisionResults.mDeltaT; // decrement deltaT by amount of time it took to compute this collision.

				// Keep track of last valid collision (in case we break out early)
				localCollisionResults = aCollisionResults;

				if (--collisionTestLimit <= 0)
				{
                    Console.WriteLine("THRectanglePhysics: Maximum number of collisions reached.  Breaking out of collision loop.");

                    // Stopping dead after the cap keeps the final move below from pushing the
                    // circle back into geometry.
                    newVelocity = new Vector2(0, 0);	// Make sure velocity is 0 so player doesn't keep moving
                    break;
				}
			}

			// Compute the new position given the remaining time and velocity
            newPosition += Vector2.Multiply(newVelocity, deltaT);

            aCollisionResults = localCollisionResults;

            aCollisionResults.mNewPosition = newPosition;
            aCollisionResults.mNewVelocity = newVelocity;

			// Normally we'd set this to deltaT but at this point we don't want to do consecutive movements.
			// this routine is to make sure we've handled all necessary collisions while using all of the
			// time.  We don't want to have a commulative effect of positions as we keep computing vels and
			// positions.  In the collisions where we have a reaction, we save off the proper position to use
			aCollisionResults.mDeltaT = 0.0f;
            aCollisionResults.mCollidableType = THCollidableType.NONE;

            return bCollided;
		}

		// Computes if circle point collides/intersects with any of the entries in collision list.
		// aCollisionResults contains distance to collidable from current position subtract radius
		// for position, e.g. if distance was 20 and radius = 6, position will be 20 - radius = 14
		public static bool ComputeCircleListCollision(Vector2 aCurrentPosition, float aRadius,
			Vector2 velocity, float timeSegment, float aCircleBounciness, List<THLineSegment> aCollidableList,
			out THCircleCollisionResults aCollisionResults)
		{
			aCollisionResults = new THCircleCollisionResults();

            List<THCircleCollisionResults> collResultsList = new List<THCircleCollisionResults>();

            THCircleCollisionResults currCollRes;

            bool bCollisionDetected = false;

            foreach(THLineSegment currLineSeg in aCollidableList)
            {
                if (ComputeCircleLineSegmentCollision(aCurrentPosition, aRadius, velocity, timeSegment,
                    currLineSeg.mPoint1, currLineSeg.mPoint2, aCircleBounciness, out currCollRes))
                {
                    bCollisionDetected = true;
                    collResultsList.Add(currCollRes);
                    // Every colliding segment is gathered; the sort below picks the earliest in
                    // time, so list order does not decide which contact wins.
                }
            }

            if (bCollisionDetected)
            {
                collResultsList.Sort(delegate(THCircleCollisionResults c1,
                                             THCircleCollisionResults c2)
                {
                    return (c1.mDeltaT.CompareTo(c2.mDeltaT));
                });

                aCollisionResults = collResultsList[0];   // The first should be the correct one.
            }

            return bCollisionDetected;
		}

		// Computes if circle point collides/intersects with any of the entries in collision list.
		// aCollisionResults contains distance to collidable from current position subtract radius
		// for position, e.g. if distance was 20 and radius = 6, position will be 20 - radius = 14

		public static bool ComputeCircleLineSegmentAndEndpointsCollision(Vector2 aCurrentPosition, float aRadius,
			Vector2 velocity, float timeSegment, Vector2 point1, Vector2 point2, float bounciness, 
			out THCircleCollisionResults aCollisionResults)
		{
            THCircleCollisionResults point1Results, point2Results, minResults;
            bool bPoint1Collided = ComputeCirclePointCollision(aCurrentPosition, aRadius, velocity, timeSegment, point1, bounciness, out point1Results);

            bool bPoint2Collided = ComputeCirclePointCollision(aCurrentPosition, aRadius, velocity, timeSegment, point2, bounciness, out point2Results);

            bool bSegmentCollided = ComputeCircleLineSegmentCollision(aCurrentPosition, aRadius, velocity, timeSegment, point1, point2, bounciness, out minResults);

			THCircleCollisionResults savedResults;
			if (bPoint1Collided)
			{
				if (bPoint2Collided)
				{
					// On equal times the second endpoint is chosen, and on ties with the segment
					// the segment result wins.
					if (point1Results.mDeltaT < point2Results.mDeltaT)
					{
						savedResults = point1Results;
					}
					else
					{
						savedResults = point2Results;
					}
				}
				else
				{
					savedResults = point1Results;
				}
				if (bSegmentCollided)
				{
					if (savedResults.mDeltaT < minResults.mDeltaT)
					{
						aCollisionResults = savedResults;
					}
					else
					{
						aCollisionResults = minResults;
					}
				}
				else
				{
					aCollisionResults = savedResults;
				}
				return (true);
			}
			else if (bPoint2Collided)
			{
				if (bSegmentCollided)
				{
					if (point2Results.mDeltaT < minResults.mDeltaT)
					{
						aCollisionResults = point2Results;
					}
					else
					{
						aCollisionResults = minResults;
					}
				}
				else
				{
					aCollisionResults = point2Results;
				}
				return (true);
			}
			else if (bSegmentCollided)
            {
				aCollisionResults = minResults;
				return (true);
			}
			else
            {
				aCollisionResults = new THCircleCollisionResults();
				return (false);
			}
		}

		public static bool ComputeCirclePointCollision(Vector2 aCurrentPosition, float aRadius, 
			Vector2 velocity, float timeSegment, Vector2 aPoint, float bounciness, out THCircleCollisionResults aCollisionResults)
		{
            Vector2 pp = aCurrentPosition - aPoint;

			aCollisionResults = new THCircleCollisionResults();

			float velMagnitudeSqr  = Vector2.Dot(velocity, velocity); 
			// Solves |pp + v t|^2 = r^2, i.e. (v.v) t^2 + 2(pp.v) t + (pp.pp - r^2) = 0, for the
			// times the circle's edge meets the point.
			float velDotPointToPos = 2.0f * Vector2.Dot(pp, velocity);
			float ppMagnitude      = Vector2.Dot(pp, pp);
			float rTotalSqr        = (aRadius * aRadius);	// Currently we only have a ball as our moving circle

			float t1, t2;										// This time offset could be greated than the timeSegment
			if (THPhysics.QuadraticFormula(velMagnitudeSqr, velDotPointToPos, ppMagnitude - rTotalSqr, out t1, out t2))
			{
				// Treat anything really close to point as intersecting with zero time
                if (t1 / timeSegment >= -COLLISION_TIME_THRESHOLD && t1 / timeSegment <= COLLISION_TIME_THRESHOLD)
                {
                    t1 = 0.0f;
                }
                if (t2 / timeSegment >= -COLLISION_TIME_THRESHOLD && t2 / timeSegment <= COLLISION_TIME_THRESHOLD)
                {
                    t2 = 0.0f;
                }

                float minT;
				if (t1 >= 0.0f && t1 <= timeSegment)
				{
					if (t2 >= 0.0f && t2 <= timeSegment)
					{
						minT = Math.Min(t1, t2);
					}
					else
					{
						minT = t1;
					}
				}
				else if (t2 >= 0.0f && t2 <= timeSegment)
				{
					minT = t2; // Just use the only valid time
				}
                else    // Don't  use t1 or t2 are outside of the time limit
				{
					return (false);
				}

                // Here contactPoint is the circle centre at contact, and the normal points from
                // the obstacle point to that centre.
                Vector2 contactPoint = aCurrentPosition + velocity * minT;
                Vector2 normalVector = contactPoint - aPoint;
                normalVector.Normalize();

                if (ComputeResultAtContactPoint(contactPoint, velocity,	minT, normalVector, bounciness, out aCollisionResults))
				{
					// The reported contact is the obstacle point, replacing the centre used for
					// the reaction.
					aCollisionResults.mContactPoint = aPoint;
                    aCollisionResults.mCollidableType = THCollidableType.POINT;
						return (true);
				}
				else{
						return (false);
				}
			}
			else
			{
				return (false);
			}
		}

		// Two Quadratic Equations.  Solution from Physics of Game Design (Bourg)
		// After surface collision we reflect the velocity vector about the normdal of collision.
		// We aren't computing exact collision but this is ok.  [We're not doing all the work
		// but we may need to if we invert or adjust the velocity vector]
		public static bool ComputeCircleLineSegmentCollision(Vector2 aCurrentPosition, 
            float aRadius, Vector2 velocity, float timeSegment, Vector2 point1, Vector2 point2, float bounciness, 
			out THCircleCollisionResults aCollisionResults)
		{
			aCollisionResults = new THCircleCollisionResults();

			Vector2 c = point2 - point1;
			if (c != Vector2.Zero)
			{
				float u = THPhysics.ComputeClosestPointU(aCurrentPosition, point1, point2);
				Vector2 closestPoint = point1 + Vector2.Multiply((point2 - point1), u);  // u*(b-a) (a + u*(b-a)
				float  distance = (aCurrentPosition - closestPoint).Length();

				Vector2 motionNormal = velocity;
				motionNormal.Normalize();
				Vector2 lineSegment = point2 - point1;
				lineSegment.Normalize();
				// Angle between motion and segment; distance/sin is how far the centre travels to
				// reach the line and radius/sin the part cut by the radius. E.g. moving straight
				// at a line (sin = 1) 20 away with radius 6 gives 14 units of travel before
				// contact.
				double motionAngleRadians = Math.Acos(Vector2.Dot(motionNormal, lineSegment));

				float sin = (float)Math.Sin(motionAngleRadians);
				// Motion parallel to the segment gives sin 0 and zero velocity gives NaN; the time
				// then fails the range test and no hit is reported.
				float effectiveRadius = aRadius / sin;
				float deltaT = ((distance / sin) - effectiveRadius) / velocity.Length();

                // Treat anything really close to point as intersecting with zero time
                if (deltaT / timeSegment >= -COLLISION_TIME_THRESHOLD && deltaT / timeSegment <= COLLISION_TIME_THRESHOLD)
                {
                    deltaT = 0.0f;
                }

				if (deltaT >= 0.0f && deltaT <= timeSegment)
				{
					Vector2 testPosition = aCurrentPosition + Vector2.Multiply(velocity, deltaT);
					aCollisionResults.mNewPosition = testPosition;
					float testU = THPhysics.ComputeClosestPointU(testPosition, point1, point2);

					// A contact past either end of the segment is rejected here; endpoints are
					// handled only by the endpoint-aware routine.
					if (testU >= 0.0f && testU <= 1.0f)
					{
                        Vector2 contactPoint = point1 + Vector2.Multiply((point2 - point1), testU);

						Vector2 normalVector = aCollisionResults.mNewPosition - contactPoint;
						normalVector.Normalize();
                        if (ComputeResultAtContactPoint(testPosition, velocity, deltaT, normalVector, bounciness, out aCollisionResults))
						{
							aCollisionResults.mContactPoint = contactPoint;
                            aCollisionResults.mCollidableType = THCollidableType.LINESEGMENT;
							return (true);
						}
						else
						{
							return (false);
						}
					}
					else
					{
						return (false);
					}
				}
				else
				{
					return (false); // no valid t
				}
			}
			else
			{
				// A zero-length segment is treated as a single point.
				return (ComputeCirclePointCollision(aCurrentPosition, aRadius, velocity, timeSegment, point1, bounciness, out aCollisionResults));
			}
		}

		/// <summary>
		/// This method is responsible for computing the new position and the new velocity
		/// after a collision has taken place and the time of collision.  This method is called
		/// from deltaT evaluating routines once a collision as been computed.
		/// </summary>
		public static bool ComputeResultAtContactPoint(Vector2 collisionPosition, Vector2 velocity,
			float deltaT, Vector2 normal, float bounciness, out THCircleCollisionResults aCollisionResults)
		{
			aCollisionResults = new THCircleCollisionResults();

			// First normalize current velocity vector
			Vector2 normalizedVelocity = velocity;
			normalizedVelocity.Normalize();
			
			// First check if velocity heading towards the surface.  If not, then we're not actually getting
			// closer.  We're moving AWAY from the surface and no collision has really occured.
			// Note that the normal vector is ALWAYS pointing towards the moving object, so if the dot product
			// between normal vector and velocity vector is less than zero, then we're heading towards collision.
			if (Vector2.Dot(normal, normalizedVelocity) >= 0.0f)
			{
				return (false);
			}

            // Offset the collision surface in the direction of the normal
			collisionPosition += Vector2.Multiply(normal, COLLISION_SURFACE_OFFSET);

			aCollisionResults.mNewPosition = collisionPosition;

			if (bounciness > 0.0f)	// Take bounciness into account
			{
				aCollisionResults.mReactionType = THCollisionReactionType.Reflected;
				aCollisionResults.mNewVelocity = ComputeReflectedVelocity(velocity, normal, bounciness);
			}
			else	// if collides with surface, e.g. with bounciness = 0, slide along surface
			{
				aCollisionResults.mReactionType = THCollisionReactionType.Tangential;
				aCollisionResults.mNewVelocity = ComputeTangentialVelocity(velocity, normal);
			}

			aCollisionResults.mDeltaT = deltaT;

			return (true);
		}

		public static Vector2 ComputeTangentialVelocity(Vector2 velocity, Vector2 normal)
		{		
			Vector2 normalizedVelocity = velocity;
			normalizedVelocity.Normalize();

			float dotProduct = Vector2.Dot(normal, normalizedVelocity);

			double angle = Math.Acos(dotProduct);

			// Removes the normal component, leaving a vector of length sin(angle), which is then
			// scaled by |v|. E.g. speed 10 hitting at 60 degrees to the normal slides at about
			// 8.7 along the surface.
			Vector2 newVelocity = normalizedVelocity - normal*dotProduct;

			float newVelocityMagnitude = velocity.Length();

			return (newVelocity * newVelocityMagnitude);
		}


		public static Vector2 ComputeReflectedVelocity(Vector2 velocity, Vector2 normal, float bounciness)
		{		
			Vector2 normalizedVelocity = velocity;
			normalizedVelocity.Normalize();

            // Mirror of the direction about the normal; speed is restored and scaled by
            // bounciness, so 0.5 halves the speed.
            Vector2 reflectedVel = normalizedVelocity - 2.0f * normal * Vector2.Dot(normal, normalizedVelocity);

            reflectedVel.Normalize();
            reflectedVel = reflectedVel * velocity.Length() * bounciness;

			return(reflectedVel);
		}

        #endregion  // Multiple Collision Routines


	}
}
