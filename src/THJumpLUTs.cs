/*
 * Holds a static table of 36 integers, the same count as NORMAL_JUMP_MAX_FRAMES.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THJumpLUTs
    {
        public enum THJumpFlags
        {
            NORMAL_JUMP_MAX_FRAMES = 36,
        };

        static public int[] mIndraJumpLUT = new int[] {
    5,5,5,4,4,4,3,3,3,3,3,2,3,2,2,2,2,2,2,2,2,2,1,1,1,1,1,1,0,1,0,1,0,0,0,0 };
    }
}
