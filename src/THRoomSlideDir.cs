/*
 * The four directions a room slide can take: right, left, down, up.
 */
namespace WelveRex
{
    public enum THRoomSlideDir
    {
        RIGHT,
        LEFT,
        DOWN,
        UP,
    }
}
