/*
 * Wraps a map object as a region, pairing it with a collidable built from the given bounds and
 * passing property lookups on to the object.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THGenericRegion
    {
        public THGenericRegion(THMapObject mapObject, RectangleF bounds)
        {
            mMapObject = mapObject;
            mBounds = new THCollidable(bounds);
        }

        public THCollidable GetBounds()
        {
            return mBounds;
        }

        /// <summary>
        /// Uses the map object's own bounds, not the bounds given to the constructor, converted
        /// from pixels to tiles.
        /// </summary>
        public Rectangle GetTileBounds()
        {
            return THUtil.PixelBoundsToTileBounds((Rectangle)mMapObject.GetBounds());
        }

        public string GetProperty(string name)
        {
            return mMapObject.GetProperty(name);
        }

        public THMapObject GetMapObject()
        {
            return mMapObject;
        }

        protected THMapObject mMapObject;
        protected THCollidable mBounds;
    }
}
