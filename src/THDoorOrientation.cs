/*
 * Two door orientations: HORIZONTAL is 0, the default, and VERTICAL is 1.
 */
namespace WelveRex
{
    public enum THDoorOrientation
    {
        HORIZONTAL,
        VERTICAL,
    }
}
