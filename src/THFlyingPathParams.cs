/*
 * Path parameters for flying characters: hands the locomotor type and local character bounds to
 * the base and creates a THFlyingPathGraph for a given room.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THFlyingPathParams : THPathParams
    {
        #region Construction

        internal THFlyingPathParams(THLocomotorType locomotorType, Rectangle localCharBounds) :
            base(locomotorType, localCharBounds)
        {
        }

        #endregion // Construction

        internal override THPathGraph CreatePathGraph(THRoom room)
        {
            return new THFlyingPathGraph(this, room);
        }
    }
}
