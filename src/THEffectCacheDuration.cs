/*
 * Two cache durations: AREA is 0, the default, and ROOM is 1.
 */
namespace WelveRex
{
    public enum THEffectCacheDuration
    {
        AREA,
        ROOM,
    }
}
