/*
 * Stores two random bytes in each chosen particle, drawn from the buffer's shared generator.
 * Next(256) is cast to byte. The newly spawned batch or every live particle is walked from its
 * start index, wrapping around the ring array.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THRandomValuesParticlePlugin : THParticlePlugin
    {
        public THRandomValuesParticlePlugin() : base()
        {
        }

        public override void Update(THParticleBuffer buffer, float elapsedFrames, bool newlySpawnedOnly = false)
        {
            int count;
            int nextindex;
            if (newlySpawnedOnly)
            {
                count = buffer.GetSpawnCount();
                nextindex = buffer.GetSpawnStart();
            }
            else
            {
                count = buffer.GetAliveCount();
                nextindex = buffer.GetOldestIndex();
            }

            THParticle[] particles = buffer.GetParticles();
            THFastRandom random = buffer.GetRandom();

            for (int i = 0; i < count; ++i)
            {
                particles[nextindex].mRandom1 = (byte)random.Next(256);
                particles[nextindex].mRandom2 = (byte)random.Next(256);
                nextindex = ((nextindex + 1) % particles.Length);
            }
        }
    }
}
