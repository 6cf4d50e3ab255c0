using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// A character broken into a swarm of particles, one per cell of a grid laid over the
    /// sprite's current frame (times the number of iterations), each showing its cell of the
    /// frame's texture. The swarm plugins move the particles; they read, per buffer slot, the
    /// particle's offset from the character in the assembled figure (GetOriginalOffsets) and its
    /// place in the source frame (GetOriginalSourcePositions, 0 to the source bounds' size).
    /// Particles never age: they live from Spawn until Clear.
    /// </summary>
    class THNanoSwarm
    {
        #region Private Members

        private const string SWARM_TECHNIQUE = "SwarmTechnique";

        private THParticleManager mParticleManager;
        private THBaseSprite mSprite;
        private THParticleBuffer mBuffer;
        private int mWidthFragments;
        private int mHeightFragments;
        private int mNumIterations;
        /// <summary>
        /// How far, as a fraction of a cell, a particle's source point may stray from its cell's
        /// centre. 0 puts every iteration of a cell on the same point.
        /// </summary>
        private float mRandomSourceVariation = 1.0f;
        private THFastRandom mRandom;

        /// <summary>
        /// Per buffer slot: the particle's source point as a fraction (0 to 1) of the frame.
        /// </summary>
        private Vector2[] mSourceFractions;
        private Vector2[] mOriginalOffsets;
        private Vector2[] mOriginalSourcePositions;
        /// <summary>
        /// The current frame's rectangle in the texture, in pixels.
        /// </summary>
        private RectangleF mSourceBounds;

        #endregion

        #region Construction

        /// <summary>
        /// Makes the swarm's buffer for the sprite's texture, so the sprite must be initialised.
        /// </summary>
        public THNanoSwarm(THParticleManager particleManager, THBaseSprite sprite, Effect effect, int widthFragments, int heightFragments, int numIterations)
        {
            mParticleManager = particleManager;
            mSprite = sprite;
            mWidthFragments = widthFragments;
            mHeightFragments = heightFragments;
            mNumIterations = numIterations;
            mRandom = new THFastRandom(1934232355);

            int count = widthFragments * heightFragments * numIterations;
            mBuffer = particleManager.AllocateSwarmBuffer(sprite.GetTexture(), count, THRenderLayer.FG, effect, SWARM_TECHNIQUE, THRenderType.Alpha);

            mSourceFractions = new Vector2[count];
            mOriginalOffsets = new Vector2[count];
            mOriginalSourcePositions = new Vector2[count];
        }

        /// <summary>
        /// Takes the buffer out of the particle manager and releases it.
        /// </summary>
        internal void Shutdown()
        {
            mParticleManager.RemoveBuffer(mBuffer);
            mBuffer.Shutdown();
        }

        #endregion

        #region Spawning

        /// <summary>
        /// Fills the buffer with the whole swarm, every particle in its place on the sprite.
        /// </summary>
        internal void Spawn()
        {
            mBuffer.Clear();
            mBuffer.BeginSpawn();

            int count = mSourceFractions.Length;
            int slot = mBuffer.AllocateParticles(ref count);
            THParticle[] particles = mBuffer.GetParticles();

            Vector2 cellSize = new Vector2(1.0f / mWidthFragments, 1.0f / mHeightFragments);
            int spawned = 0;
            for (int y = 0; y < mHeightFragments && spawned < count; y++)
            {
                for (int x = 0; x < mWidthFragments && spawned < count; x++)
                {
                    for (int i = 0; i < mNumIterations && spawned < count; i++)
                    {
                        Vector2 jitter = new Vector2(mRandom.NextFloat() - 0.5f, mRandom.NextFloat() - 0.5f) * mRandomSourceVariation;
                        mSourceFractions[slot] = (new Vector2(x, y) + new Vector2(0.5f, 0.5f) + jitter) * cellSize;

                        THParticle particle = new THParticle();
                        particle.mIsAlive = true;
                        particle.mID = (uint)slot;
                        particle.mColor = Color.White;
                        particle.mRandom1 = (byte)mRandom.Next(256);
                        particle.mRandom2 = (byte)mRandom.Next(256);
                        particles[slot] = particle;

                        slot = (slot + 1) % particles.Length;
                        spawned++;
                    }
                }
            }

            UpdateSourceValues();

            // Every particle starts on its place in the figure.
            for (int i = 0; i < particles.Length; i++)
            {
                particles[i].mPosition = mSprite.GetPosition() + mOriginalOffsets[i];
            }

            mBuffer.EndSpawn();
        }

        /// <summary>
        /// Kills every particle of the swarm.
        /// </summary>
        internal void Clear()
        {
            mBuffer.Clear();
        }

        /// <summary>
        /// Moves every particle to the point of the bounds that matches its place in the source
        /// frame, so the swarm starts as the figure stretched over the bounds.
        /// </summary>
        internal void AssembleAtBounds(RectangleF bounds)
        {
            THParticle[] particles = mBuffer.GetParticles();
            for (int i = 0; i < particles.Length; i++)
            {
                particles[i].mPosition = new Vector2(bounds.X + mSourceFractions[i].X * bounds.Width,
                    bounds.Y + mSourceFractions[i].Y * bounds.Height);
            }
        }

        internal void SetRandomSourceVariation(float variation)
        {
            mRandomSourceVariation = variation;
        }

        #endregion

        #region Source Values

        /// <summary>
        /// Re-reads the sprite's current frame, origin, angle, scale and flip, and recomputes each
        /// particle's source point, offset in the figure and texture cell, so the assembled swarm
        /// follows the sprite's animation.
        /// </summary>
        internal void UpdateSourceValues()
        {
            THSprite sprite = mSprite as THSprite;
            if (sprite == null || sprite.GetCurrentFrame() == null)
            {
                return;
            }

            Texture2D texture = sprite.GetTexture();
            mSourceBounds = (RectangleF)sprite.GetCurrentFrame().GetSourceRect();

            Vector2 origin = sprite.GetOrigin();
            Vector2 scale = sprite.GetScale();
            Matrix rotation = Matrix.CreateRotationZ(sprite.GetAngle());
            SpriteEffects flip = sprite.GetFlip();
            bool flipH = (flip & SpriteEffects.FlipHorizontally) != 0;
            bool flipV = (flip & SpriteEffects.FlipVertically) != 0;

            Vector2 cellPixels = new Vector2(mSourceBounds.Width / mWidthFragments, mSourceBounds.Height / mHeightFragments);
            Vector2 halfCell = cellPixels * 0.5f * scale;
            float texelWidth = cellPixels.X / texture.Width;
            float texelHeight = cellPixels.Y / texture.Height;

            THParticle[] particles = mBuffer.GetParticles();
            for (int i = 0; i < particles.Length; i++)
            {
                Vector2 sourcePosition = mSourceFractions[i] * new Vector2(mSourceBounds.Width, mSourceBounds.Height);
                mOriginalSourcePositions[i] = sourcePosition;

                // The origin is measured in the drawn (flipped) frame, so the point is flipped
                // before it is placed.
                Vector2 drawnPosition = sourcePosition;
                if (flipH)
                {
                    drawnPosition.X = mSourceBounds.Width - drawnPosition.X;
                }
                if (flipV)
                {
                    drawnPosition.Y = mSourceBounds.Height - drawnPosition.Y;
                }
                mOriginalOffsets[i] = Vector2.Transform((drawnPosition - origin) * scale, rotation);

                // The particle shows the cell of the texture around its source point, mirrored
                // with the sprite.
                float u = (mSourceBounds.X + sourcePosition.X) / texture.Width - texelWidth * 0.5f;
                float v = (mSourceBounds.Y + sourcePosition.Y) / texture.Height - texelHeight * 0.5f;
                particles[i].mTexCoords = new RectangleF(flipH ? u + texelWidth : u, flipV ? v + texelHeight : v,
                    flipH ? -texelWidth : texelWidth, flipV ? -texelHeight : texelHeight);
                particles[i].mRotation = sprite.GetAngle();
                particles[i].mVertexOffset0 = new Vector2(-halfCell.X, -halfCell.Y);
                particles[i].mVertexOffset1 = new Vector2(halfCell.X, -halfCell.Y);
                particles[i].mVertexOffset2 = new Vector2(-halfCell.X, halfCell.Y);
                particles[i].mVertexOffset3 = new Vector2(halfCell.X, halfCell.Y);
            }
        }

        internal THParticleBuffer GetBuffer()
        {
            return mBuffer;
        }

        internal Vector2[] GetOriginalOffsets()
        {
            return mOriginalOffsets;
        }

        internal Vector2[] GetOriginalSourcePositions()
        {
            return mOriginalSourcePositions;
        }

        internal RectangleF GetSourceBounds()
        {
            return mSourceBounds;
        }

        internal int GetNumIterations()
        {
            return mNumIterations;
        }

        #endregion
    }
}
