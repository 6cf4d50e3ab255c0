/*
 * Fifteen item types numbered in declaration order; LORE is 0, the default, while NONE is 2, not
 * zero.
 */
namespace WelveRex
{
    public enum THItemType
    {
        LORE,
        APOCALYPSE_NODE,
        NONE,
        HEALTH_NODE,
        HEALTH_NODE_FRAGMENT,
        HEALTH_DROP,
        GUDANNA_BOMB_DROP,
        NANO_DROP,
        TOOL,
        USABLE,
        POWER_NODE,
        RANGE_NODE,
        SIZE_NODE,
        POWER_NODE_FRAGMENT,
        PERMANENT_UPGRADE,
    }
}
