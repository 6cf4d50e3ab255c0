/*
 * Three levels numbered in order: Overclock 0, AirTeleport 1, WallTeleport 2.
 */
namespace WelveRex
{
    public enum THGlitchTeleportLevel
    {
        Overclock,
        AirTeleport,
        WallTeleport,
    }
}
