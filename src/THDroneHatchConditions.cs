/*
 * Three drone hatch conditions; LOADED_FROM_SAVE is 0, the default of an unset value.
 */
namespace WelveRex
{
    public enum THDroneHatchConditions
    {
        LOADED_FROM_SAVE,
        ON_GROUND,
        IN_FLIGHT,
    }
}
