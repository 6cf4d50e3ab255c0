/*
 * A sprite sheet name, an animation name and a spacing (zero by default), referenced from
 * THParallaxData.mSpriteData.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THSpriteParallaxData
    {
        public string mSpriteSheet;
        public string mAnimationName;
        public Vector2 mSpacing = Vector2.Zero;
    }
}
