/** FILE: THConeAttractorParticlePlugin.cs
    PURPOSE: A particle physics plugin that simulates particles initially shining in discs 
    arranged as a cone, that then host a disintegration effect that shoots beams that 
    explode as orbs that slowly collect around a target point.
*/

using Microsoft.Xna.Framework;

namespace WelveRex
{
// class: THConeAttractorParticlePlugin
    // a particle physics plugin that simulates particles initially shining 
    // in discs arrnaged as a cone, that then host a disintegration effect
    // that shoots beams that explode as orbs that slowly collect around
    // a target point 
    internal class THConeAttractorParticlePlugin : THParticlePlugin
    {
        // attributes
        private Vector2 mSpawnPosition;
        private float mRadiusBeginOutside;
        private float mRadiusBeginInside;
        private float mRadiusEndOutside;
        private float mRadiusEndInside;
        private float mRPF;
        private float mRadiansElapsed;
        private Vector2 mAttractPosition;
        private bool mSnapToTarget;
        private float mRadialMotion;
        private float mSpeedRandomization;
        private float mSpiralOutFrames;

        // constructor
        internal THConeAttractorParticlePlugin(float framesPerRevolution, float radialMotion, float speedRandomization, float spiralOutFrames)
        {
            mRadiusBeginOutside = 1.0f;
            mRadiusBeginInside = 1.0f;
            mRadialMotion = radialMotion;
            mSpeedRandomization = speedRandomization;
            mSpiralOutFrames = spiralOutFrames;
            mRPF = MathHelper.TwoPi / framesPerRevolution;
        }

        // method; SetSpawnPosition
        //
        // sets spawn position data (where particle begins)
        internal void SetSpawnPosition(Vector2 position)
        {
            mSpawnPosition = position;
        }

        // method; SetAttractPosition
        //
        // sets the target point particles collect around
        internal void SetAttractPosition(Vector2 position)
        {
            mAttractPosition = position;
        }

        // method; SetSnapToTarget
        //
        // sets whether particles home straight to the target
        internal void SetSnapToTarget(bool onoff)
        {
            mSnapToTarget = onoff;
        }

        // method SetRadiusBeginOutside
        //
        // sets radius outside of spin
        internal void SetRadiusBeginOutside(float radius)
        {
            mRadiusBeginOutside = radius;
        }

        // method SetRadiusBeginInside
        //
        // sets radius inside of spin
        internal void SetRadiusBeginInside(float radius)
        {
            mRadiusBeginInside = radius;
        }

        // method SetRadiusEndOutside
        //
        // sets radius outside of spin
        internal void SetRadiusEndOutside(float radius)
        {
            mRadiusEndOutside = radius;
        }

        // method SetRadiusEndInside
        //
        // sets radius inside of spin
        internal void SetRadiusEndInside(float radius)
        {
            mRadiusEndInside = radius;
        }

