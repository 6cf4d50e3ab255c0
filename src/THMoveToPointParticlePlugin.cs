/*
 * Steers particles toward a settable point by overwriting each one's velocity with a vector of
 * length mSpeed, leaving positions for other code to advance. Update walks the buffer as a ring,
 * either over all alive particles from the oldest or over just the newly spawned batch. The
 * attract point and speed persist between calls.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THMoveToPointParticlePlugin : THParticlePlugin
    {
        internal THMoveToPointParticlePlugin(float speed)
        {
            mSpeed = speed;
        }

        internal void SetAttractPoint(Vector2 point)
        {
            mAttractPoint = point;
        }

        internal void SetSpeed(float amount)
        {
            mSpeed = amount;
        }

        public override void Update
        (
            THParticleBuffer buffer,
            float elapsedFrames,
            bool newlySpawnedOnly = false
        )
        {
            int aliveCount;
            int startIndex;
            if (newlySpawnedOnly)
            {
                aliveCount = buffer.GetSpawnCount();
                startIndex = buffer.GetSpawnStart();
            }
            else
            {
                aliveCount = buffer.GetAliveCount();
                startIndex = buffer.GetOldestIndex();
            }
            if (aliveCount == 0)
            {
                return;
            }
            THParticle[] particles = buffer.GetParticles();
            for (int i = 0; i < aliveCount; i++)
            {
                THParticle particle = particles[startIndex];
                Vector2 position = particle.mPosition;
                Vector2 direction = Vector2.Normalize(mAttractPoint - position);
                // Replaces the velocity rather than adding to it; direction is unit length, so
                // speed 3 gives a velocity of length 3.
                particles[startIndex].mVelocity = direction * mSpeed;
                // Wraps around the array, e.g. length 100, start 98, count 4 visits 98, 99, 0, 1.
                startIndex = (startIndex + 1) % particles.Length;
            }
        }

        private Vector2 mAttractPoint;
        private float mSpeed;
    }
}
