/*
 * Three outcomes a configuration window reports: cancel, continue or done.
 */
namespace WelveRex
{
    public enum THConfigWindowResult
    {
        CANCEL,
        CONTINUE,
        DONE,
    }
}
