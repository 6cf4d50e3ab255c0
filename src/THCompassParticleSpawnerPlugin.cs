/** FILE: THCompassParticleSpawnerPlugin.cs
    PURPOSE: A particle plugin that arranges particles around a compass pointing at attractors.
*/

using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
// class: THCompassParticleSpawnerPlugin
    // places particles around a compass center, pointing towards attractors
    internal class THCompassParticleSpawnerPlugin : THParticlePlugin
    {
        // attributes
        private Vector2 mCompassCenter;
        private float mMinCompassRadius;
        private float mMaxCompassRadius;
        private List<Vector2> mAttractors;
        /// <summary>
        /// Particle half-size range: arms toward nearby attractors get the larger 2.5, and arms
        /// toward attractors at the full range get 1.5.
        /// </summary>
        private float mMinParticleRadius = 1.5f;
        private float mMaxParticleRadius = 2.5f;
        private int mNearest;
        private float mMaxRange;
        private float mUncertainty = 0.5f;
        /// <summary>
        /// Round-robin cursor into mAttractors. It persists across updates, so successive
        /// particles, even across frames, cycle through the arms in turn.
        /// </summary>
        private int mNextArm;
        private Vector2 mHeroPos;

        // constructor
        internal THCompassParticleSpawnerPlugin(Vector2 center, float minRadius, float maxRadius)
        {
            mCompassCenter = center;
            mMinCompassRadius = minRadius;
            mMaxCompassRadius = maxRadius;
        }

        // method; SetAttractors
        //
        // sets hero position, attractors, nearest attractor and range
        internal void SetAttractors(Vector2 heroPos, List<Vector2> attractors, int nearest, float maxRange)
        {
            // Update reads this list for every particle, so it must be set and non-empty before
            // the first Update; an empty list makes the arm modulo divide by zero.
            mHeroPos = heroPos;
            mAttractors = attractors;
            mNearest = nearest;
            mMaxRange = maxRange;
        }

        // method; Update
        //
        // perform physics on selected particles
        public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
        {
            // get start & count
            int numSpawned;
            int start;
            if (newlySpawnedOnly)
            {
                numSpawned = buffer.GetSpawnCount();
                start = buffer.GetSpawnStart();
            }
            else
            {
                // Without the newly-spawned flag, every live particle from the oldest onward is
                // placed again on each update.
                numSpawned = buffer.GetAliveCount();
                start = buffer.GetOldestIndex();
            }

            buffer.GetSpawnerData(); 
            // These unit-square corners at plus or minus one are scaled by the particle radius to
            // build a quad whose side is twice that radius.
            Vector2 bottomLeft;
            bottomLeft.X = -1.0f;
            bottomLeft.Y = -1.0f;
            Vector2 bottomRight;
            bottomRight.X = 1.0f;
            bottomRight.Y = -1.0f;
            Vector2 topLeft;
            topLeft.X = -1.0f;
            topLeft.Y = 1.0f;
            Vector2 topRight;
            topRight.X = 1.0f;
            topRight.Y = 1.0f;
            THParticle[] particles = buffer.GetParticles();
            THFastRandom random = buffer.GetRandom();

            // iterate through particles
            for (int i = 0; i < numSpawned; ++i)
            {
                // update attractor
                mNextArm = (mNextArm + 1) % mAttractors.Count;

                // compute position
                Vector2 attractor = mAttractors[mNextArm];
                Vector2 direction = attractor - mHeroPos;
                float distance = direction.Length();
                direction = direction / distance;
                // Example: an attractor 60 units from the hero with a range of 120 gives 0.5, a
                // particle radius of 2.0 and half the random angle spread. Values above 1
                // extrapolate, since Lerp does not clamp.
                float normalizedDistance = distance / mMaxRange;
                // adjust particle size
                float radius = MathHelper.Lerp(mMaxParticleRadius, mMinParticleRadius, normalizedDistance);
                // dim particles not pointed toward nearest arm
                if (mNextArm != mNearest)
                {
                    // Arms other than the nearest have their current color, alpha included, scaled
                    // down by a quarter.
                    particles[start].mColor *= 0.75f;
                }
                // compute angle
                float angle = THUtil.GetAngleFromVector(direction);
                // add uncertainty further away from hero
                float randomAngle = (random.NextFloat() - 0.5f) * MathHelper.TwoPi * mUncertainty;
                // Blending by normalized distance applies none of the random offset for an
                // attractor at the hero and all of it at the full range, so near arms point
                // precisely and far ones scatter.
                angle = MathHelper.Lerp(angle, angle + randomAngle, normalizedDistance);
                // compose position
                float distanceFromCompass = MathHelper.Lerp(mMinCompassRadius, mMaxCompassRadius, random.NextFloat());
                Vector2 offsetForAngle = THUtil.GetVectorFromAngle(angle);
                // Each particle lands at a random distance between the minimum and maximum compass
                // radius along its arm angle, and its rotation below matches that angle.
                Vector2 position = mCompassCenter + (offsetForAngle * distanceFromCompass);
                particles[start].mPosition = position;
                particles[start].mRotation = angle;
                // Each quad maps the whole texture.
                particles[start].mTexCoords = new RectangleF(0.0f, 0.0f, 1.0f, 1.0f);
                particles[start].mVertexOffset0 = (bottomLeft * radius);
                particles[start].mVertexOffset1 = (bottomRight * radius);
                particles[start].mVertexOffset2 = (topLeft * radius);
                particles[start].mVertexOffset3 = (topRight * radius);

                // advance to next
                start = (start + 1) % particles.Length;
            }
        }
    }
}
