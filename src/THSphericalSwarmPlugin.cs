/*
 * A particle plugin that animates a THNanoSwarm. Each particle swings back and forth about
 * mPosition along a per-pass direction, with a vertical wobble, and the setters can make it blend
 * toward its original spawn offset or toward a target. Update advances one shared angle and then
 * rewrites the position and colour of each processed particle. The particle's buffer index is also
 * used to index the swarm's offset and source-position arrays, so those arrays must be as long as
 * the particle buffer.
 */
using System;
using Microsoft.Xna.Framework;
namespace WelveRex
{
    class THSphericalSwarmPlugin : THParticlePlugin
    {
        THNanoSwarm mSwarm;
        Vector2 mSpawnPosition;
        Vector2 mPosition;
        float mMaxRadius;
        float mMinRadius;
        float mRPF;
        /// <summary>
        /// A single phase shared by all particles; it is accumulated across updates and never
        /// reset.
        /// </summary>
        float mRadiansElapsed;
        float mLerpToSource;
        float mTaperHeight;
        float mLerpToTarget;
        Vector2 mTargetPosition;
        float mSpeedRandomization;
        /// <summary>
        /// Reseeded for each particle from the loop counter, so a particle's direction depends on
        /// its place in the pass, not on which particle it is.
        /// </summary>
        THFastRandom mAngleRandom;

        internal THSphericalSwarmPlugin(THNanoSwarm swarm, float framesPerRevolution, float speedRandomization)
        {
            mSwarm = swarm;
            mMaxRadius = mMinRadius = 1;
            mSpeedRandomization = speedRandomization;
            mAngleRandom = new THFastRandom(0);
            // Radians per frame; for example, 120 frames per revolution gives 2π / 120 ≈ 0.052.
            mRPF = MathHelper.TwoPi / framesPerRevolution;
        }

        internal void SetSwarm(THNanoSwarm swarm)
        {
            mSwarm = swarm;
        }

        internal void SetSpawnPosition(Vector2 position) {
            mSpawnPosition = position;
        }

        internal void SetPosition(Vector2 point)
        {
            mPosition = point;
        }

        internal void SetMaxRadius(float radius)
        {
            mMaxRadius = radius;
        }

        internal void SetMinRadius(float radius)
        {
            mMinRadius = radius;
        }

        /// <summary>
        /// This setter and SetLerpToTargetAmount both write mTaperHeight, so the last call wins.
        /// </summary>
        internal void SetLerpToSourceAmount(float amount, float taper)
        {
            mLerpToSource = amount;
            mTaperHeight = taper;
        }

        internal void SetLerpToTargetAmount(float amount, float taper)
        {
            mLerpToTarget = amount;
            mTaperHeight = taper;
        }

        internal void SetTargetPosition(Vector2 target)
        {
            mTargetPosition = target;
        }

