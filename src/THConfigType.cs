/*
 * Six configuration categories, from general options through to accessibility.
 */
namespace WelveRex
{
    public enum THConfigType
    {
        OPTIONS,
        CONTROLLER,
        KEYBOARD,
        VIDEO,
        AUDIO,
        ACCESSIBILITY,
    }
}
