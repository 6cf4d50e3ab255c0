/*
 * Six double-tap states numbered 0 to 5 in order; Idle is the default.
 */
namespace WelveRex
{
    public enum THDoubleTapState
    {
        Idle,
        SecondTap,
        AwaitFirstTap,
        FirstTap,
        HeldTooLong,
        Release,
    }
}
