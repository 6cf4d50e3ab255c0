/*
 * Enumerates nine jump sources; DEFAULT is value 0, so an unset field of this type holds DEFAULT.
 */
namespace WelveRex
{
    public enum THJumpSourceState
    {
        DEFAULT,
        JUMPING_OFF_LEDGE,
        TURBO_ZIPPING,
        ZIPPING,
        BARREL,
        BOUNCER,
        FALLING_THROUGH_PLATFORM,
        FLYING,
        JUMPING_OFF_WALL,
    }
}
