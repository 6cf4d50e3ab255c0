/*
 * Names the shape kinds a collidable can take, plus NONE and MULTI.
 */
namespace WelveRex
{
    public enum THCollidableType
    {
        NONE,
        POINT,
        LINESEGMENT,
        RECTANGLE,
        CIRCLE,
        MULTI,
        ORIENTEDRECTANGLE,
    }
}
