/*
 * Names the four kinds of weapon: laser, melee, hack and beam.
 */
namespace WelveRex
{
    public enum THWeaponType
    {
        LASER,
        MELEE,
        HACK,
        BEAM,
    }
}
