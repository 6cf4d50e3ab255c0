/*
 * Kinds of path link: fly, walk, jump, two kinds of fall, and start.
 */
namespace WelveRex
{
    public enum THPathLinkType
    {
        FLY,
        START,
        WALK,
        JUMP,
        FALL_THROUGH_PLATFORM,
        FALL_OFF_EDGE,
    }
}
