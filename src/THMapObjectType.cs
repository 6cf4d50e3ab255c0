/*
 * Twenty-one map object kinds, numbered 0 to 20 in declaration order; Generic is 0, so an unset
 * field holds Generic, and inserting a member renumbers every later one.
 */
namespace WelveRex
{
    public enum THMapObjectType
    {
        Generic,
        ForceField,
        ApocalypseUrn,
        Item,
        NPC,
        SavePoint,
        PasscodeAction,
        Damageable,
        DamageTrigger,
        Lattice,
        ExteriorDoor,
        RoomAction,
        GlitchableTile,
        Boss,
        TileNPC,
        BreachPortal,
        ParticleObject,
        TriggerRegion,
        GenericRegion,
        RoomTransition,
        UdugDoor,
    }
}
