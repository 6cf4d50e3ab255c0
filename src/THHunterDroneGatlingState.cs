/*
 * Four states; FIRING is 0, the default, while IDLE is 3, not zero.
 */
namespace WelveRex
{
    public enum THHunterDroneGatlingState
    {
        FIRING,
        POWER_UP,
        COOLDOWN,
        IDLE,
    }
}
