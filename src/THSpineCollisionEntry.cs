/*
 * Holds one spine collision record: its collidable, its flags and a list of integer indices, empty
 * until filled.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    internal class THSpineCollisionEntry
    {
        internal THCollidable mCollidable = default;
        internal THSpriteCollisionFlags mCollisionFlags;
        internal List<int> mCollisionIndices = new List<int>();
    }
}
