/*
 * Holds a single member, USER_BOUNDS, which as value 0 is also the default.
 */
namespace WelveRex
{
    public enum THParticleParallaxBoundsType
    {
        USER_BOUNDS,
    }
}
