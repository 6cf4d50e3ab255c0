/*
 * What a power matrix can hold: nothing, or a health item.
 */
namespace WelveRex
{
    public enum THPowerMatrixContents
    {
        NONE,
        HEALTH,
    }
}
