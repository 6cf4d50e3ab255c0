/*
 * Merges extra properties into one tile's property set, stores the result back in the group, and
 * brings the tile's flags in line with the merged strings.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    struct THSetPropertiesFunctor
    {
        THProperties mProperties;
        public THSetPropertiesFunctor(THProperties properties)
        {
            mProperties = properties;
        }
        internal void Apply(THTileMapGroup tileMapGroup, THCollisionTile[] tiles, int index)
        {
            // The merged set starts from the tile's current properties, takes the added ones, and
            // is initialized before it is stored back.
            THProperties newProperties = new THProperties(tileMapGroup.GetProperties(index));
            newProperties.AddProperties(mProperties);
            newProperties.Initialize();

            tileMapGroup.SetProperties(index, newProperties);

            // Adds run before removes, so a flag named in both lists ends up cleared.
            tiles[index].mFlags |= newProperties.ComputeFlagsToAddFromStrings();
            tiles[index].mFlags &= ~newProperties.ComputeFlagsToRemoveFromStrings();
        }
    }
}
