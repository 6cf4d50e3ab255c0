using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Where a stuck particle sits on the character it hit, taken when it struck.
    /// </summary>
    struct THParticleAttachStruct
    {
        public THCharacter mAttachNPC;
        /// <summary>
        /// Child collidable of a multi-sprite the particle hit, or -1.
        /// </summary>
        public int mMultiCollidableIndex;
        public Vector2 mAttachOffset;
        public float mAngleOffset;
        public float mSpriteAttachAngle;
        public SpriteEffects mAttachFlip;
    }
}
