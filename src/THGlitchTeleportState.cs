/*
 * Six states; the zero default is AIR_TELEPORT_COOLDOWN, not TELEPORT_NONE, which is 1.
 */
namespace WelveRex
{
    public enum THGlitchTeleportState
    {
        AIR_TELEPORT_COOLDOWN,
        TELEPORT_NONE,
        TELEPORT_IN_PROGRESS,
        TELEPORT_BEGIN,
        TELEPORT_CHARGING,
        TELEPORT_FINISHED,
    }
}
