/*
 * Prompt placement relative to an object; GetButtonPromptInfo defaults to ABOVE_OBJECT.
 */
namespace WelveRex
{
    public enum THButtonPromptPositioningType
    {
        ABOVE_OBJECT,
        BELOW_OBJECT,
    }
}
