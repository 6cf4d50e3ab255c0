/*
 * AI state types numbered in declaration order; AGGRO is the default zero.
 */
namespace WelveRex
{
    public enum THAIStateType
    {
        AGGRO,
        PATROL,
        INVESTIGATION,
        HUNTING,
    }
}
