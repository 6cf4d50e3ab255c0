/*
 * Actions a room can run: copy tiles, or change a type.
 */
namespace WelveRex
{
    public enum THRoomAction
    {
        CopyTiles,
        TypeChange,
    }
}
