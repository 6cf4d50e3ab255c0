/*
 * Three values: Indra 0, Drone 1 and ALL 2, numbered in order.
 */
namespace WelveRex
{
    public enum THHeroType
    {
        Indra,
        Drone,
        ALL,
    }
}
