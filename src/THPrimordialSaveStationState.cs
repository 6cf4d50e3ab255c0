/*
 * Save station states: closed and open, plus the closing and opening steps between them.
 */
namespace WelveRex
{
    public enum THPrimordialSaveStationState
    {
        CLOSED,
        CLOSING,
        OPEN,
        OPENING,
    }
}