        public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly=false)
        {
            int totalCount;
            int startIndex;
            if (newlySpawnedOnly)
            {
                totalCount = buffer.GetSpawnCount();
                startIndex = buffer.GetSpawnStart();

            }
            else
            {
                totalCount = buffer.GetAliveCount();
                startIndex = buffer.GetOldestIndex();
            }

            // Returning before the phase is advanced means the swarm does not rotate while it is
            // empty.
            if (totalCount == 0)
            {
                return;
            }

            mRadiansElapsed += elapsedFrames * mRPF;
            THParticle[] particles = buffer.GetParticles();

            Vector2[] offsets = mSwarm.GetOriginalOffsets();
            Vector2[] sourceValues = mSwarm.GetOriginalSourcePositions();
            RectangleF sourceBounds = mSwarm.GetSourceBounds();
            // Holds the source bounds width, which is used below as the divisor that turns a
            // source X into a fraction of the width.
            float widthReciprocal = mSwarm.GetSourceBounds().Width;
            int iterations = mSwarm.GetNumIterations();

            for (int i = 0; i < totalCount; i++)
            {
                byte rand1 = particles[startIndex].mRandom1;
                byte rand2 = particles[startIndex].mRandom2;

                float n = ((float)rand1) / 255.0f;
                float n2 = ((float)rand2) / 255.0f;

                Vector2 ssOffset = offsets[startIndex];
                Vector2 sourcePosition = sourceValues[startIndex];
                Vector2 position = mPosition;

                float smallN = n;
                // Square root biases particles outward: n = 0.25 gives 0.5, which puts the radius
                // halfway between min and max.
                smallN = (float)Math.Pow(smallN, 0.5);

                float radius = MathHelper.Lerp(mMinRadius, mMaxRadius, smallN);
                // Particles with a small smallN turn at the full phase and the outermost ones at
                // half of it.
                float rad = MathHelper.Lerp(mRadiansElapsed, mRadiansElapsed * 0.5f, smallN);

                float randomOffset = MathHelper.Lerp(-mSpeedRandomization, mSpeedRandomization, n2);

                // With mSpeedRandomization at 0.2, n2 scales the phase by a factor from 0.8 to
                // 1.2.
                rad *= 1.0f + randomOffset;

                float normalized = (sourcePosition.X / widthReciprocal);
                // Phase starts at 2π times the source X fraction, so a source at half the width
                // begins at π.
                normalized = MathHelper.TwoPi * normalized;
                normalized += rad;

                float freq = 4;
                float freqRand = 8;

                float rand = MathHelper.Lerp(freq, freqRand, n2);
                // The amplitude is 2n and the frequency multiplier runs from 4 to 8 with n2; for
                // example, n = 1 gives a wobble of ±2.
                float yOffset = 4 * (n * 0.5f) * (float)Math.Cos(normalized * rand);

                position.Y = position.Y + yOffset;

                mAngleRandom.Reinitialise(i * 9999999);
                float angle = mAngleRandom.NextFloat();
                Vector2 dir = THUtil.GetVectorFromAngle(angle * MathHelper.TwoPi);

                float sinValue = (float)(Math.Sin(normalized));

                // With the phase, the offset along dir swings between -radius and +radius.
                float offset = (sinValue) * (radius);

                Vector2 offsetVec = position + dir * offset;

                Vector2 newPosition;

                int alpha=0;

                if (mLerpToSource > 0)
                {
                    // f is the particle's place in the pass, from 0 to 1. For example, with taper
                    // height 0.2 and amount 0.5, lerp is 0.4. Particles with f ≤ 0.4 sit fully at
                    // mSpawnPosition plus their offset, those with f ≥ 0.6 stay on their swarm
                    // path, and f = 0.5 gives a taper of 0.5 and a smoothstep of 0.5, so it sits
                    // halfway. As the amount rises toward 1, more of the pass returns to its
                    // source.
                    float f = ((float)i / (float)totalCount);
                    float start = -mTaperHeight;
                    float end = 1.0f;
                    float lerp = MathHelper.Lerp(start, end, mLerpToSource);
                    float taper = MathHelper.Clamp((f - lerp) / mTaperHeight, 0, 1);

                    float oneMinusTaper = 1.0f - taper;
                    oneMinusTaper = MathHelper.SmoothStep(0, 1, oneMinusTaper);
                    newPosition = Vector2.Lerp(offsetVec, mSpawnPosition + ssOffset, oneMinusTaper);

                    // Written as the red component of the colour below, with green, blue and alpha
                    // all 255; it stays 0 outside this branch.
                    alpha=(int)(oneMinusTaper*255.0f);
                }
                else if (mLerpToTarget > 0) {
                    float f = ((float)i / (float)totalCount);
                    float start = -mTaperHeight;
                    float end = 1.0f;
                    float lerp = MathHelper.Lerp(start, end, mLerpToTarget);
                    float taper = MathHelper.Clamp((f - lerp) / mTaperHeight, 0, 1);

                    // Same taper as the source branch, but the blend toward the target is linear,
                    // with no smoothstep.
                    float oneMinusTaper = 1.0f - taper;

                    newPosition = Vector2.Lerp(offsetVec, mTargetPosition, oneMinusTaper);
                }
                else
                {
                    newPosition = offsetVec;
                }

                particles[startIndex].mPosition = newPosition;

                particles[startIndex].mColor = new Color(alpha, 255, 255, 255);

                // Wraps around the ring buffer.
                startIndex = (startIndex + 1) % particles.Length;
            }
        }
    }
}
