/*
 * States numbered 0 to 21 in declaration order; value order does not follow the digits in names,
 * since PAUSE3 comes before PAUSE1 and DIALOGUE2 before DIALOGUE1.
 */
namespace WelveRex
{
    public enum THAmashilamaState
    {
        SPAWN_ENERGY_CAGE,
        ATTRACT,
        STUN,
        FIRE_SPELL,
        BEGIN_FIRE_LASERS,
        FIRE_LASERS,
        BEGIN_INDRA_CAGE_ATTACK,
        MOVE_TO_INDRA_CAGE_ATTACK_POSITION,
        INDRA_CAGE_MONOLOGUE,
        ORIGINAL_INDRA_LEAP,
        STRANGLE_DIALOGUE,
        STRANGLE,
        IDLE,
        PAUSE3,
        PAUSE1,
        MOVE_TO_NEXT_SWITCH,
        DIALOGUE2,
        SPAWN_GOO,
        WATCH_NUKE_FUELING,
        DIALOGUE1,
        PAUSE2,
        DEAD_1,
    }
}
