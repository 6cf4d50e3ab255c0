/*
 * Clears any tile that blocks movement or deals damage by replacing it with a default
 * THCollisionTile, and leaves all other tiles as they are.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    struct THClearSolidTilesFunctor
    {
        internal void Apply(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index)
        {
            // now set it blank
            if (tiles[index].GetPassable() == false || tiles[index].GetDamageable())
            {
                tiles[index] = new THCollisionTile();
            }
        }
    }
}
