/*
 * Settings that THFractalParallaxLayer reads only when this object is set: zoom range and period,
 * centre, four colours and a time scale.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    public class THFractalParallaxData
    {
        public Vector2 mParallax = new Vector2(1.0f, 1.0f);
        public Vector2 mCenter = Vector2.Zero;
        public float mMinZoom = 1.0f;
        public float mMaxZoom = 1.0f;
        /// <summary>
        /// The zoom finishes one cycle every two times this many frames.
        /// </summary>
        public float mZoomFrames = 600.0f;
        public Color mColor1;
        public Color mColor2;
        public Color mColor3;
        public Color mColor4;
        public float mTimeScale = 1.0f;
    }
}
