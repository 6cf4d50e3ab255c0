/*
 * Side flags with one bit each, so sides combine with bitwise OR.
 */
using System;

namespace WelveRex
{
    [Flags]
    public enum THCollisionDirs
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
    }
}
