/*
 * Aiming directions in declaration order; NONE is the default zero value.
 */
namespace WelveRex
{
    public enum THAimingDirs
    {
        NONE,
        H,
        U,
        UH,
        DH,
        D,
    }
}
