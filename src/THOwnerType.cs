/*
 * Two owner kinds; PLAYER is value 0, so an unset field means the player.
 */
namespace WelveRex
{
    public enum THOwnerType
    {
        PLAYER,
        NPC,
    }
}
