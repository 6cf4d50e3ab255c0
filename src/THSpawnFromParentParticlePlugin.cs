/*
 * A particle plugin that moves each processed particle onto a randomly picked live particle of a
 * parent buffer, and can also give it a scaled copy of that parent's velocity and turn it to
 * match. Update covers either only the newly spawned range or every alive particle, and walks the
 * ring buffer from its start index with wraparound.
 */
using System;
using Microsoft.Xna.Framework;
namespace WelveRex
{
    class THSpawnFromParentParticlePlugin : THParticlePlugin
    {
        /// <summary>
        /// The parent buffer is fixed at construction; its live particles are sampled again on
        /// every Update.
        /// </summary>
        THParticleBuffer mParentBuffer;
        /// <summary>
        /// Scale applied to the parent's velocity; at 0 or below, velocity and rotation are left as
        /// they are.
        /// </summary>
        float mVelocityInherit;
        bool mVelocityAligned;

        public THSpawnFromParentParticlePlugin(THParticleBuffer parentBuffer)
        {
            mParentBuffer = parentBuffer;
        }

        internal void SetVelocityInherit(float value)
        {
            mVelocityInherit = value;
        }

        internal void SetVelocityAligned(bool value)
        {
            mVelocityAligned = value;
        }

        public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
        {
            int totalCount;
            int index;
            if (newlySpawnedOnly)
            {
                totalCount = buffer.GetSpawnCount();
                index = buffer.GetSpawnStart();
            }
            else
            {
                totalCount = buffer.GetAliveCount();
                index = buffer.GetOldestIndex();
            }


            THParticle[] parentParticles = mParentBuffer.GetParticles();
            int parentAliveCount = mParentBuffer.GetAliveCount();
            int parentOldest = mParentBuffer.GetOldestIndex();

            THParticle[] particles = buffer.GetParticles();
            THFastRandom random = buffer.GetRandom();

            for (int i = 0; i < totalCount; i++)
            {
                // Offsets from the parent's oldest index and wraps around the array. For example,
                // with a length of 100, oldest 95 and a random value of 7, the pick is 102 % 100 =
                // 2.
                int parentPickIndex = parentOldest + random.Next(0, parentAliveCount);
                parentPickIndex %= parentParticles.Length;
                particles[index].mPosition = parentParticles[parentPickIndex].mPosition;
                if (mVelocityInherit > 0)
                {
                    Vector2 velocity = parentParticles[parentPickIndex].mVelocity * mVelocityInherit;
                    particles[index].mVelocity = velocity;
                    if (mVelocityAligned)
                    {
                        // Adds the velocity angle to the existing rotation rather than replacing
                        // it.
                        particles[index].mRotation += THUtil.GetAngleFromVector(Vector2.Normalize(velocity));
                    }
                }
                // Wraps at the end of the array so ranges that cross it are covered.
                index = (index + 1) % particles.Length;
            }
        }
    }
}
