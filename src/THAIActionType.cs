/*
 * AI action kinds; the default zero value is INVESTIGATE, not NONE.
 */
namespace WelveRex
{
    public enum THAIActionType
    {
        INVESTIGATE,
        MELEE_ATTACK,
        RANGED_ATTACK,
        NONE,
        BASIC,
    }
}
