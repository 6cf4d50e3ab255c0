/*
 * Gives each chosen particle a randomly picked tile of the buffer's texture and a quad exactly one
 * tile in size, centred on the particle. Tile counts use integer division, so partial tiles at the
 * right or bottom edge are never picked. For example, a 64 by 32 texture with 8 by 8 tiles gives 8
 * by 4 tiles, and tile (3, 1) maps to UV rectangle (0.375, 0.25, 0.125, 0.25). The walk covers
 * either the newly spawned batch or all live particles, wrapping around the ring array.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THRandomUVParticlePlugin : THParticlePlugin
    {
        private int mPixelWidth;
        private int mPixelHeight;

        public THRandomUVParticlePlugin(int pixelWidth, int pixelHeight) : base()
        {
            mPixelWidth = pixelWidth;
            mPixelHeight = pixelHeight;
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

            THFastRandom random = buffer.GetRandom();
            
            THParticle[] particles = buffer.GetParticles();

            Texture2D texture = buffer.GetTexture();

            int uCount = (texture.Width / mPixelWidth);
            int vCount = (texture.Height / mPixelHeight);

            // The four corners are the same for every particle, so they are built once, outside
            // the loop.
            Vector2 topLeft = new Vector2(-mPixelWidth * 0.5f, -mPixelHeight * 0.5f);
            Vector2 topRight = new Vector2(mPixelWidth * 0.5f, -mPixelHeight * 0.5f);
            Vector2 bottomLeft = new Vector2(-mPixelWidth * 0.5f, mPixelHeight * 0.5f);
            Vector2 bottomRight = new Vector2(mPixelWidth * 0.5f, mPixelHeight * 0.5f);

            for (int i = 0; i < count; ++i)
            {
                int randomU = random.Next(0, uCount);
                int randomV = random.Next(0, vCount);

                // The U and V offsets are the tile index scaled by the tile size, then divided
                // by the texture size, so the chosen origin is the top-left of the picked tile.
                particles[nextindex].mTexCoords = new RectangleF((float)(randomU * mPixelWidth) / (float)texture.Width, (float)(randomV * mPixelHeight) / (float)texture.Height, (float)mPixelWidth / (float)texture.Width, (float)mPixelHeight / (float)texture.Height);
                particles[nextindex].mVertexOffset0 = topLeft;
                particles[nextindex].mVertexOffset1 = topRight;
                particles[nextindex].mVertexOffset2 = bottomLeft;
                particles[nextindex].mVertexOffset3 = bottomRight;

                nextindex = ((nextindex + 1) % particles.Length);
            }
        }
    }
}
