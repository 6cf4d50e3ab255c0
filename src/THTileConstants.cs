/*
 * Holds the shared tile edge size, a compile-time constant of 16.
 */
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THTileConstants
    {
        public const int TILE_SIZE = 16;
    }
}
