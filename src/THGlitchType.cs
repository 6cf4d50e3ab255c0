/*
 * Bit flags: NONE is 0 and ADDRESS is the single bit 1.
 */
using System;

namespace WelveRex
{
    [Flags]
    public enum THGlitchType
    {
        NONE = 0,
        ADDRESS = 1,
    }
}
