/*
 * Action phases numbered in declaration order, BEGIN = 0 through FINISHED = 3.
 */
namespace WelveRex
{
    public enum THActionState
    {
        BEGIN,
        EXECUTE,
        END,
        FINISHED,
    }
}
