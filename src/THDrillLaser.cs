using System;

namespace WelveRex
{
    /// <summary>
    /// One of the drill's lasers.
    /// </summary>
    struct THDrillLaser
    {
        public THLaser mLaser;
    }
}
