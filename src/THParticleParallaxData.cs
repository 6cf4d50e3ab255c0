/*
 * A spawner name, a bounds-type selector and a rectangle for a particle layer, referenced from
 * THParallaxData.mParticleData.
 */
namespace WelveRex
{
    public class THParticleParallaxData
    {
        public string mSpawnerName;
        public THParticleParallaxBoundsType mBoundsType;
        public RectangleF mBounds;
    }
}
