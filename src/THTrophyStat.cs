/*
 * Trophy stats; WEAPONCOUNT is the only one, with value 0.
 */
namespace WelveRex
{
    public enum THTrophyStat
    {
        WEAPONCOUNT,
    }
}
