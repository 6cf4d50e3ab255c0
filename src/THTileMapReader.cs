/*
 * Plugs tile maps into the content pipeline. Each load builds a new THTileMap from the content
 * stream and ignores any existing instance.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


namespace WelveRex
{
    class THTileMapReader : ContentTypeReader<THTileMap>
    {
        protected override THTileMap Read(ContentReader input, THTileMap existingInstance)
        {
            THTileMap map = new THTileMap();

            map.Read(input);

            return map;
        }
    }
}
