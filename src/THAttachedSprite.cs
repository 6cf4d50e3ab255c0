using System;

namespace WelveRex
{
    /// <summary>
    /// A sprite carried by another sprite: mIndex is the owner's attachment point it follows.
    /// </summary>
    struct THAttachedSprite
    {
        public int mIndex;
        public THBaseSprite mSprite;
    }
}
