/*
 * Three parallax anchors; TopRight is value 0 and thus the default.
 */
namespace WelveRex
{
    public enum THParallaxAnchor
    {
        TopRight,
        BottomLeft,
        BottomRight,
    }
}
