/*
 * Patrol behaviours to pick from: a left-right loop or an intro spotter.
 */
namespace WelveRex
{
    public enum THPatrolType
    {
        LEFT_RIGHT_LOOP,
        INTRO_SPOTTER,
    }
}
