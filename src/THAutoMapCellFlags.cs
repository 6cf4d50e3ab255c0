using System;

namespace WelveRex
{
    /// <summary>
    /// Flags of one automap cell. The low 16 bits of a cell hold its room index
    /// (THAutoMapData.ROOM_INDEX_FLAGS), so every flag lives in the high 16 bits.
    /// </summary>
    [Flags]
    public enum THAutoMapCellFlags : uint
    {
        NONE = 0u,
        // The low 16 bits hold the room index (THAutoMapData.ROOM_INDEX_FLAGS).
        VISITED = 1u << 16,
        SAVE = 1u << 17,
        BOSS = 1u << 18,
        BREACH_PORTAL = 1u << 19,
        REMINDER = 1u << 20,
        REMINDER1_PLACED = 1u << 21,
        AUTOMAP_WEST_DOOR = 1u << 22,
        AUTOMAP_EAST_DOOR = 1u << 23,
        AUTOMAP_NORTH_DOOR = 1u << 24,
        AUTOMAP_SOUTH_DOOR = 1u << 25,
        OPENING_LEFT = 1u << 26,
        OPENING_RIGHT = 1u << 27,
        OPENING_TOP = 1u << 28,
        OPENING_BOTTOM = 1u << 29,
    }
}
