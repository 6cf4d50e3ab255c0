/*
 * Bit flags: FIRE (1) and ACTION_END (2) can combine, giving 3 for both.
 */
using System;

namespace WelveRex
{
    [Flags]
    public enum THFrameFlags
    {
        NONE = 0,
        FIRE = 1,
        ACTION_END = 2,
    }
}
