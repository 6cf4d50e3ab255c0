/*
 * Sprite explosion kinds; REBIRTH is the only one, with value 0.
 */
namespace WelveRex
{
    public enum THSpriteExplosionType
    {
        REBIRTH,
    }
}
