/*
 * Text drawing styles: full outline, shadowed, or outline.
 */
namespace WelveRex
{
    public enum THTextEffectsEnum
    {
        FULL_OUTLINE,
        SHADOWED,
        OUTLINE,
    }
}
