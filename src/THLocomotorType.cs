/*
 * Three locomotor types; WALKING is the zero default, and None comes last.
 */
namespace WelveRex
{
    public enum THLocomotorType
    {
        WALKING,
        FLYING,
        None,
    }
}
