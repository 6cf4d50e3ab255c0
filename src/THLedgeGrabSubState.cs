/*
 * Seven ledge-grab sub-states; HANG is value 0 and so the default of an unset field.
 */
namespace WelveRex
{
    public enum THLedgeGrabSubState
    {
        HANG,
        REACH,
        FROMCLIMB,
        FROMCROUCH,
        MANTLE,
        GRAB,
        DANGLE,
    }
}
