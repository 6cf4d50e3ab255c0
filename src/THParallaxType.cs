/*
 * Seven parallax kinds; BREACH is value 0 and the default of an unset field.
 */
namespace WelveRex
{
    public enum THParallaxType
    {
        BREACH,
        BITMAP,
        FRACTAL,
        GRADIENT,
        PARTICLE,
        SPRITE,
        TUBE,
    }
}
