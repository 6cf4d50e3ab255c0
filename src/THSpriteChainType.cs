/*
 * Whether a sprite chain links one way or both ways.
 */
namespace WelveRex
{
    public enum THSpriteChainType
    {
        UNIDIRECTIONAL,
        BIDIRECTIONAL,
    }
}
