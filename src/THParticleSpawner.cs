/*
 * Emits particles into a ring-buffered THParticleBuffer according to a THParticleSpawnerData
 * definition. Per frame, Update converts the spawn rate and elapsed frames into a whole particle
 * count, keeping the fraction in an accumulator, and calls Spawn. Spawn sets each new particle's
 * position, rotation, velocity, colour, ID, frame and lifetime from the definition and this
 * spawner's random generator, then pre-simulates it so a batch looks evenly spaced in time. The
 * owner sets position, rotation, parent velocity, tint and emission scale between updates.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    internal class THParticleSpawner
    {
        private THParticleSpawnerData mSpawnerData;
        private THParticleManager mParticleManager;
        private THParticleBuffer mParticleBuffer;
        private THFastRandom mRandom;
        private Vector2 mPosition;
        private Vector2 mLastPosition;
        private Vector2 mParentVelocity;
        private float mAngle;
        private float mLastAngle;
        /// <summary>
        /// Holds the fractional particles carried over between frames.
        /// </summary>
        private float mSpawnAccumulator;
        /// <summary>
        /// Starts at zero, so Update spawns nothing until SetEmissionScale is given a positive
        /// value.
        /// </summary>
        private float mEmissionScale;
        private float mAdditionalMaxAge;
        private uint mNextParticleID;
        private Vector4 mTint = Vector4.One;
        private Rectangle mBounds;
        /// <summary>
        /// Makes the first emitting Update start the accumulator at 1 so that a particle appears
        /// immediately.
        /// </summary>
        private bool mIsFirstFrame = true;

        /// <summary>
        /// The buffer comes from the manager and is shared with every other spawner using the same
        /// definition. The initial burst fires here, before any setter runs, so it uses position
        /// zero, angle zero and an emission scale of zero, which scales velocity by 0.75.
        /// </summary>
        public THParticleSpawner(ContentManager content, THParticleSpawnerData spawnerData, THParticleManager particleManager, Effect effect)
        {
            this.mSpawnerData = spawnerData;
            this.mParticleManager = particleManager;
            mRandom = new THFastRandom(spawnerData.mSeed);

            mParticleBuffer = mParticleManager.AllocateBuffer(spawnerData, effect, mSpawnerData.mTechnique, spawnerData.mMaxCount);
            mParticleBuffer.SetDrag(mSpawnerData.mDrag);
            mParticleBuffer.SetVelocityAligned(spawnerData.mVelocityAligned);
            mParticleBuffer.SetIntensity(spawnerData.mIntensity);

            mBounds = spawnerData.mBounds;

            if (spawnerData.mInitialCount > 0)
            {
                Spawn(spawnerData.mInitialCount);
            }
        }

        //Alternative constructor for spawners that don't have a parent buffer if a particle manager hasn't been constructed somehow.
        public THParticleSpawner(ContentManager content, THParticleSpawnerData spawnerData, Effect effect)
        {
            mSpawnerData = spawnerData;
            mRandom = new THFastRandom(spawnerData.mSeed);

            // The buffer belongs to this spawner alone and is registered with no manager, so no
            // manager updates or draws it.
            mParticleBuffer = new THParticleBuffer(content, spawnerData, effect, mSpawnerData.mTechnique, spawnerData.mMaxCount);
            mParticleBuffer.SetDrag(mSpawnerData.mDrag);
            mParticleBuffer.SetVelocityAligned(spawnerData.mVelocityAligned);
            mParticleBuffer.SetIntensity(spawnerData.mIntensity);

            mBounds = spawnerData.mBounds;

            if (spawnerData.mInitialCount > 0)
            {
                Spawn(spawnerData.mInitialCount);
            }
        }

        public THParticleSpawnerData GetSpawnerData()
        {
            return mSpawnerData;
        }


        public THParticleBuffer GetBuffer()
        {
            return mParticleBuffer;
        }

        /// <summary>
        /// Returns the buffer's whole ring array, including slots that hold no live particle.
        /// </summary>
        public THParticle[] GetParticles()
        {
            return mParticleBuffer.GetParticles();
        }

        internal void SetPosition(Vector2 position)
        {
            mPosition = position;
        }

        internal void SetVelocity(Vector2 velocity)
        {
            mParentVelocity = velocity;
        }

        internal void SetRotation(float rotation)
        {
            mAngle = rotation;
        }

        internal void SetTint(Vector4 tint)
        {
            mTint = tint;
        }

        internal void SetBounds(Rectangle bounds)
        {
            mBounds = bounds;
        }

        internal float GetEmissionScale()
        {
            return mEmissionScale;
        }

        internal void SetEmissionScale(float emissionScale)
        {
            this.mEmissionScale = emissionScale;
        }

        internal void SetAdditionalMaxAge(float additionalAge)
        {
            mAdditionalMaxAge = additionalAge;
        }

        /// <summary>
        /// Applies to the buffer, so every spawner sharing that buffer gets the same scale.
        /// </summary>
        internal void SetAdditionalScale(Vector2 additionalScale)
        {
            mParticleBuffer.SetAdditionalScale(additionalScale);
        }

        internal void Update(float elapsedFrames)
        {
            if (mEmissionScale > 0)
            {
                if (mIsFirstFrame)
                {
                    mSpawnAccumulator = 1.0f;
                    mIsFirstFrame = false;
                }
                // Converts particles per second into particles per frame at 60 frames per second.
                // For example, 90 PPS at scale 1 gives 1.5 per frame.
                float spawnRate = mSpawnerData.mPPS * (1.0f / 60.0f) * mEmissionScale;

                // Continuing that example with 1 elapsed frame on the first frame: 1 + 1.5 = 2.5,
                // so 2 particles spawn and 0.5 is carried over.
                mSpawnAccumulator += elapsedFrames * spawnRate;
                float floorDouble = (float)Math.Floor(mSpawnAccumulator);
                if (floorDouble > 0)
                {
                    float simulate_time_delta = 0.0f;
                    if (spawnRate > 0)
                    {
                        // Frames between consecutive particles; at 1.5 per frame this is about
                        // 0.667.
                        simulate_time_delta = 1.0f / spawnRate;
                    }
                    float remainder = mSpawnAccumulator - floorDouble;
                    // How long ago the newest particle would have been emitted, 0.5 * 0.667 =
                    // 0.333 frames in that example.
                    float most_recent_simulate_time = remainder * simulate_time_delta;

                    Spawn((int)floorDouble, simulate_time_delta, most_recent_simulate_time);
                    mSpawnAccumulator = remainder;
                }
             }

            mLastPosition = mPosition;
            mLastAngle = mAngle; 
        }

        public Vector2 ComputeSpawnPosition()
        {
            Vector2 returnPosition = Vector2.Zero;

            switch (mSpawnerData.mSpawnShape)
            {
                case THSpawnShape.POINT:
                {
                    returnPosition = Vector2.Zero;
                    break;
                }
                case THSpawnShape.RECTANGLE:
                {
                    returnPosition.X = MathHelper.Lerp(mBounds.X, mBounds.Right, (float)mRandom.NextDouble());
                    returnPosition.Y = MathHelper.Lerp(mBounds.Y, mBounds.Bottom, (float)mRandom.NextDouble());
                    break;
                }
            }

            return returnPosition;
        }

        internal void Spawn(int count)
        {
            Spawn(count, 0, 0);
        }

        internal void Spawn(int count, float simulate_time_delta, float most_recent_particle_simulate_time)
        {


            mParticleBuffer.BeginSpawn();
            // The count is passed by reference so the buffer may change it, and the loop then uses
            // the value it hands back. The returned index is where writing starts in the ring.
            int startIndex = mParticleBuffer.AllocateParticles(ref count);

            THParticle[] particles = mParticleBuffer.GetParticles();
            float ageVariation = mSpawnerData.mMaxAge * mSpawnerData.mAgeVariation;
            float rotationVariation = mSpawnerData.mRotationRateVariation;
            float increment = MathHelper.ToRadians(mSpawnerData.mInitialRotationIncrement);
            Matrix rotationMatrix = Matrix.CreateRotationZ(mAngle);
            Vector2 spawnPosition = mPosition + Vector2.Transform(mSpawnerData.mStartOffset, rotationMatrix);

            int modIndex = startIndex;

            // Age of the oldest particle in the batch: in the example 0.667 * (2 - 1) + 0.333 =
            // 1.0 frames for the first particle and 0.333 for the second.
            float local_time = simulate_time_delta * (count - 1) + most_recent_particle_simulate_time;

            for (int loopIndex = 0; loopIndex < count; ++loopIndex)
            {
                THParticle particle = new THParticle();
                particle.mIsAlive = true;

                float angle = mAngle;

                particle.mPosition = spawnPosition + ComputeSpawnPosition();

                // The variation setting is a total spread in degrees that is split evenly around
                // zero; for example 90 gives a random angle within plus or minus 45 degrees.
                float variation = MathHelper.ToRadians(mSpawnerData.mInitialRotationVariation * 0.5f);
                variation = MathHelper.Lerp(-variation, variation, (float)mRandom.NextDouble());
                // The increment is compared in radians, so snapping only happens for increments
                // above about 57.3 degrees; the 1 degree default never snaps.
                if (increment > 1)
                {
                    variation = THUtil.RoundBetter(variation, increment);
                }

                particle.mRotation = variation;

                float angleVariation = MathHelper.ToRadians(mSpawnerData.mVelocityAngleVariation * 0.5f);
                angleVariation = MathHelper.Lerp(-angleVariation, angleVariation, (float)mRandom.NextDouble());
                // Each particle's direction is the spawner angle plus its own random spread,
                // applied to the base velocity from the definition.
                Matrix angleMatrix = Matrix.CreateRotationZ(angle + angleVariation);
                particle.mVelocity = Vector2.Transform(mSpawnerData.mVelocity, angleMatrix);

                if (mSpawnerData.mInitialVelocityAligned)
                {
                    particle.mRotation += THUtil.GetAngleFromVector(Vector2.Normalize(particle.mVelocity));
                }

                // A speed variation of 0.2 scales speed by a random factor between 0.8 and 1.2.
                float speedScale = 1.0f + MathHelper.Lerp(-mSpawnerData.mSpeedVariation, mSpawnerData.mSpeedVariation, (float)mRandom.NextDouble());
                particle.mVelocity *= speedScale;
                // Lerp is not clamped, so an emission scale of 0 gives 0.75, 1 gives 1.0, and
                // values above 1 make particles faster still.
                particle.mVelocity *= MathHelper.Lerp(0.75f, 1.0f, mEmissionScale);

                particle.mVelocity += mParentVelocity * mSpawnerData.mVelocityInheritPercent;
                particle.mAcceleration = mSpawnerData.mAcceleration;

                float rotationRate = MathHelper.Lerp(mSpawnerData.mRotationRate - rotationVariation, mSpawnerData.mRotationRate + rotationVariation, (float)mRandom.NextDouble());

                // Leftward-moving particles spin in the opposite direction, mirroring the spin
                // with the direction of travel.
                if (particle.mVelocity.X < 0)
                {
                    particle.mRotationRate = -rotationRate;
                }
                else
                {
                    particle.mRotationRate = rotationRate;
                }

                particle.mColor = new Color(mSpawnerData.mColor * mTint);

                if (mSpawnerData.mUniqueIDs)
                {
                    // IDs count per spawner, not per buffer, so spawners sharing a buffer can
                    // issue the same ID.
                    particle.mID = mNextParticleID++;
                }
                else
                {
                    particle.mID = 0;
                }

                if (mSpawnerData.mHoldFirstFrame)
                {
                    THParticleFrame[] frameInfo = mParticleBuffer.GetFrameInfo();
                    // The frame is picked by ID modulo frame count; with 4 frames, IDs 0 to 5 get
                    // frames 0, 1, 2, 3, 0, 1, while a zero ID always gets frame 0.
                    uint iframe = particle.mID % (uint)frameInfo.Length;
                    particle.mTexCoords = frameInfo[iframe].mUVs;
                    particle.mVertexOffset0 = frameInfo[iframe].mVertexOffset0;
                    particle.mVertexOffset1 = frameInfo[iframe].mVertexOffset1;
                    particle.mVertexOffset2 = frameInfo[iframe].mVertexOffset2;
                    particle.mVertexOffset3 = frameInfo[iframe].mVertexOffset3;
                }

                if (mSpawnerData.mMaxAge > 0)
                {
                    // Age variation is a fraction of the maximum age; a maximum of 10 with
                    // variation 0.2 gives a random lifetime between 8 and 12 before the extra age
                    // is added.
                    particle.mMaxAge = MathHelper.Lerp(mSpawnerData.mMaxAge - ageVariation, mSpawnerData.mMaxAge + ageVariation, (float)mRandom.NextDouble());
                    particle.mMaxAge += mAdditionalMaxAge;

                    // Keeps a positive lifetime even when the variation or a negative extra age
                    // pushes it to zero or below.
                    if (particle.mMaxAge <= 0)
                    {
                        particle.mMaxAge = 0.01f;
                    }
                }
                else
                {
                    particle.mMaxAge = 0;
                }

                particle.mAge = 0;
                // Advances the fresh particle by its offset time; local_time then drops by one
                // spacing, so each later particle in the batch is younger.
                mParticleBuffer.SimulateParticle(ref particle, local_time);
                local_time -= simulate_time_delta;
                
                particles[modIndex] = particle;
                // Wraps to the start of the array, matching the buffer's ring layout.
                modIndex = (modIndex + 1) % particles.Length;
            }

            mParticleBuffer.EndSpawn();
        }
    }
}
