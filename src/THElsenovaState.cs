/*
 * Ten states numbered 0 to 9 in declaration order; OFFSCREEN, as 0, is the default.
 */
namespace WelveRex
{
    public enum THElsenovaState
    {
        OFFSCREEN,
        EMERGE_1,
        IDLE_1,
        ATTACK_1,
        RETURN_1,
        EMERGE_2,
        KILLING_BLOW,
        WAIT_FOR_BREACH_ATTRACTOR_TO_EXPLODE,
        KILL_TRACE,
        ENDING,
    }
}
