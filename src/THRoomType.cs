/*
 * Room kinds: a boss room, a boss foyer, or a generic room.
 */
namespace WelveRex
{
    public enum THRoomType
    {
        Boss,
        BossFoyer,
        Generic,
    }
}