        // method; Update
        //
        // perform physics on selected particles
        public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
        {
            // get start & count
            int count;
            int start;
            // only simulate particles since last update
            if (newlySpawnedOnly)
            {
                count = buffer.GetSpawnCount();
                start = buffer.GetSpawnStart();
            }
            // simulate all particles in buffer
            else
            {
                count = buffer.GetAliveCount();
                start = buffer.GetOldestIndex();
            }

            if (count == 0)
            {
                return;
            }

            // advance elapsed radians
            mRadiansElapsed += elapsedFrames * mRPF;

            // get spawner data
            THParticle[] particles = buffer.GetParticles();

            // iterate through particles
            for (int i = 0; i < count; ++i)
            {
                // if reached target, then...
                Vector2 position = particles[start].mPosition;
                Vector2 offsetToTarget = mAttractPosition - position;
                float distanceToTarget = offsetToTarget.Length();
                // r1 is both the capture radius and the homing speed in units per frame.
                float r1 = 4.0f;
                if (distanceToTarget < r1)
                {
                    // kill particle
                    particles[start].mAge = 1.0f;
                    start = (start + 1) % particles.Length;
                }
                else
                {
                    // otherwise...
                    byte random1 = particles[start].mRandom1;
                    byte random2 = particles[start].mRandom2;
                    float normalizedRandom1 = (float)random1 / 255.0f;
                    float normalizedRandom2 = (float)random2 / 255.0f;
                    float randomRadius = normalizedRandom1;

                    // compute position
                    float radiansOffset = mRadiansElapsed;
                    float speedOffset = MathHelper.Lerp(-mSpeedRandomization, mSpeedRandomization, normalizedRandom2);
                    radiansOffset *= 1.0f + speedOffset;
                    float randomAngle = normalizedRandom2;
                    randomAngle = MathHelper.TwoPi * randomAngle;
                    randomAngle += radiansOffset;
                    float radiusBegin  = MathHelper.Lerp(mRadiusBeginOutside, mRadiusBeginInside, randomRadius);
                    float radiusEnd = MathHelper.Lerp(mRadiusEndOutside, mRadiusEndInside, randomRadius);
                    Vector2 randomOffset = THUtil.GetVectorFromAngle(randomAngle);
                    Vector2 sourcePosition = mSpawnPosition + (randomOffset * radiusBegin);
                    Vector2 destinationPosition = mAttractPosition + (randomOffset * radiusEnd);

                    // compute direction to target
                    float age = particles[start].mTotalElapsedFrames;
                    Vector2 sourceToTarget = destinationPosition - sourcePosition;
                    float sourceToTargetDistance = sourceToTarget.Length();
                    // Longer trips get longer lives. For example, a distance of 40 gives scale 10,
                    // max age 12, the polite phase ending at 7 and homing at 8.
                    float sourceToTargetScale = sourceToTargetDistance / r1;
                    float declutterPhase = 2.0f;
                    particles[start].mMaxAge = declutterPhase + sourceToTargetScale;
                    float particleToTargetPhase = declutterPhase + (sourceToTargetScale * 0.6f);
                    float politePhase = declutterPhase + (sourceToTargetScale * 0.5f);
                    // compute approach to target
                    if (age <= declutterPhase)
                    {
                        // freeze in place
                        particles[start].mPosition = sourcePosition;
                        particles[start].mVelocity = Vector2.Zero;
                    }
                    // handle initial focus towards beams (if beam has just begun)
                    else if ((age >= declutterPhase) && (age <= politePhase))
                    {
                        // This is a step of r1 per frame straight at the target. distanceToTarget
                        // is at least r1 here, so it is never zero.
                        Vector2 newVelocity = offsetToTarget / distanceToTarget * r1;
                        Vector2 startToDestination = mAttractPosition - mSpawnPosition;
                        // interpolation time from start to destination
                        float u1 = THPhysics.ComputeClosestPointU(position, mSpawnPosition, mAttractPosition);
                        Vector2 closestPoint = mSpawnPosition + (startToDestination * u1);
                        float forceToDestination = 1.0f;
                        Vector2 desiredPosition = closestPoint + (randomOffset * radiusEnd);
                        Vector2 toDestinationPoint = desiredPosition - position;
                        float desiredDistance = toDestinationPoint.Length();
                        // store velocity
                        Vector2 desiredVelocity = (toDestinationPoint / desiredDistance) * forceToDestination;
                        particles[start].mVelocity = desiredVelocity + newVelocity;
                    }
                    // final approach to target
                    else if (age >= politePhase)
                    {
                        // if within lag-time (or snapping), then home towards target
                        if ((age <= particleToTargetPhase) || mSnapToTarget)
                        {
                            Vector2 newVelocity = offsetToTarget / distanceToTarget * r1;
                            particles[start].mVelocity = newVelocity;
                        }
                    }
                    start = (start + 1) % particles.Length;
                }
            }
        }
    };
}
