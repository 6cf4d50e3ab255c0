/*
 * Text alignments: left, centred or right.
 */
namespace WelveRex
{
    public enum THTextAlignment
    {
        Left,
        Center,
        Right,
    }
}
