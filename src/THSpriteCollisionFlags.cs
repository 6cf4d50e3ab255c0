/*
 * Collision bit flags of a sprite. THWeapon skips bounds marked DISABLED and repels hits on
 * INVULNERABLE parts.
 */
using System;

namespace WelveRex
{
    [Flags]
    public enum THSpriteCollisionFlags : uint
    {
        NONE = 0,
        DISABLED = 1,
        INVULNERABLE = 2,
        SOLID_SURFACE = 4,
    }
}
