/*
 * Ten jump sub-states; FALL is value 0, the value an unassigned field of this type holds.
 */
namespace WelveRex
{
    public enum THJumpSubState
    {
        FALL,
        STARTJUMP,
        TURBOZIPDAMAGE,
        TURBOZIP,
        MIDJUMP,
        LEDGEJUMP,
        BARRELSPRING,
        BOUNCERJUMP,
        GROUNDPOUND,
        LAND,
    }
}
