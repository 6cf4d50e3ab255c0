/*
 * Tile property changes, each paired with its opposite; RemovePassability comes last, with value
 * 11.
 */
namespace WelveRex
{
    public enum THTileGlitchProperties
    {
        ApplyPassability,
        ApplyDamageable,
        RemoveDamageable,
        ApplyField,
        RemoveField,
        ApplySurface,
        RemoveSurface,
        ApplyGlitchable,
        RemoveGlitchable,
        Show,
        Hide,
        RemovePassability,
    }
}
