/*
 * A vertical colour gradient for a bitmap layer. Rows and colours go to the shader as they are,
 * the reflected flag becomes 1 or 0, and the offset and parallax position the gradient
 * independently of the texture.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THGradientParallaxData
    {
        public float mStartY;
        public bool mReflected;
        public Color mStartColor = new Color(255, 255, 255, 0);
        public Color mEndColor = new Color(255, 255, 255, 255);
        public float mEndY = 240;
        public Vector2 mOffset = Vector2.Zero;
        public Vector2 mParallax = new Vector2( 1.0f, 1.0f );
    }
}
