/*
 * Turns off the flags given at construction for one tile. For example, tile flags 0110 with given
 * flags 0010 give 0100.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    struct THUnSetFlagsFunctor
    {
        THTileFlags mFlags;
        public THUnSetFlagsFunctor(THTileFlags flags)
        {
            mFlags = flags;
        }
        internal void Apply(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index)
        {
            tiles[index].mFlags &= ~mFlags;
        }

    }
}
