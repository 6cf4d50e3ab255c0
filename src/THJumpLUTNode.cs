using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// One tile of a walking path's jump lookup table: its offset from the origin tile and the jump
    /// trajectories that start there (null when there are none).
    /// </summary>
    internal struct THJumpLUTNode
    {
        public Point mOffset;
        public List<THJumpTrajectory> mTrajectories;
    }
}
