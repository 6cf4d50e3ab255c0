using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// One particle in a THParticleBuffer. A value type: the buffer keeps them in an array and
    /// plugins change them in place by index. Times are in frames; mAge is the fraction of
    /// mMaxAge lived (0 to 1).
    /// </summary>
    struct THParticle
    {
        public bool mIsAlive;
        public uint mID;
        public Vector2 mPosition;
        public Vector2 mVelocity;
        public Vector2 mAcceleration;
        public float mRotation;
        public float mRotationRate;
        public float mAge;
        public float mMaxAge;
        public float mTotalElapsedFrames;
        public Color mColor;
        /// <summary>
        /// Normalised texture rectangle of the current frame.
        /// </summary>
        public RectangleF mTexCoords;
        /// <summary>
        /// Corner offsets from the position, in pixels: 0 top-left, 1 top-right, 2 bottom-left,
        /// 3 bottom-right.
        /// </summary>
        public Vector2 mVertexOffset0;
        public Vector2 mVertexOffset1;
        public Vector2 mVertexOffset2;
        public Vector2 mVertexOffset3;
        /// <summary>
        /// Per-particle random bytes for plugins, set by THRandomValuesParticlePlugin.
        /// </summary>
        public byte mRandom1;
        public byte mRandom2;
    }
}
