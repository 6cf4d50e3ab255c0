/** FILE: THCloudSwarmPlugin.cs
    PURPOSE: A particle physics plugin that simulates particles that move in a strange Lissajous pattern.
*/

using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
// class: THCloudSwarmPlugin
    // a particle physics plugin that simulates particles that move in a strange
    // Lissajous pattern
    internal class THCloudSwarmPlugin : THParticlePlugin
    {
        // attributes
        private THNanoSwarm mSwarm;
        private Vector2 mSpawnPosition;
        private Vector2 mPosition;
        private float mMaxRadius;
        private float mMinRadius;
        private float mRPF;
        private float mRadiansElapsed;
        private float mLerpToSource;
        private float mTaperHeight;
        private float mLagFrames;
        private float mSpeedRandomization;
        private THFastRandom mAngleRandom;

        // constructor
        internal THCloudSwarmPlugin(THNanoSwarm swarm, float framesPerRevolution, float speedRandomization)
        {
            mSwarm = swarm;
            mMaxRadius = mMinRadius = 1.0f;
            mSpeedRandomization = speedRandomization;
            mAngleRandom = new THFastRandom(0);
            mRPF = MathHelper.TwoPi / framesPerRevolution;
        }

        // method; SetSwarm
        //
        // sets swarm data object
        internal void SetSwarm(THNanoSwarm swarm)
        {
            mSwarm = swarm;
        }

        // method; SetSpawnPosition
        //
        // sets spawn position data (where particle begins)
        internal void SetSpawnPosition(Vector2 position)
        {
            mSpawnPosition = position;
        }

        // method; SetPosition
        //
        // sets midpoint in space
        internal void SetPosition(Vector2 point)
        {
            mPosition = point;
        }

        // method SetMaxRadius
        //
        // sets max radius of swarm
        internal void SetMaxRadius(float radius)
        {
            mMaxRadius = radius;
        }

        // method SetMinRadius
        //
        // sets min radius of swarm
        internal void SetMinRadius(float radius)
        {
            mMinRadius = radius;
        }

        // method SetLerpToSourceAmount
        //
        // adjusts how much the drone's swarm lerps to its target position
        // (which mimics the behavior of the nano lumps swarm)
        internal void SetLerpToSourceAmount(float amount, float taper)
        {
            mLerpToSource = amount;
            mTaperHeight = taper;
        }

        // method SetLagFrames
        //
        // sets the amount of lag to swarm relative to its target position
        internal void SetLagFrames(float frames)
        {
            mLagFrames = frames;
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
            // Both arrays are indexed by particle slot, so they must be at least as long as the
            // particle array.
            Vector2[] originalOffsets = mSwarm.GetOriginalOffsets();
            Vector2[] originalSourcePositions = mSwarm.GetOriginalSourcePositions();
            RectangleF sourceBounds = mSwarm.GetSourceBounds();

            // iterate through particles
            for (int i = 0; i < count; ++i)
            {
                byte random1 = particles[start].mRandom1;
                byte random2 = particles[start].mRandom2;
                float normalizedRandom1 = (float)random1 / 255.0f;
                float normalizedRandom2 = (float)random2 / 255.0f;
                Vector2 originalOffset = originalOffsets[start];
                Vector2 originalSourcePosition = originalSourcePositions[start];

                // compute position
                Vector2 linePosition = mPosition;
                // random1 picks a height in the band -1 to 1 around the midpoint, scaled by
                // mMaxRadius.
                float normalizedSigned = normalizedRandom1 * 2.0f - 1.0f;
                float normalizedY = Math.Abs(normalizedSigned);
                // handle ellipse-ness for the source (or target position)
                float originalNormalizedY = (float)Math.Sqrt(1.0 - normalizedY * normalizedY);
                // For example, random1 = 0.5 gives height 0 and width 1. random2 = 0 then gives
                // centerDistance 0.25.
                float centerDistance = originalNormalizedY * MathHelper.Lerp(0.25f, 1.0f, normalizedRandom2);
                float radius = MathHelper.Lerp(mMinRadius, mMaxRadius, centerDistance);
                float effectiveSize = normalizedSigned * mMaxRadius;
                linePosition.Y += effectiveSize;
                // create drift motion 
                float radiansOffset = MathHelper.Lerp(mRadiansElapsed, mRadiansElapsed * 0.5f, centerDistance);
                float speedRandom = MathHelper.Lerp(-mSpeedRandomization, mSpeedRandomization, normalizedRandom2);
                radiansOffset *= 1.0f + speedRandom;
                // The phase comes from the particle's original source x, so neighbours in the
                // source stay in phase. Source width must be nonzero.
                float randomAngle = originalSourcePosition.X / sourceBounds.Width;
                randomAngle = MathHelper.TwoPi * randomAngle;
                randomAngle += radiansOffset;
                float s = 2.0f;
                float e = 4.0f;
                float z = MathHelper.Lerp(s, e, normalizedRandom2);
                // The vertical ripple is ±3 units, repeating 2 to 4 times per revolution.
                float n = 3.0f * (float)Math.Cos(randomAngle * z);
                linePosition.Y += n;
                float cosOffset = (float)Math.Sin(randomAngle) * radius;
                Vector2 randomOffset = linePosition + (Vector2.UnitX * cosOffset);
                Vector2 constrainedPosition;
                int alpha = 0;
                // apply position offset from source position (if any)
                if (mLerpToSource > 0.0f)
                {
                    // handle taper (so that closer positions to source
                    // fade at different rates)
                    float normal = ((float)i / (float)count);
                    float s2 = -mTaperHeight;
                    float e2 = 1.0f;
                    // For example, taper 0.2 and amount 0.5 give x = 0.4. A particle at normal 0.5
                    // then gets lerpFactor2 = 0.5 and, after smoothing, lerpFactor1 = 0.5.
                    // mTaperHeight must be nonzero whenever mLerpToSource is positive.
                    float x = MathHelper.Lerp(s2, e2, mLerpToSource);
                    float lerpFactor2 = (normal - x) / mTaperHeight;
                    lerpFactor2 = Math.Max(0.0f, lerpFactor2);
                    lerpFactor2 = Math.Min(1.0f, lerpFactor2);
                    float lerpFactor1 = 1.0f - lerpFactor2;

                    lerpFactor1 = MathHelper.SmoothStep(0.0f, 1.0f, lerpFactor1);
                    constrainedPosition = Vector2.Lerp(randomOffset, mSpawnPosition + (originalOffset), lerpFactor1);
                    // The blend toward the source is stored in the red channel of the colour. It
                    // stays 0 when no source lerp is active.
                    alpha = (int)(lerpFactor1 * 255);
                }
                else
                {
                    constrainedPosition = randomOffset;
                }

                // handle lag towards source position
                float distance = Math.Min((constrainedPosition - mPosition).Length() / mMaxRadius, 1.0f);
                float squaredDistance = distance * distance;
                float velocityFrames = mLagFrames * squaredDistance;
                // When the lag is no longer than this step, the particle snaps to its target
                // instead of overshooting.
                if (velocityFrames > elapsedFrames)
                {
                    Vector2 oldPosition = particles[start].mPosition;
                    float lerpFactor2 = elapsedFrames / velocityFrames;
                    float lerpFactor1 = (velocityFrames - elapsedFrames) / velocityFrames;
                    // With 2.5 lag frames and 1 elapsed frame, the particle moves 40% of the way
                    // from its old position.
                    constrainedPosition = (lerpFactor2 * constrainedPosition) + (lerpFactor1 * oldPosition); 
                }
                particles[start].mPosition = constrainedPosition;
                particles[start].mColor = new Color(alpha, 255, 255, 255);

                // advance to next
                start = (start + 1) % particles.Length;
            }
        }
    }
}
