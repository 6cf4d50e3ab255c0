/*
 * Three hacking window results; APPLY_HACK, not CONTINUE, is value 0 and so the default.
 */
namespace WelveRex
{
    public enum THNPCHackingWindowResults
    {
        APPLY_HACK,
        INSUFFICIENT_NANOS,
        CONTINUE,
    }
}
