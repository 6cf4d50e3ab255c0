/*
 * Makes passable field tiles solid where no living hero stands, and lets that change be undone.
 * Apply saves a tile's original state in the current room and then marks the tile impassable.
 * Remove asks the room to restore the saved state for such tiles that are now impassable.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    struct THWalkOnWaterFunctor
    {
        THTileMapGroup mTileMap;
        public THWalkOnWaterFunctor(THTileMapGroup tileMap)
        {
            mTileMap = tileMap;
        }
        internal void Apply(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index)
        {
            if (tiles[index].GetPassable() && tiles[index].GetIsField() && !tiles[index].GetGlitchable())
            {
                // The index is row-major over the stored group's width, so with width 20, index 45
                // gives x 5 and y 2.
                int x = index % mTileMap.mWidthTiles;
                int y = index / mTileMap.mWidthTiles;
                RectangleF tileBounds = THCollisionTile.GetBounds(x, y);

                bool intersects = false;

                // Only living heroes count, and the scan stops at the first overlap, so a tile
                // under any living hero stays passable.
                foreach (THHero hero in DalviLin.GetGameplay().GetCurrentRoom().GetHeroes())
                {
                    if (hero.IsDyingOrDead() == false)
                    {
                        intersects |= (tileBounds.Intersects(hero.GetWorldCollisionBounds().CreateBoundingRect()));
                        if (intersects == true)
                        {
                            break;
                        }
                    }
                }

                if (intersects == false)
                {
                    THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
                    // The state is stored before the tile changes so that Remove can put it back.
                    room.StoreOriginalTileState(index, room.GetTileMapGroup().GetProperties(index));
                    tiles[index].SetPassable(false);
                }

            }

        }
        internal void Remove(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index)
        {
            if (!tiles[index].GetPassable() && tiles[index].GetIsField() && !tiles[index].GetGlitchable())
            {
                THRoom room = DalviLin.GetGameplay().GetCurrentRoom();
                room.RestoreOriginalTileState(index);
            }
        }
    }
}
