/*
 * Two states: RETURNING is 0, the default, and DEPARTING is 1.
 */
namespace WelveRex
{
    public enum THGishruState
    {
        RETURNING,
        DEPARTING,
    }
}
