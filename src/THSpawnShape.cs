/*
 * Spawn area shapes: a single point or a rectangle.
 */
namespace WelveRex
{
    public enum THSpawnShape
    {
        POINT,
        RECTANGLE,
    }
}
