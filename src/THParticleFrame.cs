using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// One animation frame of a particle sprite: its normalised texture rectangle and the quad's
    /// corner offsets in pixels (0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right).
    /// </summary>
    struct THParticleFrame
    {
        public RectangleF mUVs;
        public Vector2 mVertexOffset0;
        public Vector2 mVertexOffset1;
        public Vector2 mVertexOffset2;
        public Vector2 mVertexOffset3;
    }
}
