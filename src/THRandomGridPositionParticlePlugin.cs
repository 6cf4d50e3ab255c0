/*
 * Moves each chosen particle by a random whole number of its own sizes, within a grid centred on
 * its spawn point. Either the batch just spawned or every live particle is walked, starting at the
 * matching ring index and wrapping at the end of the array. Particle size is the offset from
 * vertex 0 to vertex 3, truncated to an int. The grid bounds use integer division, so a width of 5
 * passes -2 and 2 to the buffer's shared random generator.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    internal class THRandomGridPositionParticlePlugin : THParticlePlugin
    {
        int mGridWidth;
        int mGridHeight;

        public THRandomGridPositionParticlePlugin(int gridWidth, int gridHeight) : base()
        {
            mGridWidth = gridWidth;
            mGridHeight = gridHeight;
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
                Vector2 topLeft = particles[nextindex].mVertexOffset0;
                Vector2 bottomRight = particles[nextindex].mVertexOffset3;
                int particleWidth = (int)(bottomRight.X - topLeft.X);
                int particleHeight = (int)(bottomRight.Y - topLeft.Y);

                int randomWidth = random.Next((-mGridWidth / 2), (mGridWidth / 2));
                int randomHeight = random.Next(-mGridHeight / 2, mGridHeight / 2);

                randomWidth *= particleWidth;
                randomHeight *= particleHeight;
                particles[nextindex].mPosition += new Vector2(randomWidth, randomHeight);
                nextindex = ((nextindex + 1) % particles.Length);
            }

        }    
    }
}
