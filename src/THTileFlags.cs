/*
 * Per-tile bit flags in one uint, combined with bitwise OR: the collision shape in bits 0-1,
 * single-bit properties in bits 2-13, damage-type bits in 24-26, and flip bits in 30-31.
 */
using System;

namespace WelveRex
{
    [Flags]
    public enum THTileFlags : uint
    {
        FLAG_NONE = 0u,
        // Bits 0-1 hold the THTileCollisionShape.
        FLAG_COLLISION = 1u << 2,
        FLAG_CASTS_SHADOWS = 1u << 3,
        FLAG_CHAIN_DESTRUCTS = 1u << 4,
        FLAG_DAMAGEABLE_FRINGE = 1u << 5,
        FLAG_HIDDEN = 1u << 6,
        FLAG_FIELD = 1u << 7,
        FLAG_SURFACE = 1u << 8,
        FLAG_UNCLIMBABLE = 1u << 9,
        FLAG_LEDGE = 1u << 10,
        FLAG_STAIR = 1u << 11,
        FLAG_ALTERNATE_RENDER = 1u << 12,
        FLAG_HANDLES_DAMAGE_AS_NPC = 1u << 13,
        // Bits 24-26 say which THDamageType hits the tile (THCollisionTile.GetDamageableBy).
        FLAG_DAMAGEABLE = 1u << 24,
        FLAG_TRIGGERABLE = 1u << 25,
        FLAG_GLITCHABLE = 1u << 26,
        /// <summary>
        /// No flag here uses bits 14-23 or 27-29.
        /// </summary>
        FLAG_FLIPV = 1u << 30,
        FLAG_FLIPH = 1u << 31,
    }
}
