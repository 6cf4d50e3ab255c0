/*
 * Turns on the flags given at construction for one tile by OR-ing them in, so flags that are
 * already set stay set and none are cleared.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    struct THSetFlagsFunctor
    {
        THTileFlags mFlags;
        public THSetFlagsFunctor(THTileFlags flags)
        {
            mFlags = flags;
        }
        internal void Apply(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index)
        {
            tiles[index].mFlags |= mFlags;
        }

    }
}
