/*
 * NPC states numbered in declaration order, so IDLE is the default zero.
 */
namespace WelveRex
{
    public enum THAINPCState
    {
        IDLE,
        ACTION,
        LOCOMOTION,
        EMOTING,
        JUMP,
        WALK,
        FLY,
        KNOCKBACK,
    }
}
