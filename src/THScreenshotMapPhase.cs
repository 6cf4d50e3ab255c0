using System;

namespace WelveRex
{
    [Flags]
    internal enum THScreenshotMapPhase : uint
    {
        /// <summary>
        /// Zero means no flags set, so HasFlag(Normal) is always true.
        /// </summary>
        Normal = 0,
        // The same value as Normal, read as "no screenshot phase".
        None = Normal,
        Parallax = 1,
        Foreground = 2
    }
}
