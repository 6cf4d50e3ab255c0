/*
 * Seven speed categories; SNEAK, not NONE, is value 0 and so the default.
 */
namespace WelveRex
{
    public enum THLocomotorSpeedCategory
    {
        SNEAK,
        NONE,
        MIN,
        BASE,
        MEDIUM,
        CONSTANT,
        MAX,
    }
}
