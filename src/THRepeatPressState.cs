/*
 * States of a repeated press: idle, the first press, and later repeat presses and releases.
 */
namespace WelveRex
{
    public enum THRepeatPressState
    {
        Idle,
        FirstPress,
        RepeatPress,
        AwaitFirstPress,
        RepeatRelease,
    }
}
