using System;

namespace WelveRex
{
    /// <summary>
    /// One of the tri-cone's lasers.
    /// </summary>
    struct THTriConeLaser
    {
        public THLaser mLaser;
    }
}
