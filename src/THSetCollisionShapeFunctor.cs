/*
 * Adds a fixed collision shape to one tile. The shape given at construction is OR-ed into the
 * tile's existing shape bits, so no bit that is already set gets cleared.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    struct THSetCollisionShapeFunctor
    {
        THTileCollisionShape mShape;
        public THSetCollisionShapeFunctor(THTileCollisionShape shape)
        {
            mShape = shape;
        }
        internal void Apply(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index)
        {
            tiles[index].CollisionShape |= mShape;
        }

    }
}
