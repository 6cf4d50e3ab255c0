/*
 * Pairs a name with a 2D position, and the constructor sets both fields.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THItemLocation
    {
        internal string mName;
        internal Vector2 mPosition;

        internal THItemLocation(string name, Vector2 position)
        {
            mName = name;
            mPosition = position;
        }
    }
}
