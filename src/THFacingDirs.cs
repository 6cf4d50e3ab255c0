/*
 * Three facing values; None is 0, so an unset field reads as None.
 */
namespace WelveRex
{
    public enum THFacingDirs
    {
        None,
        Left,
        Right,
    }
}
