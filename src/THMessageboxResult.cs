namespace WelveRex
{
    public enum THMessageboxResult
    {
        CONTINUE,
        CLOSED,
        OK,
        NO,
        CANCEL,
        // Other names callers use for CONTINUE: the box is still open and no result is ready.
        NONE = CONTINUE,
        OPEN = CONTINUE,
        STILL_OPEN = CONTINUE,
    }
}
