/** FILE: THCircularVortexParticlePlugin.cs
    PURPOSE: A particle physics plugin that simulates particles swirling in circles like a vortex.
*/

using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
// class: THCircularVortexParticlePlugin
    // a particle physics plugin that simulates particles swirling in circles 
    // like a vortex
    internal class THCircularVortexParticlePlugin : THParticlePlugin
    {
        // attributes
        private Vector2 mSpawnPosition;
        private float mRadiusOutside;
        private float mRadiusInside;
        private float mRPF;
        private float mRadiansElapsed;
        private float mRadialMotion;
        private float mSpeedRandomization;
        private float mSpiralOutFrames;

        // constructor
        internal THCircularVortexParticlePlugin(float framesPerRevolution, float radialMotion, float speedRandomization, float spiralOutFrames)
        {
            mRadiusOutside = 1.0f;
            mRadiusInside = 1.0f;
            mRadialMotion = radialMotion;
            mSpeedRandomization = speedRandomization;
            mSpiralOutFrames = spiralOutFrames;
            // This is angular speed in radians per frame. For example, 60 frames per revolution
            // gives about 0.105.
            mRPF = MathHelper.TwoPi / framesPerRevolution;
        }

        // method; SetSpawnPosition
        //
        // sets spawn position data (where particle begins)
        internal void SetSpawnPosition(Vector2 position)
        {
            mSpawnPosition = position;
        }

        // method SetRadiusOutside
        //
        // sets radius outside of spin
        internal void SetRadiusOutside(float radius)
        {
            mRadiusOutside = radius;
        }

        // method SetRadiusInside
        //
        // sets radius inside of spin
        internal void SetRadiusInside(float radius)
        {
            mRadiusInside = radius;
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

            // Returning before the angle advances means no swirl time passes while the buffer is
            // empty.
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
                // The random bytes are stored per particle, so each particle keeps the same orbit
                // and wobble from frame to frame.
                byte random1 = particles[start].mRandom1;
                byte random2 = particles[start].mRandom2;
                float normalizedRandom1 = (float)random1 / 255.0f;
                float normalizedRandom2 = (float)random2 / 255.0f;
                float randomRadius = normalizedRandom1;

                // compute position
                float radiansOffset = mRadiansElapsed;
                float speedRandomization = MathHelper.Lerp(-mSpeedRandomization, mSpeedRandomization, normalizedRandom2);
                radiansOffset *= 1.0f + speedRandomization;
                float randomAngle = normalizedRandom2;
                // The starting angle is spread over the full circle: byte 0 gives 0 and byte 255
                // gives 2π.
                randomAngle = MathHelper.TwoPi * randomAngle;
                randomAngle += radiansOffset;
                float s = 4.0f;
                float e = 8.0f;
                // Each particle wobbles between 4 and 8 times per revolution.
                float z = MathHelper.Lerp(s, e, normalizedRandom2);
                float n = 1.0f;
                n *= normalizedRandom1; // amplitude
                n *= (float)Math.Cos(randomAngle * z); // frequency
                // Wobble amplitude scales with random1, so particles near the outer radius wobble
                // least.
                randomRadius += mRadialMotion * n;
                // A value of 0 gives the outside radius and 1 the inside radius. The wobble can
                // push the lerp past either bound.
                float radiusOutside = MathHelper.Lerp(mRadiusOutside, mRadiusInside, randomRadius); 
                Vector2 randomOffset = THUtil.GetVectorFromAngle(randomAngle);
                Vector2 targetPosition = mSpawnPosition + (randomOffset * radiusOutside);
                float age = particles[start].mTotalElapsedFrames;
                // The particle spirals out from the spawn point at birth and back in before its
                // max age. For example, with 10 spiral frames, age 3 and max age 50, the factor is
                // min(0.3, 1) = 0.3.
                float lerpFromSource = Math.Min(age / mSpiralOutFrames, 1.0f);
                float lerpFromSink = Math.Min((particles[start].mMaxAge - age) / mSpiralOutFrames, 1.0f);
                float lerpFactor = Math.Min(lerpFromSource, lerpFromSink); 
                Vector2 constrainedPosition = Vector2.Lerp(mSpawnPosition, targetPosition, lerpFactor);
                Vector2 oldPosition = particles[start].mPosition;
                // The plugin sets a velocity that reaches the target in one step and leaves the
                // move to the buffer. elapsedFrames must be nonzero.
                Vector2 velocity = (constrainedPosition - oldPosition) / elapsedFrames;
                particles[start].mVelocity = velocity;

                // advance to next
                start = (start + 1) % particles.Length;
            }
        }
    };
}
