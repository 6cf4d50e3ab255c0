/*
 * Three reaction kinds: none, reflected or tangential to the surface.
 */
namespace WelveRex
{
    public enum THCollisionReactionType
    {
        None,
        Reflected,
        Tangential,
    }
}
