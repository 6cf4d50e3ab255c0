/*
 * Names the open, closed, opening, closing and PAUSE1 states of a window frame.
 */
namespace WelveRex
{
    public enum THWindowFrameState
    {
        OPEN,
        CLOSING,
        CLOSED,
        OPENING,
        PAUSE1,
    }
}
